namespace Traces
{
    /// <summary>
    /// A precursor and product m/z pair with its collision energy and polarity. CE is null when
    /// the source gives none. Transitions compare by value, so they work as dictionary keys.
    /// </summary>
    public record Transition(double Q1, double Q3, double? CE, Polarity Polarity)
    {
        public Transition(double q1, double q3, Polarity polarity)
            : this(q1, q3, null, polarity)
        {
        }
    }
}
