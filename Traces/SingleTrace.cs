/*
 * Pairs a transition with its time and intensity points; the constructor sets both references
 * once.
 */
namespace Traces
{
    public class SingleTrace
    {
        public SingleTrace(Transition transition, TraceData traceData)
        {
            Transition = transition;
            TraceData = traceData;
        }

        public Transition Transition { get; }

        public TraceData TraceData { get; }
    }
}
