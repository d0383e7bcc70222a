/*
 * Holds a converted file's name, sample name and traces; SetTraces puts in the caller's list
 * itself, not a copy.
 */
namespace Traces
{
    using System.Collections.Generic;

    public class DataFile
    {
        public string FileName { get; set; }

        public string SampleName { get; set; }

        public List<SingleTrace> Traces { get; private set; } = new List<SingleTrace>();

        public void SetTraces(List<SingleTrace> traces)
        {
            Traces = traces;
        }
    }
}
