namespace Traces
{
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;

    public static class DataFileHandler
    {
        /// <summary>
        /// Writes the data file as .trc XML: a DataFile element with FileName and SampleName, and a
        /// Trace element per trace with Q1, Q3, CE (left out when there is none) and Polarity, and
        /// its times and intensities as space-separated lists. Numbers are written in invariant
        /// culture and round-trip form.
        /// </summary>
        public static async Task<Stream> SerializeDataAsync(DataFile dataFile, CancellationToken cToken)
        {
            cToken.ThrowIfCancellationRequested();

            var root = new XElement("DataFile",
                new XAttribute("FileName", dataFile.FileName ?? ""),
                new XAttribute("SampleName", dataFile.SampleName ?? ""),
                dataFile.Traces.Select(trace => new XElement("Trace",
                    new XAttribute("Q1", trace.Transition.Q1),
                    new XAttribute("Q3", trace.Transition.Q3),
                    trace.Transition.CE.HasValue ? new XAttribute("CE", trace.Transition.CE.Value) : null,
                    new XAttribute("Polarity", trace.Transition.Polarity),
                    new XElement("Time", string.Join(" ", trace.TraceData.Time.Select(XmlConvert.ToString))),
                    new XElement("Intensity", string.Join(" ", trace.TraceData.Intensity.Select(XmlConvert.ToString))))));

            var stream = new MemoryStream();
            await root.SaveAsync(stream, SaveOptions.None, cToken);
            return stream;
        }
    }
}
