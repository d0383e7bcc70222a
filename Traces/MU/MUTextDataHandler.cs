/*
 * Turns a tab-separated trace table into a DataFile. ReadHeader gates both IsValidFileFormat and
 * CreateDataFromTextFileAsync, so a file counts only when its first line parses into transitions.
 * The rows then fill one shared time column and one intensity list per header cell. Each
 * transition becomes a SingleTrace over those times, optionally passed through TraceData.Cleanup.
 */
namespace Traces.MU
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Reads a GC-MS trace table: tab-separated, a header line "RT (min)" followed by one cell per
    /// trace ("Q1>Q3" or a single m/z), then one line per time in minutes with an intensity per
    /// trace.
    /// </summary>
    public class MUTextDataHandler
    {
        /// <summary>
        /// Reads only the first line; an IOException, such as a missing file, counts as not valid.
        /// </summary>
        public static async Task<bool> IsValidFileFormat(string filename)
        {
            try
            {
                using (var reader = new StreamReader(filename))
                {
                    return ReadHeader(await reader.ReadLineAsync()) != null;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        public async Task<DataFile> CreateDataFromTextFileAsync(Stream stream, CancellationToken cToken, bool cleanup, bool option)
        {
            // MainWindow passes false for option; nothing says what it selects, so the reading
            // does not use it.
            var name = Path.GetFileNameWithoutExtension((stream as FileStream)?.Name);
            // Each row adds one time here and one intensity to every trace's list, which keeps all
            // the lists the same length.
            var times = new List<double>();
            List<Transition> transitions;
            List<List<double>> intensities;
            using (var reader = new StreamReader(stream))
            {
                transitions = ReadHeader(await reader.ReadLineAsync(cToken));
                if (transitions == null)
                    throw new ArgumentException("The text is not an MU trace table.");

                intensities = transitions.Select(t => new List<double>()).ToList();
                string line;
                while ((line = await reader.ReadLineAsync(cToken)) != null)
                {
                    // Blank lines, such as a trailing one, are skipped instead of failing the cell
                    // count check.
                    if (line.Trim().Length == 0)
                        continue;

                    var cells = line.Split('\t');
                    if (cells.Length != transitions.Count + 1)
                        throw new ArgumentException("A row does not hold one intensity per trace: " + line);

                    // Every cell, the time too, parses in invariant culture: '1.5' and '1e3' pass,
                    // while '1,5' throws.
                    var values = cells.Select(cell => double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                        ? value
                        : throw new ArgumentException("Not a number: " + cell)).ToList();
                    times.Add(values[0]);
                    for (int i = 0; i < transitions.Count; i++)
                        intensities[i].Add(values[i + 1]);
                }
            }

            var traces = new List<SingleTrace>();
            for (int i = 0; i < transitions.Count; i++)
            {
                // Without cleanup, the times stay in file order, repeats included.
                var traceData = new TraceData(times.Count)
                {
                    Time = times.ToArray(),
                    Intensity = intensities[i].ToArray()
                };
                if (cleanup)
                    traceData = TraceData.Cleanup(traceData);
                traces.Add(new SingleTrace(transitions[i], traceData));
            }

            var dataFile = new DataFile();
            dataFile.SetTraces(traces);
            // Both names are null when the stream is not a FileStream.
            dataFile.FileName = name;
            dataFile.SampleName = name;
            return dataFile;
        }

        /// <summary>
        /// Returns the header's transitions, or null when the line is not such a header.
        /// </summary>
        private static List<Transition> ReadHeader(string line)
        {
            var cells = line?.Split('\t');
            // A null line from an empty file is rejected here too.
            if (cells == null || cells.Length < 2 || cells[0] != "RT (min)")
                return null;

            var transitions = new List<Transition>();
            foreach (var cell in cells.Skip(1))
            {
                var masses = cell.Split('>');
                var q1 = 0.0;
                var q3 = 0.0;
                // '152.1>93.0' gives Q1 152.1 and Q3 93.0. A lone '207' makes masses.Last() the
                // same cell, so Q1 = Q3 = 207. An empty cell or a second '>' rejects the whole
                // header.
                if (masses.Length > 2
                    || !double.TryParse(masses[0], NumberStyles.Float, CultureInfo.InvariantCulture, out q1)
                    || !double.TryParse(masses.Last(), NumberStyles.Float, CultureInfo.InvariantCulture, out q3))
                    return null;
                // Every transition is Positive with no CE, as the header holds only masses.
                transitions.Add(new Transition(q1, q3, Polarity.Positive));
            }
            return transitions;
        }
    }
}
