// Stand-in for SciChart: the event data of an axis whose visible range changed (SciChart.Charting.Visuals.Events).
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Events
{
    public class VisibleRangeChangedEventArgs : EventArgs
    {
        public VisibleRangeChangedEventArgs(IRange oldVisibleRange, IRange newVisibleRange)
        {
            OldVisibleRange = oldVisibleRange;
            NewVisibleRange = newVisibleRange;
        }

        public IRange OldVisibleRange { get; }
        public IRange NewVisibleRange { get; }
    }
}
