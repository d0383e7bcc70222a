namespace Traces
{
    using System;
    using System.Linq;

    public class TraceData
    {
        public TraceData(int count)
        {
            Time = new double[count];
            Intensity = new double[count];
        }

        /// <summary>
        /// Times in minutes.
        /// </summary>
        public double[] Time { get; set; }

        public double[] Intensity { get; set; }

        /// <summary>
        /// Returns the trace with its points in time order, without points whose time or intensity
        /// is not a finite number, and with only the first point of each repeated time.
        /// </summary>
        public static TraceData Cleanup(TraceData traceData)
        {
            var points = traceData.Time.Zip(traceData.Intensity, (time, intensity) => new { time, intensity })
                .Where(p => double.IsFinite(p.time) && double.IsFinite(p.intensity))
                .GroupBy(p => p.time)
                .Select(g => g.First())
                .OrderBy(p => p.time)
                .ToList();

            var cleaned = new TraceData(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                cleaned.Time[i] = points[i].time;
                cleaned.Intensity[i] = points[i].intensity;
            }
            return cleaned;
        }

        /// <summary>
        /// Each pass replaces every intensity by the mean of the intensities whose time lies within
        /// width / 2 of that point's time. The times must be in order. A width or repetition of 0
        /// or less leaves the trace as it is.
        /// </summary>
        public void SmoothByTimeWindow(double width, int repetition)
        {
            if (width <= 0 || repetition <= 0)
                return;

            for (int pass = 0; pass < repetition; pass++)
            {
                var smoothed = new double[Intensity.Length];
                int first = 0;
                int last = 0;
                for (int i = 0; i < Time.Length; i++)
                {
                    while (Time[i] - Time[first] > width / 2)
                        first++;
                    while (last + 1 < Time.Length && Time[last + 1] - Time[i] <= width / 2)
                        last++;
                    smoothed[i] = new ArraySegment<double>(Intensity, first, last - first + 1).Average();
                }
                Intensity = smoothed;
            }
        }
    }
}
