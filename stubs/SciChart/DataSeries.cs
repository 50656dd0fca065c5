// Stand-in for SciChart: data series (SciChart.Charting.Model.DataSeries) that hold, append, update and clear
// their points in memory, in the order they are appended.
using SciChart.Core.Framework;

namespace SciChart.Core.Framework
{
    /// <summary>Returned by SuspendUpdates; disposing it ends the suspension.</summary>
    public interface IUpdateSuspender : IDisposable
    {
    }
}

namespace SciChart.Charting.Model.DataSeries
{
    /// <summary>Any data series, as a renderable series holds it.</summary>
    public interface IDataSeries
    {
    }

    /// <summary>Extra data attached to a point; handed to palette providers.</summary>
    public interface IPointMetadata
    {
    }

    /// <summary>X values and what every series shares. Points are found by their X value.</summary>
    public abstract class DataSeriesBase<TX, TY> : IDataSeries
    {
        private static readonly IUpdateSuspender NoSuspension = new Suspender();

        protected readonly List<TX> X = new();

        public string? SeriesName { get; set; }

        public int Count => X.Count;

        public IList<TX> XValues => X;

        /// <summary>Nothing is drawn here, so there are no redraws to hold back while the series changes.</summary>
        public IUpdateSuspender SuspendUpdates() => NoSuspension;

        /// <summary>Removes every point. No change event exists here, so suppressEvent changes nothing.</summary>
        public void Clear(bool suppressEvent = false)
        {
            X.Clear();
            ClearValues();
        }

        protected abstract void ClearValues();

        /// <summary>Index of the last point with this X, or -1.</summary>
        protected int IndexOf(TX x) => X.LastIndexOf(x);

        protected static TY Max(List<TY> values) => values.Count == 0 ? default! : values.Max()!;

        protected static TY Min(List<TY> values) => values.Count == 0 ? default! : values.Min()!;

        private sealed class Suspender : IUpdateSuspender
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>One Y value per X.</summary>
    public class XyDataSeries<TX, TY> : DataSeriesBase<TX, TY>
    {
        private readonly List<TY> _y = new();

        public IList<TY> YValues => _y;

        /// <summary>Largest Y value; default(TY) while the series is empty.</summary>
        public TY YMax => Max(_y);

        /// <summary>Smallest Y value; default(TY) while the series is empty.</summary>
        public TY YMin => Min(_y);

        public void Append(TX x, TY y)
        {
            X.Add(x);
            _y.Add(y);
        }

        /// <summary>Sets the Y value of the point at x; an x not in the series changes nothing.</summary>
        public void Update(TX x, TY y)
        {
            int i = IndexOf(x);
            if (i >= 0) _y[i] = y;
        }

        protected override void ClearValues() => _y.Clear();
    }

    /// <summary>Two Y values per X (a band between Y and Y1).</summary>
    public class XyyDataSeries<TX, TY> : DataSeriesBase<TX, TY>
    {
        private readonly List<TY> _y = new();
        private readonly List<TY> _y1 = new();

        public void Append(TX x, TY y, TY y1)
        {
            X.Add(x);
            _y.Add(y);
            _y1.Add(y1);
        }

        protected override void ClearValues()
        {
            _y.Clear();
            _y1.Clear();
        }
    }

    /// <summary>Open, high, low and close per X (candles).</summary>
    public class OhlcDataSeries<TX, TY> : DataSeriesBase<TX, TY>
    {
        private readonly List<TY> _open = new();
        private readonly List<TY> _high = new();
        private readonly List<TY> _low = new();
        private readonly List<TY> _close = new();

        public IList<TY> OpenValues => _open;
        public IList<TY> HighValues => _high;
        public IList<TY> LowValues => _low;
        public IList<TY> CloseValues => _close;

        /// <summary>Highest high; default(TY) while the series is empty.</summary>
        public TY YMax => Max(_high);

        /// <summary>Lowest low; default(TY) while the series is empty.</summary>
        public TY YMin => Min(_low);

        public void Append(TX x, TY open, TY high, TY low, TY close)
        {
            X.Add(x);
            _open.Add(open);
            _high.Add(high);
            _low.Add(low);
            _close.Add(close);
        }

        /// <summary>Sets the candle at x; an x not in the series changes nothing.</summary>
        public void Update(TX x, TY open, TY high, TY low, TY close)
        {
            int i = IndexOf(x);
            if (i < 0) return;
            _open[i] = open;
            _high[i] = high;
            _low[i] = low;
            _close[i] = close;
        }

        protected override void ClearValues()
        {
            _open.Clear();
            _high.Clear();
            _low.Clear();
            _close.Clear();
        }
    }
}
