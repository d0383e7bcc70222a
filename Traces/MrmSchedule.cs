namespace Traces
{
    /// <summary>
    /// Passed along the conversion as an optional parameter; no conversion reads it yet.
    /// </summary>
    public class MrmSchedule
    {
    }
}
