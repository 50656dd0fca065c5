/*
 * Computes the MACD indicator for one chart pane: the MACD line is the fast EMA of closes minus
 * the slow EMA, the signal line is an EMA of the MACD values, and the histogram is MACD minus
 * signal. OnFullUpdateTicks rebuilds all three series from a list of bars, and SetParams reruns it
 * on the stored bars. OnPartialUpdateTicks then changes or appends only the newest bar. It does
 * this by keeping two sets of EMA state: the state after the newest bar, and the base state just
 * before it. The Y axis is kept symmetric around zero.
 */
using HtsClient.Models.Chart;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;
using System.Windows.Media;

namespace HtsClient.ViewModels.Chart;

public class MacdPaneViewModel : BaseChartPaneViewModel
{
    /// <summary>
    /// MACD points start at tick index _slowPeriod, because the slow EMA needs that many bars to
    /// seed.
    /// </summary>
    private readonly XyDataSeries<DateTime, double> _macdSeries;
    private readonly XyDataSeries<DateTime, double> _signalSeries;
    /// <summary>
    /// Signal and histogram points start _signalPeriod MACD values later, at tick index _slowPeriod
    /// + _signalPeriod.
    /// </summary>
    private readonly XyDataSeries<DateTime, double> _histogramSeries;

    private int _fastPeriod = 12;
    private int _slowPeriod = 26;
    private int _signalPeriod = 9;

    // EMA 재계산용 상태값
    private double _prevFastEma;
    /// <summary>
    /// These prev fields hold the EMAs after the newest bar.
    /// </summary>
    private double _prevSlowEma;
    private double _prevSignalEma;
    // 마지막 봉 직전까지의 EMA (마지막 봉을 다시 받을 때 여기서 재계산)
    private double _baseFastEma;
    private double _baseSlowEma;
    private double _baseSignalEma;

    /// <summary>
    /// A local copy of the bars, which partial updates edit and extend.
    /// </summary>
    private readonly List<StockPriceTickItem> _priceTicks = [];
    /// <summary>
    /// Raw MACD values, one per MACD point. The signal line is computed from these, not from the
    /// series.
    /// </summary>
    private readonly List<double> _macdValues = [];

    public MacdPaneViewModel(StockChartViewModel parentViewModel) : base(parentViewModel)
    {
        _macdSeries = new XyDataSeries<DateTime, double> { SeriesName = "MACD" };
        _signalSeries = new XyDataSeries<DateTime, double> { SeriesName = "Signal" };
        _histogramSeries = new XyDataSeries<DateTime, double> { SeriesName = "Histogram" };

        ChartSeriesViewModels.Add(new LineRenderableSeriesViewModel
        {
            DataSeries = _macdSeries,
            Stroke = Color.FromArgb(255, 38, 166, 154),
            StrokeThickness = 2
        });
        ChartSeriesViewModels.Add(new LineRenderableSeriesViewModel
        {
            DataSeries = _signalSeries,
            Stroke = Color.FromArgb(255, 239, 83, 80),
            StrokeThickness = 1
        });
        ChartSeriesViewModels.Add(new ColumnRenderableSeriesViewModel
        {
            DataSeries = _histogramSeries,
            Fill = new SolidColorBrush(Color.FromArgb(128, 0x90, 0x90, 0x90)),
            Stroke = Colors.Transparent
        });
    }

    public void SetParams(int fast, int slow, int signal)
    {
        _fastPeriod = fast;
        _slowPeriod = slow;
        _signalPeriod = signal;
        // A copy is passed because OnFullUpdateTicks clears _priceTicks before reading its
        // argument. Passing the list itself would clear the source.
        if (_priceTicks.Count > 0)
            OnFullUpdateTicks(new List<StockPriceTickItem>(_priceTicks));
    }

    private static double CalcEma(double prevEma, double value, int period)
    {
        // The smoothing factor is 2/(period+1). Period 12 gives about 0.1538, and period 26 gives
        // about 0.0741.
        double m = 2.0 / (period + 1);
        return (value * m) + (prevEma * (1.0 - m));
    }

