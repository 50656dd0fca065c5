// Stand-in for SciChart: the axis range types (SciChart.Data.Model) as the client's chart code uses them.
namespace SciChart.Data.Model
{
    /// <summary>A visible range of an axis, of whatever value type the axis has.</summary>
    public interface IRange
    {
    }

    /// <summary>A range of dates. The parameterless form is empty: Min and Max both DateTime.MinValue.</summary>
    public class DateRange : IRange
    {
        public DateRange()
        {
        }

        public DateRange(DateTime min, DateTime max)
        {
            Min = min;
            Max = max;
        }

        public DateTime Min { get; }
        public DateTime Max { get; }
    }

    /// <summary>A range of numbers.</summary>
    public class DoubleRange : IRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }
    }
}
