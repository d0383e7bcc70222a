namespace Traces.Shimadzu
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Reads LabSolutions' ASCII text export: tab-separated lines in sections, each starting with
    /// a line that holds its name in brackets. Every [MC Chromatogram...] section is one trace.
    /// </summary>
    public class ShimadzuTextDataHandler
    {
        public async Task<DataFile> CreateDataFromTextFileAsync(Stream stream, CancellationToken cToken, bool cleanup, bool option)
        {
            // MainWindow passes false for option; nothing says what it selects, so the reading
            // does not use it.
            string text;
            using (var reader = new StreamReader(stream))
            {
                text = await reader.ReadToEndAsync(cToken);
            }

            var sections = new List<KeyValuePair<string, List<string[]>>>();
            foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line.StartsWith("["))
                    sections.Add(new KeyValuePair<string, List<string[]>>(line.Trim(), new List<string[]>()));
                else if (sections.Count > 0)
                    sections.Last().Value.Add(line.Split('\t'));
            }

            var header = sections.FirstOrDefault(s => s.Key == "[Header]").Value;
            var chromatograms = sections.Where(s => s.Key.StartsWith("[MC Chromatogram")).ToList();
            if (header == null || chromatograms.Count == 0)
                throw new ArgumentException("The text is not a LabSolutions ASCII export with chromatograms.");

            var dataFileName = Value(header, "Data File Name") ?? "";
            var dataFile = new DataFile();
            dataFile.FileName = dataFileName.Substring(dataFileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            dataFile.SampleName = Value(sections.FirstOrDefault(s => s.Key == "[Sample Information]").Value, "Sample Name");
            if (string.IsNullOrEmpty(dataFile.SampleName))
                dataFile.SampleName = Path.GetFileNameWithoutExtension(dataFile.FileName);

            var traces = new List<SingleTrace>();
            foreach (var section in chromatograms)
            {
                var rows = section.Value;

                // "Q1>Q3" for MRM, one m/z for SIM.
                var masses = (Value(rows, "m/z") ?? "").Split('>').Select(ParseNumber).ToList();
                var q1 = masses[0];
                var q3 = masses.Last();

                var polarity = Polarity.NotDefined;
                if (Value(rows, "Polarity") == "+")
                    polarity = Polarity.Positive;
                else if (Value(rows, "Polarity") == "-")
                    polarity = Polarity.Negative;

                // The collision energy is taken as a magnitude, as the .lcd path does.
                var ceString = Value(rows, "CE");
                var transition = ceString == null
                    ? new Transition(q1, q3, polarity)
                    : new Transition(q1, q3, Math.Abs(ParseNumber(ceString)), polarity);

                var points = rows.SkipWhile(cells => cells[0] != "R.Time (min)").Skip(1)
                    .TakeWhile(cells => cells[0].Trim().Length > 0)
                    .ToList();
                var traceData = new TraceData(points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    traceData.Time[i] = ParseNumber(points[i][0]);
                    traceData.Intensity[i] = ParseNumber(points[i].ElementAtOrDefault(1));
                }
                if (cleanup)
                    traceData = TraceData.Cleanup(traceData);

                traces.Add(new SingleTrace(transition, traceData));
            }
            dataFile.SetTraces(traces);

            return dataFile;
        }

        /// <summary>
        /// The second cell of the first row whose first cell is the key, or null.
        /// </summary>
        private static string Value(List<string[]> rows, string key)
        {
            return rows?.FirstOrDefault(cells => cells[0] == key && cells.Length > 1)?[1].Trim();
        }

        private static double ParseNumber(string text)
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException("Not a number: " + text);
            return value;
        }
    }
}
