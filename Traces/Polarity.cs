/*
 * Ion polarity of a transition; NotDefined marks a source that states none.
 */
namespace Traces
{
    public enum Polarity
    {
        NotDefined,
        Positive,
        Negative
    }
}
