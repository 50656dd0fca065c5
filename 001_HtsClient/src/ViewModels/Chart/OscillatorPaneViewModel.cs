/*
 * Computes one technical oscillator (RSI, MACD, OBV, Stochastic, CCI, Momentum, Williams %R, ROC,
 * MFI or ADX) from a private list of candles and feeds the results into SciChart line, column and
 * band series for a single chart pane. The constructor fixes the type, sets its default periods
 * and creates the series in a type-specific order. Each Calc method later reads those series back
 * by position, so creation order and calculation code must agree. OnFullUpdateTicks replaces the
 * candle list and OnPartialUpdateTicks merges one live tick. Both end in Rebuild, which clears
 * every series, recomputes the oscillator from all candles and resets the Y axis range;
 * UpdateYRangeForXRange rescales the axis for a new visible time window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtsClient.Models.Chart;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;
using System.Windows.Media;
using System.Windows;

namespace HtsClient.ViewModels.Chart
{
    /// <summary>
    /// Type has no setter and CreateSeries runs only from the constructor, so the series layout is
    /// fixed for the life of the instance.
    /// </summary>
    public class OscillatorPaneViewModel : BaseChartPaneViewModel
    {
        /// <summary>
        /// 그리기 / Initializes a new instance of the <see cref="OscillatorPaneViewModel"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public OscillatorPaneViewModel(StockChartViewModel parent, OscillatorType type) : base(parent)
        {
            // Type must be set first because SetDefaults and CreateSeries both switch on it.
            Type = type;
            SetDefaults();
            // The series exist from here on but hold no points until ticks arrive through
            // OnFullUpdateTicks or OnPartialUpdateTicks.
            CreateSeries();
        }

        public OscillatorType Type { get; }
        /// <summary>
        /// Main period for every type except OBV, and the fast EMA period for MACD; the Calc
        /// methods read it on each Rebuild, so changes show at the next one.
        /// </summary>
        public int Param1 { get; set; }
        /// <summary>
        /// MACD slow EMA period or Stochastic %D averaging length; the other types ignore it.
        /// </summary>
        public int Param2 { get; set; }
        /// <summary>
        /// MACD signal EMA period or Stochastic %K smoothing length; the other types ignore it.
        /// </summary>
        public int Param3 { get; set; }

        // CCI overbought/oversold threshold and colors
        public int CciOverboughtLevel { get; set; } = 100;
        /// <summary>
        /// Both levels are read on each CalcCci and supply the reference-line values as well as the
        /// band edges.
        /// </summary>
        public int CciOversoldLevel { get; set; } = -100;
        /// <summary>
        /// Only the RGB channels are used; CreateSeries and CalcCci replace the alpha with 80 for
        /// the band fill.
        /// </summary>
        public Color CciOverboughtColor { get; set; } = Color.FromArgb(255, 255, 140, 0);
        public Color CciOversoldColor { get; set; } = Color.FromArgb(255, 66, 165, 245);

        /// <summary>
        /// Data series in creation order, addressed by index in the Calc methods; for MACD, 0 is
        /// the MACD line, 1 the signal and 2 the histogram. The CCI band series are kept outside
        /// this list.
        /// </summary>
        private readonly List<XyDataSeries<DateTime, double>> _series = new();
        /// <summary>
        /// Candles the oscillator is computed from, in time order; OnPartialUpdateTicks treats the
        /// last entry as the newest.
        /// </summary>
        private readonly List<StockPriceTickItem> _ticks = new();

        // XyyDataSeries for CCI band fills (Date, Y1=value, Y2=level)
        private XyyDataSeries<DateTime, double> _cciOverboughtBand;
        /// <summary>
        /// These band fields stay null for every type except CCI, which is why Rebuild and CalcCci
        /// check them for null.
        /// </summary>
        private XyyDataSeries<DateTime, double> _cciOversoldBand;
        private BandRenderableSeriesViewModel _cciObBandVm;
        private BandRenderableSeriesViewModel _cciOsBandVm;

        /// <summary>
        /// Default periods per type; OBV gets none because it uses no lookback window.
        /// </summary>
        private void SetDefaults()
        {
            switch (Type)
            {
                case OscillatorType.RSI: Param1 = 14; break;
                case OscillatorType.MACD: Param1 = 12; Param2 = 26; Param3 = 9; break;
                case OscillatorType.Stochastic: Param1 = 14; Param2 = 3; Param3 = 3; break;
                case OscillatorType.CCI: Param1 = 20; break;
                case OscillatorType.Momentum: Param1 = 10; break;
                case OscillatorType.WilliamsR: Param1 = 14; break;
                case OscillatorType.ROC: Param1 = 12; break;
                case OscillatorType.MFI: Param1 = 14; break;
                case OscillatorType.ADX: Param1 = 14; break;
                case OscillatorType.OBV: break;
            }
        }

        /// <summary>
        /// The order of the AddLine, AddRef and AddColumn calls decides each series' index in
        /// _series, which the matching Calc method depends on.
        /// </summary>
        private void CreateSeries()
        {
            // OBV/Histogram용 컬럼 헬퍼
            void AddColumn(string name, Color color)
            {
                // Columns are filled at half opacity (alpha 128) of the given color and drawn with
                // no outline.
                var ds = new XyDataSeries<DateTime, double> { SeriesName = name };
                _series.Add(ds);
                ChartSeriesViewModels.Add(new ColumnRenderableSeriesViewModel
                {
                    DataSeries = ds,
                    Fill = new SolidColorBrush(Color.FromArgb(128, color.R, color.G, color.B)),
                    Stroke = Colors.Transparent,
                });
            }

            // 라인 참조선 헬퍼
            void AddRef(string name, Color color)
            {
                // The values of these 1 px constant lines are appended point by point by the Calc
                // methods, not taken from the series name.
                var ds = new XyDataSeries<DateTime, double> { SeriesName = name };
                _series.Add(ds);
                ChartSeriesViewModels.Add(new LineRenderableSeriesViewModel
                {
                    DataSeries = ds,
                    Stroke = color,
                    StrokeThickness = 1,
                });
            }

            var redish = Color.FromArgb(255, 224, 87, 87);
            var blue = Color.FromArgb(255, 66, 165, 245);
            var green = Color.FromArgb(255, 38, 166, 154);
            var orange = Color.FromArgb(255, 255, 140, 0);
            // Half-transparent gray shared by every reference line and the MACD histogram.
            var refGray = Color.FromArgb(128, 153, 153, 153);

            switch (Type)
            {
                case OscillatorType.RSI:
                    AddLine("RSI", redish);
                    // These become _series[1] and _series[2]; CalcRsi fills them with 70 and 30.
                    AddRef("70", refGray); AddRef("30", refGray);
                    break;
                case OscillatorType.MACD:
                    AddLine("MACD", green);
                    // Thickness 1 keeps the secondary line thinner than the default of 2 used for
                    // the main line.
                    AddLine("Signal", redish, 1);
                    AddColumn("Histogram", refGray);
                    break;
                case OscillatorType.OBV:
                    AddLine("OBV", blue);
                    break;
                case OscillatorType.Stochastic:
                    AddLine("%K", redish);
                    AddLine("%D", blue, 1);
                    AddRef("80", refGray); AddRef("20", refGray);
                    break;
                // CCI — 과매수/과매도 밴드 + 색상 지원
                case OscillatorType.CCI:
                    // The two band view models are added to the chart before the CCI line, but
                    // their data series do not go into _series, so index 0 is still the CCI line.
                    _cciOverboughtBand = new XyyDataSeries<DateTime, double> { SeriesName = "OB Band" };
                    _cciObBandVm = new BandRenderableSeriesViewModel
                    {
                        DataSeries = _cciOverboughtBand,
                        Fill = Color.FromArgb(80, CciOverboughtColor.R, CciOverboughtColor.G, CciOverboughtColor.B),
                        FillY1 = Color.FromArgb(80, CciOverboughtColor.R, CciOverboughtColor.G, CciOverboughtColor.B),
                        Stroke = Colors.Transparent,
                        StrokeY1 = Colors.Transparent,
                    };
                    ChartSeriesViewModels.Add(_cciObBandVm);

                    _cciOversoldBand = new XyyDataSeries<DateTime, double> { SeriesName = "OS Band" };
                    _cciOsBandVm = new BandRenderableSeriesViewModel
                    {
                        DataSeries = _cciOversoldBand,
                        Fill = Color.FromArgb(80, CciOversoldColor.R, CciOversoldColor.G, CciOversoldColor.B),
                        FillY1 = Color.FromArgb(80, CciOversoldColor.R, CciOversoldColor.G, CciOversoldColor.B),
                        Stroke = Colors.Transparent,
                        StrokeY1 = Colors.Transparent,
                    };
                    ChartSeriesViewModels.Add(_cciOsBandVm);

                    AddLine("CCI", green);
                    // The labels are fixed, while the values appended to these lines come from
                    // CciOverboughtLevel and CciOversoldLevel.
                    AddRef("100", refGray); AddRef("-100", refGray);
                    break;
                case OscillatorType.Momentum:
                    AddLine("Momentum", orange);
                    // This is _series[1], filled with 0 at every momentum point.
                    AddRef("0", refGray);
                    break;
                case OscillatorType.WilliamsR:
                    AddLine("%R", redish);
                    AddRef("-20", refGray); AddRef("-80", refGray);
                    break;
                case OscillatorType.ROC:
                    AddLine("ROC", green);
                    AddRef("0", refGray);
                    break;
                case OscillatorType.MFI:
                    AddLine("MFI", blue);
                    AddRef("80", refGray); AddRef("20", refGray);
                    break;
                case OscillatorType.ADX:
                    AddLine("ADX", orange);
                    // ADX is _series[0]; the two DI lines follow at indices 1 and 2.
                    AddLine("+DI", green, 1);
                    AddLine("-DI", redish, 1);
                    break;
            }
        }

        public void OnFullUpdateTicks(List<StockPriceTickItem> ticks)
        {
            _ticks.Clear();
            // Stores the Clone() results rather than the caller's items; OnPartialUpdateTicks
            // later edits these stored entries in place.
            _ticks.AddRange(ticks.Select(t => t.Clone()));
            Rebuild();
        }

        /// <summary>
        /// There is no incremental path: every call recomputes the whole oscillator from _ticks, in
        /// time proportional to the candle count, multiplied by the period for the windowed
        /// indicators.
        /// </summary>
        public void Rebuild()
        {
            // Clearing first means that when too few candles remain, the pane shows nothing
            // instead of stale values.
            foreach (var s in _series)
                s.Clear();
            // Rebuild 전 CCI 밴드 데이터 초기화
            _cciOverboughtBand?.Clear();
            _cciOversoldBand?.Clear();

            // With fewer than two candles no price change exists, so the method returns before
            // touching the Y range.
            if (_ticks.Count < 2) return;

            switch (Type)
            {
                case OscillatorType.RSI: CalcRsi(); break;
                case OscillatorType.MACD: CalcMacd(); break;
                case OscillatorType.OBV: CalcObv(); break;
                case OscillatorType.Stochastic: CalcStochastic(); break;
                case OscillatorType.CCI: CalcCci(); break;
                case OscillatorType.Momentum: CalcMomentum(); break;
                case OscillatorType.WilliamsR: CalcWilliamsR(); break;
                case OscillatorType.ROC: CalcRoc(); break;
                case OscillatorType.MFI: CalcMfi(); break;
                case OscillatorType.ADX: CalcAdx(); break;
            }

            // Runs after the series are filled because the free-scaling types take their range
            // from the first series' values.
            UpdateYRangeFromData();
        }

        public void OnPartialUpdateTicks(StockPriceTickItem tick)
        {
            // A tick whose time matches an existing candle is merged into it. Only Close moves
            // High and Low, and volume accumulates by the size of this trade (NowVol, signed by
            // side).
            var existing = _ticks.FindIndex(t => t.DateTime == tick.DateTime);
            // FindIndex scans the candles from the start, so matching is linear in their count.
            if (existing >= 0)
            {
                _ticks[existing].Close = tick.Close;
                _ticks[existing].High = Math.Max(_ticks[existing].High, tick.Close);
                _ticks[existing].Low = Math.Min(_ticks[existing].Low, tick.Close);
                _ticks[existing].Volume += Math.Abs(tick.NowVol);
            }
            else
            {
                // An exact time match was handled above, so this drops only ticks older than the
                // newest candle that match none of them; they are ignored without a Rebuild.
                if (_ticks.Count > 0 && tick.DateTime <= _ticks[^1].DateTime) return;
                // A new candle opens flat at the tick price, with Open, High, Low and Close all
                // equal, and gains range only from later merged ticks.
                _ticks.Add(new StockPriceTickItem
                {
                    DateTime = tick.DateTime,
                    Open = tick.Close,
                    High = tick.Close,
                    Low = tick.Close,
                    Close = tick.Close,
                    Volume = Math.Abs(tick.NowVol),
                });
            }

            // Every accepted tick triggers a full recompute of all series.
            Rebuild();
        }

        /// <summary>
        /// Wilder RSI: the first average gain and loss are plain means of the first period price
        /// changes, and each later value blends in one new change with weight 1/period. With period
        /// 14 the first point lands on tick 14, since it needs changes 1 to 14.
        /// </summary>
        private void CalcRsi()
        {
            int period = Math.Max(Param1, 2);
            // At least period+1 candles are needed to have period price changes.
            if (_ticks.Count <= period) return;

            var rsiSeries = _series[0];
            var ob = _series[1];
            var os = _series[2];

            double avgGain = 0, avgLoss = 0;
            for (int i = 1; i <= period; i++)
            {
                double diff = _ticks[i].Close - _ticks[i - 1].Close;
                // Zero changes fall into the else branch but add nothing to the loss.
                if (diff > 0) avgGain += diff;
                else avgLoss += -diff;
            }
            avgGain /= period;
            avgLoss /= period;

            using var r1 = rsiSeries.SuspendUpdates();
            using var r2 = ob.SuspendUpdates();
            using var r3 = os.SuspendUpdates();

            // With no losses, rs is forced to 100, which gives 100 - 100/101 ≈ 99.01 rather than
            // exactly 100. With losses but no gains, rs is 0 and RSI is 0.
            double rs = avgLoss == 0 ? 100.0 : avgGain / avgLoss;
            double rsi = 100.0 - (100.0 / (1 + rs));
            rsiSeries.Append(_ticks[period].DateTime, rsi);
            // The reference lines get a point at every RSI time, so they span the same x range as
            // the indicator.
            ob.Append(_ticks[period].DateTime, 70);
            os.Append(_ticks[period].DateTime, 30);

            for (int i = period + 1; i < _ticks.Count; i++)
            {
                double diff = _ticks[i].Close - _ticks[i - 1].Close;
                // Example with period 14: avgGain 1.0 and a rise of 2.4 give (1.0*13 + 2.4)/14 =
                // 1.1.
                avgGain = (avgGain * (period - 1) + (diff > 0 ? diff : 0)) / period;
                avgLoss = (avgLoss * (period - 1) + (diff < 0 ? -diff : 0)) / period;
                rs = avgLoss == 0 ? 100.0 : avgGain / avgLoss;
                rsi = 100.0 - (100.0 / (1 + rs));
                rsiSeries.Append(_ticks[i].DateTime, rsi);
                ob.Append(_ticks[i].DateTime, 70);
                os.Append(_ticks[i].DateTime, 30);
            }
        }

        /// <summary>
        /// The MACD line is the fast EMA minus the slow EMA of closes; the signal is an EMA of the
        /// MACD values, and the histogram is their difference. Both EMAs are seeded with simple
        /// averages over the first slow candles, so MACD starts at tick slow.
        /// </summary>
        private void CalcMacd()
        {
            int fast = Param1, slow = Param2, signal = Param3;
            // Forces the slow period above the fast one; for example, fast 12 with slow 10 becomes
            // slow 13.
            if (slow <= fast) slow = fast + 1;
            if (_ticks.Count <= slow) return;

            var macdLine = _series[0];
            var signalLine = _series[1];
            var hist = _series[2];

            // EMA weights are 2/(n+1); for the defaults 12, 26 and 9 these are about 0.154, 0.074
            // and 0.2.
            double kf = 2.0 / (fast + 1), ks = 2.0 / (slow + 1), kg = 2.0 / (signal + 1);
            double emaFast = 0, emaSlow = 0;
            for (int i = 0; i < slow; i++)
            {
                emaSlow += _ticks[i].Close;
                // The fast seed averages only the last fast candles of the seed window, ticks 14
                // to 25 for 12 and 26, so both seeds end on the same candle.
                if (i >= slow - fast) emaFast += _ticks[i].Close;
            }
            emaFast /= fast;
            emaSlow /= slow;

            var macdValues = new List<double>();

            using var r1 = macdLine.SuspendUpdates();
            using var r2 = signalLine.SuspendUpdates();
            using var r3 = hist.SuspendUpdates();

            // Starting at tick slow keeps the seed candles from being blended in twice; for the
            // defaults the first MACD point is at tick 26.
            for (int i = slow; i < _ticks.Count; i++)
            {
                emaFast = _ticks[i].Close * kf + emaFast * (1 - kf);
                emaSlow = _ticks[i].Close * ks + emaSlow * (1 - ks);
                double macd = emaFast - emaSlow;
                macdValues.Add(macd);
                macdLine.Append(_ticks[i].DateTime, macd);
            }

            // The signal seed itself is never plotted; the first signal and histogram point is
            // macdValues[signal], which is tick slow+signal (35 for the defaults).
            if (macdValues.Count <= signal) return;
            double emaSig = 0;
            for (int i = 0; i < signal; i++) emaSig += macdValues[i];
            emaSig /= signal;

            for (int i = signal; i < macdValues.Count; i++)
            {
                emaSig = macdValues[i] * kg + emaSig * (1 - kg);
                // macdValues[i] came from tick slow+i, so this maps the value back to its candle
                // time.
                int ti = slow + i;
                signalLine.Append(_ticks[ti].DateTime, emaSig);
                hist.Append(_ticks[ti].DateTime, macdValues[i] - emaSig);
            }
        }

        /// <summary>
        /// On-balance volume starts at 0 on the first candle. Each later candle adds its volume on
        /// a higher close, subtracts it on a lower close and leaves the total unchanged on an equal
        /// close. Rebuild's two-candle minimum is the only length check it needs.
        /// </summary>
        private void CalcObv()
        {
            var obvSeries = _series[0];
            using var r1 = obvSeries.SuspendUpdates();
            double obv = 0;
            obvSeries.Append(_ticks[0].DateTime, obv);
            for (int i = 1; i < _ticks.Count; i++)
            {
                if (_ticks[i].Close > _ticks[i - 1].Close) obv += _ticks[i].Volume;
                else if (_ticks[i].Close < _ticks[i - 1].Close) obv -= _ticks[i].Volume;
                obvSeries.Append(_ticks[i].DateTime, obv);
            }
        }

        /// <summary>
        /// Slow stochastic in three stages: raw %K from the high-low range of the last kPeriod
        /// candles, %K smoothed by a kSmooth-point average, and %D as a dPeriod-point average of
        /// the smoothed %K. With the defaults 14/3/3, raw %K starts at tick 13, plotted %K at tick
        /// 15 and %D at tick 17.
        /// </summary>
        private void CalcStochastic()
        {
            int kPeriod = Math.Max(Param1, 2);
            int dPeriod = Math.Max(Param2, 1);
            int kSmooth = Math.Max(Param3, 1);
            if (_ticks.Count <= kPeriod) return;

            var kLine = _series[0];
            var dLine = _series[1];
            var ob = _series[2];
            var os = _series[3];

            var rawK = new List<(DateTime t, double v)>();
            for (int i = kPeriod - 1; i < _ticks.Count; i++)
            {
                double highest = double.MinValue, lowest = double.MaxValue;
                for (int j = i - kPeriod + 1; j <= i; j++)
                {
                    if (_ticks[j].High > highest) highest = _ticks[j].High;
                    if (_ticks[j].Low < lowest) lowest = _ticks[j].Low;
                }
                // A flat window gives 50 to avoid dividing by zero. Example: high 120, low 100 and
                // close 115 give (15/20)*100 = 75.
                double rawKVal = highest == lowest ? 50 : ((_ticks[i].Close - lowest) / (highest - lowest)) * 100;
                rawK.Add((_ticks[i].DateTime, rawKVal));
            }

            var smoothedK = new List<(DateTime t, double v)>();
            for (int i = kSmooth - 1; i < rawK.Count; i++)
            {
                double sum = 0;
                for (int j = i - kSmooth + 1; j <= i; j++) sum += rawK[j].v;
                smoothedK.Add((rawK[i].t, sum / kSmooth));
            }

            using var r1 = kLine.SuspendUpdates();
            using var r2 = dLine.SuspendUpdates();
            using var r3 = ob.SuspendUpdates();
            using var r4 = os.SuspendUpdates();

            // The reference lines follow the smoothed %K times, so they begin with the plotted %K
            // rather than with the raw values.
            foreach (var (t, kVal) in smoothedK)
            {
                kLine.Append(t, kVal);
                ob.Append(t, 80);
                os.Append(t, 20);
            }

            for (int i = dPeriod - 1; i < smoothedK.Count; i++)
            {
                double sum = 0;
                for (int j = i - dPeriod + 1; j <= i; j++) sum += smoothedK[j].v;
                dLine.Append(smoothedK[i].t, sum / dPeriod);
            }
        }

        /// <summary>
        /// CCI uses the typical price (High+Low+Close)/3: the latest typical price minus its period
        /// average, divided by 0.015 times the mean absolute deviation from that average. The
        /// method also reapplies the band colors and fills both band series from the finished CCI
        /// values.
        /// </summary>
        private void CalcCci()
        {
            int period = Math.Max(Param1, 2);
            // The first value sits on tick period-1, the first candle with a full window behind
            // it.
            if (_ticks.Count <= period) return;

            int overbought = CciOverboughtLevel;
            int oversold = CciOversoldLevel;

            // BandRenderableSeriesViewModel 색상 업데이트
            if (_cciObBandVm != null)
            {
                // The colors are rebuilt from the current properties with alpha 80 on every run,
                // so a changed color shows after the next Rebuild.
                var c = Color.FromArgb(80, CciOverboughtColor.R, CciOverboughtColor.G, CciOverboughtColor.B);
                _cciObBandVm.Fill = c;
                _cciObBandVm.FillY1 = c;
            }

            if (_cciOsBandVm != null)
            {
                var c = Color.FromArgb(80, CciOversoldColor.R, CciOversoldColor.G, CciOversoldColor.B);
                _cciOsBandVm.Fill = c;
                _cciOsBandVm.FillY1 = c;
            }

            var cciSeries = _series[0];
            var ob = _series[1];
            var os = _series[2];

            using (cciSeries.SuspendUpdates())
            using (ob.SuspendUpdates())
            using (os.SuspendUpdates())
            {
                for (int i = period - 1; i < _ticks.Count; i++)
                {
                    double sumTp = 0;
                    for (int j = i - period + 1; j <= i; j++)
                        sumTp += (_ticks[j].High + _ticks[j].Low + _ticks[j].Close) / 3;
                    double smaTp = sumTp / period;

                    double sumDev = 0;
                    for (int j = i - period + 1; j <= i; j++)
                        sumDev += Math.Abs((_ticks[j].High + _ticks[j].Low + _ticks[j].Close) / 3 - smaTp);
                    double meanDev = sumDev / period;
                    double tp = (_ticks[i].High + _ticks[i].Low + _ticks[i].Close) / 3;
                    // A zero mean deviation means every typical price in the window is equal, and
                    // CCI is then 0. Example: tp 105, average 100 and mean deviation 2 give
                    // 5/(0.015*2) ≈ 166.7.
                    double cci = meanDev == 0 ? 0 : (tp - smaTp) / (0.015 * meanDev);
                    cciSeries.Append(_ticks[i].DateTime, cci);
                    ob.Append(_ticks[i].DateTime, overbought);
                    os.Append(_ticks[i].DateTime, oversold);
                }
            }

            // CCI 밴드 데이터 생성 — Y1=값, Y2=레벨(참조선)
            if (_cciOverboughtBand != null && _cciOversoldBand != null)
            {
                // Bands are derived from the finished CCI series rather than the candles, so they
                // always share its time points.
                using var ob_suspend = _cciOverboughtBand.SuspendUpdates();
                using var os_suspend = _cciOversoldBand.SuspendUpdates();
                var cciXs = cciSeries.XValues;
                var cciYs = cciSeries.YValues;
                for (int i = 0; i < cciSeries.Count; i++)
                {
                    var dt = cciXs[i];
                    var cciVal = cciYs[i];
                    // The band spans from the level to the CCI value only where CCI goes beyond
                    // the level; elsewhere Y1 equals Y2 and the band has no height. With level
                    // 100, CCI 150 fills 100 to 150, while CCI 60 gives 100 to 100.
                    _cciOverboughtBand.Append(dt, Math.Max(cciVal, overbought), overbought);
                    // Mirror for the oversold side: with level -100, CCI -130 fills -100 to -130,
                    // while CCI -40 leaves zero height.
                    _cciOversoldBand.Append(dt, oversold, Math.Min(cciVal, oversold));
                }
            }
        }

        /// <summary>
        /// Momentum is the close minus the close period candles earlier, in price units; with
        /// period 10 the first point is on tick 10. Example: 105 now against 100 gives 5.
        /// </summary>
        private void CalcMomentum()
        {
            int period = Math.Max(Param1, 1);
            if (_ticks.Count <= period) return;

            var momSeries = _series[0];
            var zero = _series[1];

            using var r1 = momSeries.SuspendUpdates();
            using var r2 = zero.SuspendUpdates();

            for (int i = period; i < _ticks.Count; i++)
            {
                momSeries.Append(_ticks[i].DateTime, _ticks[i].Close - _ticks[i - period].Close);
                zero.Append(_ticks[i].DateTime, 0);
            }
        }

        /// <summary>
        /// Williams %R places the close within the high-low range of the last period candles, on a
        /// scale from 0 at the high to -100 at the low.
        /// </summary>
        private void CalcWilliamsR()
        {
            int period = Math.Max(Param1, 2);
            if (_ticks.Count <= period) return;

            var wrSeries = _series[0];
            var overbought = _series[1];
            var oversold = _series[2];

            using var r1 = wrSeries.SuspendUpdates();
            using var r2 = overbought.SuspendUpdates();
            using var r3 = oversold.SuspendUpdates();

            for (int i = period - 1; i < _ticks.Count; i++)
            {
                double highest = double.MinValue, lowest = double.MaxValue;
                for (int j = i - period + 1; j <= i; j++)
                {
                    if (_ticks[j].High > highest) highest = _ticks[j].High;
                    if (_ticks[j].Low < lowest) lowest = _ticks[j].Low;
                }
                // Example: high 120, low 100 and close 115 give (5/20)*-100 = -25; a flat window
                // gives -50.
                double wr = highest == lowest ? -50 : ((highest - _ticks[i].Close) / (highest - lowest)) * -100;
                wrSeries.Append(_ticks[i].DateTime, wr);
                overbought.Append(_ticks[i].DateTime, -20);
                oversold.Append(_ticks[i].DateTime, -80);
            }
        }

        /// <summary>
        /// Rate of change is given in percent of the close period candles earlier. Example: 110
        /// against 100 gives 10.
        /// </summary>
        private void CalcRoc()
        {
            int period = Math.Max(Param1, 1);
            if (_ticks.Count <= period) return;

            var rocSeries = _series[0];
            var zero = _series[1];

            using var r1 = rocSeries.SuspendUpdates();
            using var r2 = zero.SuspendUpdates();

            for (int i = period; i < _ticks.Count; i++)
            {
                double prev = _ticks[i - period].Close;
                // A zero earlier close yields 0 instead of dividing by zero.
                double roc = prev == 0 ? 0 : ((_ticks[i].Close - prev) / prev) * 100;
                rocSeries.Append(_ticks[i].DateTime, roc);
                zero.Append(_ticks[i].DateTime, 0);
            }
        }

        /// <summary>
        /// Money Flow Index: within each window, raw flow is typical price times volume. It goes to
        /// the positive side when the typical price rose from the previous candle and to the
        /// negative side when it fell; unchanged candles count for neither.
        /// </summary>
        private void CalcMfi()
        {
            int period = Math.Max(Param1, 2);
            if (_ticks.Count <= period) return;

            var mfiSeries = _series[0];
            var ob = _series[1];
            var os = _series[2];

            using var r1 = mfiSeries.SuspendUpdates();
            using var r2 = ob.SuspendUpdates();
            using var r3 = os.SuspendUpdates();

            // Starts at tick period because each window compares its first candle with the one
            // before it, j-1, which must exist.
            for (int i = period; i < _ticks.Count; i++)
            {
                double posFlow = 0, negFlow = 0;
                for (int j = i - period + 1; j <= i; j++)
                {
                    double tp = (_ticks[j].High + _ticks[j].Low + _ticks[j].Close) / 3;
                    double prevTp = (_ticks[j - 1].High + _ticks[j - 1].Low + _ticks[j - 1].Close) / 3;
                    double flow = tp * _ticks[j].Volume;
                    if (tp > prevTp) posFlow += flow;
                    else if (tp < prevTp) negFlow += flow;
                }
                // With no negative flow the result is 100. Example: positive flow 300 and negative
                // flow 100 give ratio 3 and 100 - 100/4 = 75.
                double mfi = negFlow == 0 ? 100.0 : 100.0 - (100.0 / (1.0 + posFlow / negFlow));
                mfiSeries.Append(_ticks[i].DateTime, mfi);
                ob.Append(_ticks[i].DateTime, 80);
                os.Append(_ticks[i].DateTime, 20);
            }
        }

        /// <summary>
        /// Wilder ADX builds true range and directional moves per candle, then Wilder-smoothed sums
        /// for +DI and -DI, DX from their spread, and ADX as a Wilder average of DX. The DI lines
        /// start at tick period. ADX starts at tick 2*period-1 (27 for period 14) and is drawn only
        /// with more than 2*period candles.
        /// </summary>
        private void CalcAdx()
        {
            int period = Math.Max(Param1, 2);
            if (_ticks.Count <= period + 1) return;

            var adxSeries = _series[0];
            var diPlus = _series[1];
            var diMinus = _series[2];

            var tr = new double[_ticks.Count];
            var plusDM = new double[_ticks.Count];
            var minusDM = new double[_ticks.Count];

            for (int i = 1; i < _ticks.Count; i++)
            {
                double h = _ticks[i].High, l = _ticks[i].Low, pc = _ticks[i - 1].Close;
                // True range also covers gaps: it is the largest of the candle's own range and its
                // distances from the previous close.
                tr[i] = Math.Max(h - l, Math.Max(Math.Abs(h - pc), Math.Abs(l - pc)));

                double upMove = h - _ticks[i - 1].High;
                double downMove = _ticks[i - 1].Low - l;
                // Only the larger of the two moves counts, and only when positive; an inside
                // candle or two equal moves give 0 to both.
                plusDM[i] = (upMove > downMove && upMove > 0) ? upMove : 0;
                minusDM[i] = (downMove > upMove && downMove > 0) ? downMove : 0;
            }

            double atr = 0, pdm = 0, mdm = 0;
            // The seed sums cover candles 1 to period; index 0 has no previous candle and stays 0.
            for (int i = 1; i <= period; i++)
            {
                atr += tr[i];
                pdm += plusDM[i];
                mdm += minusDM[i];
            }

            var adxValues = new List<(DateTime t, double adx, double plus, double minus)>();

            using var r1 = diPlus.SuspendUpdates();
            using var r2 = diMinus.SuspendUpdates();
            using var r3 = adxSeries.SuspendUpdates();

            for (int i = period; i < _ticks.Count; i++)
            {
                if (i > period)
                {
                    // Wilder smoothing of a running sum drops one average share and adds the new
                    // value. Example with period 14: sum 28 and new TR 3 give 28 - 2 + 3 = 29.
                    atr = atr - (atr / period) + tr[i];
                    pdm = pdm - (pdm / period) + plusDM[i];
                    mdm = mdm - (mdm / period) + minusDM[i];
                }

                // DI is the ratio of two sums smoothed the same way, so their common scale
                // cancels.
                double diP = atr == 0 ? 0 : (pdm / atr) * 100;
                double diN = atr == 0 ? 0 : (mdm / atr) * 100;
                double dx = (diP + diN) == 0 ? 0 : (Math.Abs(diP - diN) / (diP + diN)) * 100;

                adxValues.Add((_ticks[i].DateTime, dx, diP, diN));
                diPlus.Append(_ticks[i].DateTime, diP);
                diMinus.Append(_ticks[i].DateTime, diN);
            }

            // The first ADX is the mean of the first period DX values and sits on the time of the
            // last of them.
            if (adxValues.Count > period)
            {
                double adx = 0;
                for (int i = 0; i < period; i++) adx += adxValues[i].adx;
                adx /= period;
                adxSeries.Append(adxValues[period - 1].t, adx);

                for (int i = period; i < adxValues.Count; i++)
                {
                    // Each later value weights the previous ADX by (period-1)/period and the new
                    // DX by 1/period.
                    adx = (adx * (period - 1) + adxValues[i].adx) / period;
                    adxSeries.Append(adxValues[i].t, adx);
                }
            }
        }

        /// <summary>
        /// Bounded oscillators get a fixed range and limit. MACD, OBV, CCI, Momentum and ROC are
        /// scaled to the minimum and maximum of _series[0] only, so the signal, histogram, band and
        /// reference values do not widen the range.
        /// </summary>
        private void UpdateYRangeFromData()
        {
            switch (Type)
            {
                case OscillatorType.RSI:
                case OscillatorType.MFI:
                    YAxisVIsualRangeLimit = new DoubleRange(0, 100);
                    YAxisVIsualRange = new DoubleRange(0, 100);
                    break;
                case OscillatorType.Stochastic:
                    YAxisVIsualRangeLimit = new DoubleRange(0, 100);
                    YAxisVIsualRange = new DoubleRange(0, 100);
                    break;
                case OscillatorType.WilliamsR:
                    YAxisVIsualRangeLimit = new DoubleRange(-100, 0);
                    YAxisVIsualRange = new DoubleRange(-100, 0);
                    break;
                case OscillatorType.ADX:
                    YAxisVIsualRangeLimit = new DoubleRange(0, 60);
                    YAxisVIsualRange = new DoubleRange(0, 60);
                    break;
                default:
                    if (_series.Count == 0 || _series[0].Count == 0) return;
                    double min = double.MaxValue, max = double.MinValue;
                    var yValues = _series[0].YValues; // 인덱서 대신 IList 캐시
                    for (int i = 0; i < _series[0].Count; i++)
                    {
                        double v = yValues[i];
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }
                    // 15% padding with a floor of 1. Example: values from -50 to 150 give pad 30
                    // and a range of -80 to 180; a flat series at 5 gives 4 to 6.
                    double pad = (max - min) * 0.15;
                    if (pad < 1) pad = 1;
                    YAxisVIsualRangeLimit = new DoubleRange(min - pad, max + pad);
                    YAxisVIsualRange = new DoubleRange(min - pad, max + pad);
                    break;
            }
        }

        /// <summary>
        /// Sets only the visible range; the limit stays as UpdateYRangeFromData last set it.
        /// Bounded types return to their fixed ranges, and the rest rescale to the _series[0]
        /// points whose time lies within xRange, ends included.
        /// </summary>
        public override void UpdateYRangeForXRange(DateRange xRange)
        {
            switch (Type)
            {
                case OscillatorType.RSI:
                case OscillatorType.Stochastic:
                case OscillatorType.MFI:
                    YAxisVIsualRange = new DoubleRange(0, 100);
                    break;
                case OscillatorType.WilliamsR:
                    YAxisVIsualRange = new DoubleRange(-100, 0);
                    break;
                case OscillatorType.ADX:
                    YAxisVIsualRange = new DoubleRange(0, 60);
                    break;
                default:
                    if (_series.Count == 0 || _series[0].Count == 0) return;
                    var xValues = _series[0].XValues;
                    var yValues = _series[0].YValues;
                    double min = double.MaxValue, max = double.MinValue;
                    bool hasData = false;
                    for (int i = 0; i < _series[0].Count; i++)
                    {
                        var x = xValues[i];
                        if (x < xRange.Min || x > xRange.Max) continue;
                        double v = yValues[i];
                        if (v < min) min = v;
                        if (v > max) max = v;
                        hasData = true;
                    }
                    // If no point falls in the window, the previous range is left in place.
                    if (!hasData) return;
                    double pad = (max - min) * 0.15;
                    if (pad < 1) pad = 1;
                    YAxisVIsualRange = new DoubleRange(min - pad, max + pad);
                    break;
            }
        }

        /// <summary>
        /// Main lines default to 2 px; each call appends to _series, so the call order in
        /// CreateSeries defines the index.
        /// </summary>
        private void AddLine(string name, Color color, int thickness = 2)
        {
            var s = new XyDataSeries<DateTime, double> { SeriesName = name };
            _series.Add(s);
            ChartSeriesViewModels.Add(new LineRenderableSeriesViewModel
            {
                DataSeries = s,
                Stroke = color,
                StrokeThickness = thickness,
            });
        }
    }
}