    public void OnFullUpdateTicks(List<StockPriceTickItem> ticks)
    {
        _priceTicks.Clear();
        _priceTicks.AddRange(ticks);
        _macdValues.Clear();

        using (_macdSeries.SuspendUpdates())
        using (_signalSeries.SuspendUpdates())
        using (_histogramSeries.SuspendUpdates())
        {
            _macdSeries.Clear();
            _signalSeries.Clear();
            _histogramSeries.Clear();

            // At least _slowPeriod + 1 bars are needed. With 26, a load of 26 bars leaves all
            // series empty.
            if (ticks.Count <= _slowPeriod) return;

            // SMA로 초기 EMA 시딩
            double sumFast = 0, sumSlow = 0;
            for (int i = 0; i < _slowPeriod; i++)
            {
                sumSlow += ticks[i].Close;
                // The fast seed averages the last _fastPeriod of the first _slowPeriod closes.
                // With 12/26, that is indices 14 through 25.
                if (i >= _slowPeriod - _fastPeriod)
                    sumFast += ticks[i].Close;
            }
            _prevFastEma = sumFast / _fastPeriod;
            _prevSlowEma = sumSlow / _slowPeriod;

            // MACD 라인 계산 (slowPeriod 인덱스부터)
            for (int i = _slowPeriod; i < ticks.Count; i++)
            {
                // The base is saved before every step, so after the loop it holds the EMAs just
                // before the last bar, ready for a partial update of that bar.
                _baseFastEma = _prevFastEma;
                _baseSlowEma = _prevSlowEma;
                _prevFastEma = CalcEma(_prevFastEma, ticks[i].Close, _fastPeriod);
                _prevSlowEma = CalcEma(_prevSlowEma, ticks[i].Close, _slowPeriod);

                double macd = _prevFastEma - _prevSlowEma;
                _macdValues.Add(macd);
                _macdSeries.Append(ticks[i].DateTime, macd);
            }

            // Signal 라인 시딩: MACD 값 signalPeriod개의 SMA
            if (_macdValues.Count <= _signalPeriod) return;

            double macdSum = 0;
            for (int i = 0; i < _signalPeriod; i++)
                macdSum += _macdValues[i];
            // The signal EMA is seeded with the SMA of the first _signalPeriod MACD values. The
            // first signal point is at MACD index _signalPeriod.
            _prevSignalEma = macdSum / _signalPeriod;

            // Signal + Histogram 계산
            int offset = _slowPeriod;
            for (int i = _signalPeriod; i < _macdValues.Count; i++)
            {
                _baseSignalEma = _prevSignalEma;
                _prevSignalEma = CalcEma(_prevSignalEma, _macdValues[i], _signalPeriod);
                double histogram = _macdValues[i] - _prevSignalEma;

                // MACD index i maps to tick i + _slowPeriod. For example, i = 9 gives tick 35 with
                // 26/9.
                int tickIndex = offset + i;
                _signalSeries.Append(ticks[tickIndex].DateTime, _prevSignalEma);
                _histogramSeries.Append(ticks[tickIndex].DateTime, histogram);
            }
        }

        // The full-range Y limits are recomputed only here. Partial updates leave them unchanged.
        UpdateYRangeFromData();
    }

