/*
 * Tests for the trace model: XML serialization of a `DataFile`, point cleanup, time-window
 * smoothing and value equality of `Transition`. Each test builds `TraceData` directly from arrays
 * through a small helper and checks exact output values. The serialization test parses the written
 * XML back with LINQ to XML and compares attributes and numbers one by one.
 */
namespace Traces.Tests
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Xunit;

    public class TraceModelTests
    {
        private static TraceData Trace(double[] time, double[] intensity)
        {
            // The point count passed to the constructor comes from the time array, and both arrays
            // are then replaced, so callers must pass arrays of equal length.
            return new TraceData(time.Length) { Time = time, Intensity = intensity };
        }

        [Fact]
        public async Task SerializeDataAsync_WritesTracesThatReadBack()
        {
            var dataFile = new DataFile { FileName = "run1.mzML", SampleName = "Mix A" };
            dataFile.SetTraces(new List<SingleTrace>
            {
                new SingleTrace(new Transition(500.3, 150.1, 25.5, Polarity.Positive), TraceData.Cleanup(Trace(new[] { 0.2, 0.1 }, new[] { 7.0, 1.0 / 3 }))),
                new SingleTrace(new Transition(300, 300, Polarity.Negative), Trace(new[] { 1.5 }, new[] { 1e6 }))
            });

            // The result is cast to `MemoryStream`, and the test seeks back to the start before
            // `XElement.Load` so the XML is read from its first byte.
            var stream = (MemoryStream)await DataFileHandler.SerializeDataAsync(dataFile, CancellationToken.None);
            stream.Seek(0, SeekOrigin.Begin);
            var root = XElement.Load(stream);

            Assert.Equal("DataFile", root.Name.LocalName);
            Assert.Equal("run1.mzML", (string)root.Attribute("FileName"));
            Assert.Equal("Mix A", (string)root.Attribute("SampleName"));
            var traces = root.Elements("Trace").ToList();
            Assert.Equal(2, traces.Count);
            Assert.Equal(500.3, (double)traces[0].Attribute("Q1"));
            Assert.Equal(150.1, (double)traces[0].Attribute("Q3"));
            Assert.Equal(25.5, (double)traces[0].Attribute("CE"));
            Assert.Equal("Positive", (string)traces[0].Attribute("Polarity"));
            Assert.Equal(new[] { 0.1, 0.2 }, traces[0].Element("Time").Value.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)));
            // 1/3 must survive the text round trip unchanged, so values have to be written with
            // full round-trip precision using the invariant culture.
            Assert.Equal(new[] { 1.0 / 3, 7.0 }, traces[0].Element("Intensity").Value.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)));
            // A transition built without a CE must produce no CE attribute at all, rather than a
            // zero value.
            Assert.Null(traces[1].Attribute("CE"));
            Assert.Equal("Negative", (string)traces[1].Attribute("Polarity"));
            // 1e6 is expected as the plain digits "1000000", not in exponent form.
            Assert.Equal("1000000", traces[1].Element("Intensity").Value);

            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // `ThrowsAnyAsync` also accepts subclasses of `OperationCanceledException`, such as
            // `TaskCanceledException`.
            await Assert.ThrowsAnyAsync<System.OperationCanceledException>(() => DataFileHandler.SerializeDataAsync(dataFile, cancelled.Token));
        }

        [Fact]
        public void Cleanup_OrdersAndDropsNonFiniteAndRepeatedPoints()
        {
            // Trace: (3,30) (1,10) (NaN,99) (2,20) (1,11) (4,∞) (5,50). Cleanup drops the NaN time
            // and the infinite intensity, and keeps the first of the two points at time 1.0 (10,
            // not 11). The remaining points are then sorted by time.
            var cleaned = TraceData.Cleanup(Trace(
                new[] { 3.0, 1.0, double.NaN, 2.0, 1.0, 4.0, 5.0 },
                new[] { 30.0, 10.0, 99.0, 20.0, 11.0, double.PositiveInfinity, 50.0 }));

            Assert.Equal(new[] { 1.0, 2.0, 3.0, 5.0 }, cleaned.Time);
            Assert.Equal(new[] { 10.0, 20.0, 30.0, 50.0 }, cleaned.Intensity);
        }

        [Fact]
        public void SmoothByTimeWindow_AveragesOverTheWindow()
        {
            var time = new[] { 0.0, 1.0, 2.0, 3.0, 4.0 };
            var trace = Trace(time, new[] { 0.0, 0.0, 9.0, 0.0, 0.0 });
            // With a 2.0 window each point averages its neighbours within ±1: at time 1 that is
            // (0+0+9)/3 = 3, while times 0 and 4 average only zeros.
            trace.SmoothByTimeWindow(2.0, 1);
            Assert.Equal(new[] { 0.0, 3.0, 3.0, 3.0, 0.0 }, trace.Intensity);

            trace = Trace(time, new[] { 0.0, 0.0, 9.0, 0.0, 0.0 });
            // Two passes equal smoothing the one-pass result again: at time 0 the average is
            // (0+3)/2 = 1.5, and at time 1 it is (0+3+3)/3 = 2.
            trace.SmoothByTimeWindow(2.0, 2);
            Assert.Equal(new[] { 1.5, 2.0, 3.0, 2.0, 1.5 }, trace.Intensity);

            // A zero-width window covers only each point itself, so even three passes leave the
            // values unchanged.
            trace.SmoothByTimeWindow(0.0, 3);
            Assert.Equal(new[] { 1.5, 2.0, 3.0, 2.0, 1.5 }, trace.Intensity);
        }

        [Fact]
        public void Transition_IsADictionaryKeyByValue()
        {
            var traces = new Dictionary<Transition, int> { [new Transition(500.3, 150.1, 25.0, Polarity.Positive)] = 1 };

            Assert.True(traces.ContainsKey(new Transition(500.3, 150.1, 25.0, Polarity.Positive)));
            // CE is part of the key, so the same masses without a CE do not match, and polarity
            // also distinguishes otherwise equal transitions.
            Assert.False(traces.ContainsKey(new Transition(500.3, 150.1, Polarity.Positive)));
            Assert.False(traces.ContainsKey(new Transition(500.3, 150.1, 25.0, Polarity.Negative)));
            Assert.Equal(new Transition(300, 300, Polarity.Positive), new Transition(300, 300, Polarity.Positive));
        }
    }
}
