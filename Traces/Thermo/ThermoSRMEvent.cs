namespace Traces.Thermo
{
    /// <summary>
    /// One SRM line of a Thermo instrument method.
    /// </summary>
    public class ThermoSRMEvent
    {
        public Polarity Polarity { get; set; }

        public double Q1 { get; set; }

        public double Q3 { get; set; }

        public double CE { get; set; }
    }
}
