/*
 * Tests for the three instrument readers: the LabSolutions text reader, the MU text reader and the
 * Thermo method-text parser. Each test feeds a small inline sample, as an in-memory stream, a temp
 * file or a plain string. It then checks the transitions, sample names and time/intensity arrays
 * that come out, and how a malformed input is rejected. The MU test writes temp files because
 * `IsValidFileFormat` takes a path, and it deletes them in a `finally` block.
 */
namespace Traces.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Traces.MU;
    using Traces.Shimadzu;
    using Traces.Thermo;
    using Xunit;

    public class ReaderTests
    {
        /// <summary>
        /// Channel 1 is an MRM section ("Q1&gt;Q3") whose time rows are deliberately out of order,
        /// and channel 2 is a single-mass section with negative polarity. The `Sample Name` field
        /// is left blank.
        /// </summary>
        private const string ShimadzuText =
            "[Header]\r\nApplication Name\tLabSolutions\r\nData File Name\tC:\\Data\\Run 7\\sample1.lcd\r\n\r\n" +
            "[Sample Information]\r\nSample Name\t\r\n\r\n" +
            "[MC Chromatogram(Ch1)]\r\nm/z\t500.30>150.10\r\nCE\t-25.0\r\nPolarity\t+\r\nR.Time (min)\tIntensity\r\n0.02\t200\r\n0.01\t100\r\n\r\n" +
            "[MC Chromatogram(Ch2)]\r\nm/z\t300.00\r\nPolarity\t-\r\nR.Time (min)\tIntensity\r\n0.015\t5.5\r\n";

        /// <summary>
        /// Wraps the UTF-8 bytes in a `MemoryStream` whose position starts at zero, so the handler
        /// reads from the first byte.
        /// </summary>
        private static MemoryStream Text(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public async Task ShimadzuText_ReadsMrmAndSimSections()
        {
            var dataFile = await new ShimadzuTextDataHandler().CreateDataFromTextFileAsync(Text(ShimadzuText), CancellationToken.None, true, false);

            // `FileName` keeps only the last segment of the `Data File Name` path. Because the
            // sample name is blank, the expected `SampleName` is that file name without its
            // extension.
            Assert.Equal("sample1.lcd", dataFile.FileName);
            Assert.Equal("sample1", dataFile.SampleName);
            Assert.Equal(2, dataFile.Traces.Count);
            // The section's CE of -25.0 is expected back as 25.0, and rows 0.02/0.01 are expected
            // in ascending time order.
            Assert.Equal(new Transition(500.3, 150.1, 25.0, Polarity.Positive), dataFile.Traces[0].Transition);
            Assert.Equal(new[] { 0.01, 0.02 }, dataFile.Traces[0].TraceData.Time);
            Assert.Equal(new[] { 100.0, 200.0 }, dataFile.Traces[0].TraceData.Intensity);
            // A single m/z value is expected to become a transition whose Q1 and Q3 are both 300.
            Assert.Equal(new Transition(300, 300, Polarity.Negative), dataFile.Traces[1].Transition);
            Assert.Equal(new[] { 5.5 }, dataFile.Traces[1].TraceData.Intensity);

            // Renaming the `[Header]` section must make the reader reject the text with
            // `ArgumentException`.
            await Assert.ThrowsAsync<ArgumentException>(() => new ShimadzuTextDataHandler().CreateDataFromTextFileAsync(
                Text(ShimadzuText.Replace("[Header]", "[Other]")), CancellationToken.None, true, false));
        }

        [Fact]
        public async Task MUText_IsToldFromLabSolutionsAndRead()
        {
            // Guid file names keep parallel test runs from colliding in the shared temp folder.
            var muPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            var shimadzuPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(muPath, "RT (min)\t500.3>150.1\t300\n1.0\t10\t20\n2.0\t11\t21\n");
            File.WriteAllText(shimadzuPath, ShimadzuText);
            try
            {
                // The format check must accept the tab-separated MU layout and refuse the
                // LabSolutions text, even though both files are .txt.
                Assert.True(await MUTextDataHandler.IsValidFileFormat(muPath));
                Assert.False(await MUTextDataHandler.IsValidFileFormat(shimadzuPath));

                DataFile dataFile;
                using (var stream = new FileStream(muPath, FileMode.Open))
                {
                    dataFile = await new MUTextDataHandler().CreateDataFromTextFileAsync(stream, CancellationToken.None, true, false);
                }
                Assert.Equal(Path.GetFileNameWithoutExtension(muPath), dataFile.SampleName);
                // Without any polarity in the header, both columns are expected as `Positive`, and
                // a bare "300" column becomes a transition with Q1 and Q3 both 300.
                Assert.Equal(new Transition(500.3, 150.1, Polarity.Positive), dataFile.Traces[0].Transition);
                Assert.Equal(new Transition(300, 300, Polarity.Positive), dataFile.Traces[1].Transition);
                Assert.Equal(new[] { 1.0, 2.0 }, dataFile.Traces[1].TraceData.Time);
                Assert.Equal(new[] { 20.0, 21.0 }, dataFile.Traces[1].TraceData.Intensity);

                // A data row with fewer values than header columns (two here against three) must
                // be rejected.
                await Assert.ThrowsAsync<ArgumentException>(() => new MUTextDataHandler().CreateDataFromTextFileAsync(
                    Text("RT (min)\t500.3>150.1\t300\n1.0\t10\n"), CancellationToken.None, true, false));
            }
            finally
            {
                File.Delete(muPath);
                File.Delete(shimadzuPath);
            }
        }

        [Fact]
        public void ThermoMethod_GivesTheEventsOfEachPolarity()
        {
            // The second block checks that the "POLARITY:" marker is matched regardless of case
            // and that a table with only three columns is still read. The "End of table" line
            // closes the first table.
            var method = "TSQ Method\nPolarity: Positive\n  Parent  Product  Width  CE\n  500.300  150.500  1.0  25\n  500.300  200.500  1.0  30\nEnd of table\n" +
                "POLARITY: NEGATIVE\nParent Product CE\n300.1 100.2 -15.5\n";

            var events = ThermoInstMethodStringAnalyzer.ExtractEventsFromString(method);

            Assert.Equal(3, events.Count);
            // Events come back in text order: events 0 and 1 from the positive table, event 2 from
            // the negative one. The negative CE is kept as -15.5, unlike the LabSolutions reader,
            // which the test above expects to return a CE magnitude.
            Assert.Equal(new object[] { Polarity.Positive, 500.3, 200.5, 30.0 }, new object[] { events[1].Polarity, events[1].Q1, events[1].Q3, events[1].CE });
            Assert.Equal(new object[] { Polarity.Negative, 300.1, 100.2, -15.5 }, new object[] { events[2].Polarity, events[2].Q1, events[2].Q3, events[2].CE });
            // A polarity line with no following table yields an empty list rather than an error.
            Assert.Empty(ThermoInstMethodStringAnalyzer.ExtractEventsFromString("Polarity: Positive\nno table here\n"));
        }
    }
}