    public void OnPartialUpdateTicks(StockPriceTickItem tick)
    {
        // Bars are matched by exact time with a linear search.
        int index = _priceTicks.FindIndex(t => t.DateTime == tick.DateTime);
        if (index >= 0)
        {
            _priceTicks[index].Close = tick.Close;
        }
        else
        {
            // A tick older than the last stored bar with no matching time is dropped.
            if (_priceTicks.Count > 0 && tick.DateTime <= _priceTicks[^1].DateTime)
                return;
            _priceTicks.Add(new StockPriceTickItem
            {
                DateTime = tick.DateTime,
                Close = tick.Close
            });
            // The bar that first gives a MACD value or a signal value is seeded exactly as the
            // full load does it, from the stored bars.
            if (_priceTicks.Count == _slowPeriod + 1 || _priceTicks.Count == _slowPeriod + _signalPeriod + 1)
            {
                // This call returns early so the incremental path does not apply the same bar
                // again.
                OnFullUpdateTicks(new List<StockPriceTickItem>(_priceTicks));
                return;
            }
            // 직전 봉이 확정되었으므로 그 봉까지의 EMA가 새 봉의 기준이 된다
            _baseFastEma = _prevFastEma;
            _baseSlowEma = _prevSlowEma;
            _baseSignalEma = _prevSignalEma;
        }

        if (_priceTicks.Count <= _slowPeriod) return;

        // The base EMAs describe the state before the newest bar. A repeated tick for the same
        // time is recomputed from that state, so the bar's earlier close does not count twice.
        double newFastEma = CalcEma(_baseFastEma, tick.Close, _fastPeriod);
        // Both EMAs start from the base, so each repeated tick replaces the bar's last close
        // instead of compounding it.
        double newSlowEma = CalcEma(_baseSlowEma, tick.Close, _slowPeriod);
        double newMacd = newFastEma - newSlowEma;
        DateTime time = tick.DateTime;

        using (_macdSeries.SuspendUpdates())
        {
            // 마지막 포인트가 같은 시간이면 업데이트, 아니면 추가
            if (_macdSeries.Count > 0 &&
                _macdSeries.XValues[_macdSeries.Count - 1] == time)
            {
                _macdSeries.Update(time, newMacd);
                _prevFastEma = newFastEma;
                _prevSlowEma = newSlowEma;
                // The signal state changes only when the signal series also ends at this time.
                // Otherwise the bar has no signal point yet.
                if (_macdValues.Count > 0)
                {
                    _macdValues[^1] = newMacd;

                    double newSignal = CalcEma(_baseSignalEma, newMacd, _signalPeriod);
                    if (_signalSeries.Count > 0 &&
                        _signalSeries.XValues[_signalSeries.Count - 1] == time)
                    {
                        _signalSeries.Update(time, newSignal);
                        _histogramSeries.Update(time, newMacd - newSignal);
                        _prevSignalEma = newSignal;
                    }
                }
            }
            else if (_macdSeries.Count == 0 || time > _macdSeries.XValues[_macdSeries.Count - 1])
            {
                _macdSeries.Append(time, newMacd);
                _macdValues.Add(newMacd);
                _prevFastEma = newFastEma;
                _prevSlowEma = newSlowEma;

                // This matches the full load: a signal point exists once there are more MACD
                // values than _signalPeriod.
                if (_macdValues.Count > _signalPeriod)
                {
                    _prevSignalEma = CalcEma(_baseSignalEma, newMacd, _signalPeriod);
                    _signalSeries.Append(time, _prevSignalEma);
                    _histogramSeries.Append(time, newMacd - _prevSignalEma);
                }
            }
        }
    }

    private void UpdateYRangeFromData()
    {
        if (_macdSeries.Count == 0) return;
        // The full-range limits use all MACD points with a 30% margin and a floor of 1. For
        // example, a YMax of 0.5 and a YMin of -2 give ±2.6.
        double maxAbs = Math.Max(Math.Abs(_macdSeries.YMax), Math.Abs(_macdSeries.YMin));
        maxAbs *= 1.3;
        if (maxAbs < 1) maxAbs = 1;
        YAxisVIsualRangeLimit = new DoubleRange(-maxAbs, maxAbs);
        YAxisVIsualRange = new DoubleRange(-maxAbs, maxAbs);
    }

    /// <summary>
    /// Only the visual range is rescaled, using MACD points whose time falls within the bounds,
    /// both ends included. The limit set at load is left as is.
    /// </summary>
    public override void UpdateYRangeForXRange(DateRange xRange)
    {
        if (_macdSeries.Count == 0) return;

        var xValues = _macdSeries.XValues;
        var yValues = _macdSeries.YValues;
        double maxAbs = 0;

        for (int i = 0; i < _macdSeries.Count; i++)
        {
            DateTime x = xValues[i];
            if (x < xRange.Min || x > xRange.Max) continue;

            double abs = Math.Abs(yValues[i]);
            if (abs > maxAbs) maxAbs = abs;
        }

        // The floor is applied before the 30% margin, so the smallest range here is ±1.3. For
        // example, a peak of 0.5 gives ±1.3.
        if (maxAbs < 1) maxAbs = 1;
        maxAbs *= 1.3;
        YAxisVIsualRange = new DoubleRange(-maxAbs, maxAbs);
    }
}
