namespace Traces.Thermo
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public static class ThermoInstMethodStringAnalyzer
    {
        /// <summary>
        /// Reads the SRM tables of an instrument method text. A line "Polarity: Positive" or
        /// "Polarity: Negative" sets the polarity of the tables after it. A table starts at a
        /// header line whose whitespace-separated names include Parent, Product and CE; each
        /// following line with numbers in those columns is one event, and the first line without
        /// them ends the table.
        /// </summary>
        public static List<ThermoSRMEvent> ExtractEventsFromString(string method)
        {
            var events = new List<ThermoSRMEvent>();
            var polarity = Polarity.NotDefined;
            int[] columns = null;

            foreach (var line in method.Split('\n'))
            {
                var cells = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (columns != null)
                {
                    var values = columns.Select(c => c < cells.Length && double.TryParse(cells[c], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null).ToList();
                    if (values.All(v => v.HasValue))
                    {
                        events.Add(new ThermoSRMEvent { Polarity = polarity, Q1 = values[0].Value, Q3 = values[1].Value, CE = values[2].Value });
                        continue;
                    }
                    columns = null;
                }

                if (string.Equals(line.Trim(), "Polarity: Positive", StringComparison.OrdinalIgnoreCase))
                    polarity = Polarity.Positive;
                else if (string.Equals(line.Trim(), "Polarity: Negative", StringComparison.OrdinalIgnoreCase))
                    polarity = Polarity.Negative;
                else if (cells.Contains("Parent") && cells.Contains("Product") && cells.Contains("CE"))
                    columns = new[] { Array.IndexOf(cells, "Parent"), Array.IndexOf(cells, "Product"), Array.IndexOf(cells, "CE") };
            }
            return events;
        }
    }
}
