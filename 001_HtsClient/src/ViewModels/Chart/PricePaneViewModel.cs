/*
 * Maintains the price pane of a stock chart: a SciChart candlestick series, six moving-average
 * lines, three Bollinger band lines and a Parabolic SAR line, all fed from one list of candle
 * items. A full load through OnFullUpdateTicks replaces every series, sets the X and Y axis limits
 * and visible ranges, and derives the current price and the day change rate. Live ticks through
 * OnPartialUpdateTicks then either update the last candle or append a new one, and each indicator
 * is refreshed at that index. _priceTicks and OhlcSeries are kept index-aligned, and indicator
 * rebuilds and hover tooltips rely on that alignment. Setter methods toggle indicators or change
 * their parameters and recompute from _priceTicks, while RefreshStrategyLines fills horizontal
 * price lines from strategy slots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.ViewportManagers;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using HtsClient.Models.Chart;
using HtsClient.Enums;
using HtsClient.Models.Strategy;
using HtsClient.Globals;
using HtsClient.Models.Stock;

namespace HtsClient.ViewModels.Chart
{
    /// <summary>
    /// Owns the candle data for one chart; the X range and X limit live on ParentViewModel, while
    /// the Y range and Y limit set here belong to this pane.
    /// </summary>
    public class PricePaneViewModel : BaseChartPaneViewModel
    {
        // SMA 정의: (기간, 색상)
        private static readonly (int Period, Color Color)[] SMA_DEFS =
        [
            (5,   Color.FromArgb(255, 0xdb, 0x1b, 0xb4)),  // SMA5
            (10,  Color.FromArgb(255, 0x0a, 0x29, 0xae)),  // SMA10
            (20,  Color.FromArgb(255, 0xef, 0xae, 0x00)),  // SMA20
            (60,  Color.FromArgb(255, 0x0c, 0x9b, 0x3a)),  // SMA60
            (120, Color.FromArgb(255, 0x77, 0x77, 0x77)),  // SMA120
            (240, Color.FromArgb(255, 0xbf, 0x5f, 0xff)),  // SMA240
        ];

        /// <summary>
        /// Candle series drawn by the candlestick view model; its X values must stay ascending,
        /// because appends and the last-candle match in OnPartialUpdateTicks compare only against
        /// the final X value.
        /// </summary>
        private readonly OhlcDataSeries<DateTime, double> OhlcSeries;
        /// <summary>
        /// Read-only view of the candle items; entry i describes the same candle as OhlcSeries
        /// index i and also carries the volume and traded money shown in the hover tooltip.
        /// </summary>
        public IReadOnlyList<StockPriceTickItem> PriceTicks => _priceTicks;
        private readonly object _tickLocker = new();
        /// <summary>
        /// Average spacing between candles, recomputed on each full load; it sets _padding and the
        /// follow threshold used in ExtendRangeForNewCandle.
        /// </summary>
        private TimeSpan _tickInterval = TimeSpan.FromDays(1);
        /// <summary>
        /// Empty time kept before the first candle and after the last one on the X axis; after a
        /// full load it equals three average intervals.
        /// </summary>
        private TimeSpan _padding = TimeSpan.FromDays(3);
        /// <summary>
        /// Open of the first candle that shares the last candle's date, set by UpdateDayOpenPrice.
        /// </summary>
        private double _dayOpenPrice = 0d;
        // 전날 종가 (당일 등락율 계산용)
        private double _previousClose = 0d;
        // 디버그: 부분 업데이트 완성봉 매칭 로그 횟수
        private int _candleMatchLogCount = 0;
        // SMA 전용 데이터 시리즈
        private readonly XyDataSeries<DateTime, double>[] _smaSeries;
        /// <summary>
        /// Current period for each SMA slot, index-aligned with SMA_DEFS and _smaSeries;
        /// SetSmaPeriods replaces it only with an array of the same length.
        /// </summary>
        private int[] _smaPeriods = [5, 10, 20, 60, 120, 240];
        /// <summary>
        /// Mutable candle items index-aligned with OhlcSeries; partial updates edit the last entry
        /// in place, and indicator rebuilds read closes from here.
        /// </summary>
        private readonly List<StockPriceTickItem> _priceTicks = new();
        // Bollinger Band 데이터 시리즈
        private readonly XyDataSeries<DateTime, double> _bollingerUpper;
        private readonly XyDataSeries<DateTime, double> _bollingerMiddle;
        private readonly XyDataSeries<DateTime, double> _bollingerLower;
        private readonly LineRenderableSeriesViewModel _bollingerUpperVM;
        private readonly LineRenderableSeriesViewModel _bollingerMiddleVM;
        private readonly LineRenderableSeriesViewModel _bollingerLowerVM;
        /// <summary>
        /// Window length and standard-deviation multiplier for the bands; both apply to full
        /// rebuilds and to per-tick updates.
        /// </summary>
        private int _bollingerPeriod = 20;
        private double _bollingerMultiplier = 2.0;

        // Strategy 레이블 라인
        public ObservableCollection<StrategyLineItem> StrategyLines { get; } = new();

        /// <summary>
        /// Line view models of the SMA series, toggled together by SetMaVisible.
        /// </summary>
        private readonly List<LineRenderableSeriesViewModel> _smaVMs = new();
        // SAR 데이터 시리즈 (마지막 SAR 포인트 = 현재 SAR 값)
        private readonly XyDataSeries<DateTime, double> _sarSeries;
        private readonly LineRenderableSeriesViewModel _sarVM;
        /// <summary>
        /// Starting acceleration factor, the step added on each new extreme point, and the cap for
        /// that factor in the SAR calculation.
        /// </summary>
        private double _sarAf = 0.02;
        private double _sarAfStep = 0.02;
        private double _sarAfMax = 0.2;
        /// <summary>
        /// Y-axis label format is taken from the parent chart view model.
        /// </summary>
        public override string YAxisFormat => ParentViewModel.PriceAxisFormat;

        /// <summary>
        /// Creates every series once and adds them to ChartSeriesViewModels in this order: candles,
        /// six SMA lines, three Bollinger lines, then SAR. The data series objects are reused for
        /// the pane's lifetime; later methods only clear and refill them.
        /// </summary>
        public PricePaneViewModel(StockChartViewModel parentViewModel) : base(parentViewModel)
        {
            OhlcSeries = new OhlcDataSeries<DateTime, double> { SeriesName = "OHLC" };
            ChartSeriesViewModels.Add(new CandlestickRenderableSeriesViewModel
            {
                DataSeries = OhlcSeries,
                FillUp = new SolidColorBrush(Color.FromRgb(213, 25, 9)),
                StrokeUp = Color.FromRgb(213, 25, 9),
                FillDown = new SolidColorBrush(Color.FromRgb(17, 91, 203)),
                StrokeDown = Color.FromRgb(17, 91, 203)
            });

            // SMA 시리즈 초기화
            _smaSeries = new XyDataSeries<DateTime, double>[SMA_DEFS.Length];
            // One series per SMA_DEFS entry, named after its period; the view models are also kept
            // in _smaVMs so their visibility can be switched as a group.
            for (int i = 0; i < SMA_DEFS.Length; i++)
            {
                var (period, color) = SMA_DEFS[i];
                _smaSeries[i] = new XyDataSeries<DateTime, double> { SeriesName = $"{period}" };
                var vm = new LineRenderableSeriesViewModel
                {
                    DataSeries = _smaSeries[i],
                    Stroke = color,
                    StrokeThickness = 1,
                };
                _smaVMs.Add(vm);
                ChartSeriesViewModels.Add(vm);
            }
            // Bollinger Band 시리즈 및 VM 생성 (초기 비표시)
            _bollingerUpper = new XyDataSeries<DateTime, double> { SeriesName = "BB Upper" };
            _bollingerMiddle = new XyDataSeries<DateTime, double> { SeriesName = "BB Middle" };
            _bollingerLower = new XyDataSeries<DateTime, double> { SeriesName = "BB Lower" };
            // Bollinger lines start hidden and appear only after SetBollingerVisible(true).
            _bollingerUpperVM = new LineRenderableSeriesViewModel
            {
                DataSeries = _bollingerUpper,
                Stroke = Color.FromArgb(255, 0xFF, 0x63, 0x47), // Tomato
                StrokeThickness = 1,
                IsVisible = false
            };
            _bollingerMiddleVM = new LineRenderableSeriesViewModel
            {
                DataSeries = _bollingerMiddle,
                Stroke = Color.FromArgb(255, 0xFF, 0xA5, 0x00), // Orange
                StrokeThickness = 1,
                IsVisible = false
            };
            _bollingerLowerVM = new LineRenderableSeriesViewModel
            {
                DataSeries = _bollingerLower,
                Stroke = Color.FromArgb(255, 0x41, 0x69, 0xE1), // RoyalBlue
                StrokeThickness = 1,
                IsVisible = false
            };
            ChartSeriesViewModels.Add(_bollingerUpperVM);
            ChartSeriesViewModels.Add(_bollingerMiddleVM);
            ChartSeriesViewModels.Add(_bollingerLowerVM);

            // SAR 시리즈 및 VM 생성 (PSAR 방식)
            _sarSeries = new XyDataSeries<DateTime, double> { SeriesName = "SAR" };
            // SAR line is dashed and starts hidden until SetSarVisible(true).
            _sarVM = new LineRenderableSeriesViewModel
            {
                DataSeries = _sarSeries,
                Stroke = Color.FromArgb(255, 0x80, 0x80, 0x80), // 회색
                StrokeThickness = 1,
                StrokeDashArray = [2, 2],
                IsVisible = false
            };
            ChartSeriesViewModels.Add(_sarVM);
        }

        /// <summary>
        /// Walks back from the last candle while the date matches, to find the first candle of the
        /// latest date. That candle's open becomes the day open, and the close of the candle just
        /// before it becomes the previous close. Example: candles on day 1 at 15:20 and 15:30 and
        /// on day 2 at 09:00 and 09:01 give dayStartIdx 2, the open of 09:00 and the close of day
        /// 1's 15:30. On a daily chart every candle has its own date, so the previous candle's
        /// close is used; when all candles share one date, the open stands in.
        /// </summary>
        private void UpdateDayOpenPrice()
        {
            // An empty series resets both values to zero, which makes the callers report a rate of
            // 0.
            if (OhlcSeries.Count == 0) { _dayOpenPrice = 0; _previousClose = 0; return; }
            var lastDate = OhlcSeries.XValues[OhlcSeries.Count - 1].Date;
            // 오늘 날짜 첫 번째 캔들 인덱스 찾기
            var dayStartIdx = OhlcSeries.Count - 1;
            for (int i = OhlcSeries.Count - 2; i >= 0; i--)
            {
                if (OhlcSeries.XValues[i].Date == lastDate) dayStartIdx = i;
                else break;
            }
            _dayOpenPrice = OhlcSeries.OpenValues[dayStartIdx];
            // 전날 종가: 오늘 첫 캔들의 직전 캔들 종가
            _previousClose = dayStartIdx > 0 ? OhlcSeries.CloseValues[dayStartIdx - 1] : _dayOpenPrice;
        }

        /// <summary>
        /// Resets the displayed price state and empties every series and the candle items, but
        /// leaves axis ranges and limits as they were; a later full load sets them again.
        /// </summary>
        public void Clear()
        {
            HoverTooltipData = null;
            CurrentPriceValue = 0d;
            CurrentPriceIsUp = true;
            CurrentDayRate = 0d;
            _dayOpenPrice = 0d;
            _previousClose = 0d;
            _priceTicks.Clear();

            // Each clear runs inside SuspendUpdates, so the chart redraws once when the scope ends
            // rather than once per change.
            using (OhlcSeries.SuspendUpdates())
            {
                OhlcSeries.Clear(suppressEvent: false);
            }
            for (int i = 0; i < _smaSeries.Length; i++)
                using (_smaSeries[i].SuspendUpdates()) _smaSeries[i].Clear(suppressEvent: false);
            using (_bollingerUpper.SuspendUpdates())
            using (_bollingerMiddle.SuspendUpdates())
            using (_bollingerLower.SuspendUpdates())
            {
                _bollingerUpper.Clear(suppressEvent: false);
                _bollingerMiddle.Clear(suppressEvent: false);
                _bollingerLower.Clear(suppressEvent: false);
            }
            using (_sarSeries.SuspendUpdates())
            {
                _sarSeries.Clear(suppressEvent: false);
            }
        }

        // 완성봉 tick 수신 시 차트 반영
        public void OnPartialUpdateTicks(StockPriceTickItem tick)
        {
            // Matches the tick only against the last candle. An equal time updates that candle, a
            // later time appends a new one, and an earlier time is dropped. Any exception raised
            // while applying the tick is caught here, and the method returns without rethrowing.
            try
            {
                int lastIdx = OhlcSeries.Count - 1;
                // 기존 캔들과 같은 시간인지 확인 후 틱 데이터로 캔들 업데이트
                // → 마지막 캔들의 시각과 tick.DateTime을 직접 비교
                if (lastIdx >= 0)
                {
                    var lastCandleTime = OhlcSeries.XValues[lastIdx];
                    _candleMatchLogCount++;
                    if (tick.DateTime == lastCandleTime)
                    {
                        int idx = lastIdx;
                        double oldClose = OhlcSeries.CloseValues[idx];
                        // A candle stamped 15:30 is rebuilt flat: open, high and low all become
                        // the tick close, instead of the tick being folded into the existing
                        // range, so that candle shows a single price.
                        bool isAuctionCandle = lastCandleTime.Hour == 15 && lastCandleTime.Minute == 30;
                        double open, high, low;
                        if (isAuctionCandle)
                        {
                            // 해당 틱 반영 전 OHLC를 모두 tick.Close로 설정 → Open==Close==High==Low
                            double auctionPrice = tick.Close;
                            open = auctionPrice;
                            high = auctionPrice;
                            low = auctionPrice;
                        }
                        else
                        {
                            // Otherwise the open is kept and the high and low widen to include the
                            // tick close; e.g. a candle with high 105 and low 98 receiving a tick
                            // at 107 becomes high 107, low 98.
                            open = OhlcSeries.OpenValues[idx];
                            high = Math.Max(OhlcSeries.HighValues[idx], tick.Close);
                            low  = Math.Min(OhlcSeries.LowValues[idx], tick.Close);
                        }
                        // The old extremes are kept to detect a tick that changes nothing, and
                        // later to decide whether the Y axis must be recalculated.
                        double oldHigh = OhlcSeries.HighValues[idx];
                        double oldLow = OhlcSeries.LowValues[idx];
                        // 캔들 OHLC와 틱 close, HL이 모두 동일하고 체결량도 없으면 스킵
                        if (oldClose == tick.Close && high == oldHigh && low == oldLow && tick.NowVol == 0) return;

                        // The series update must come before the indicator refreshes below,
                        // because UpdateSmaAtIndex and UpdateBollingerAtIndex read closes directly
                        // from OhlcSeries.
                        using (OhlcSeries.SuspendUpdates())
                        {
                            OhlcSeries.Update(lastCandleTime, open, high, low, tick.Close);
                        }
                        CurrentPriceValue = tick.Close;
                        // The rate is relative to the previous close; e.g. previous close 10000
                        // and tick close 10300 give 3.0, and an unknown previous close of 0 gives
                        // 0.
                        CurrentPriceIsUp = tick.Close >= _previousClose;
                        CurrentDayRate = _previousClose > 0 ? (tick.Close - _previousClose) / _previousClose * 100.0 : 0d;
                        // _priceTicks 동기화
                        if (idx < _priceTicks.Count)
                        {
                            // Mirrors the candle change into the item at the same index. Volume
                            // and money accumulate per tick, and NowVol is added as an absolute
                            // value, so a negative signed volume still raises the total.
                            if (isAuctionCandle) _priceTicks[idx].Open = tick.Close;
                            _priceTicks[idx].High = high;
                            _priceTicks[idx].Low = low;
                            _priceTicks[idx].Close = tick.Close;
                            _priceTicks[idx].Volume += Math.Abs(tick.NowVol);
                            _priceTicks[idx].Money += tick.Money;
                        }
                        // SMA and Bollinger are patched at the last index only. SAR has no
                        // per-index update, so the whole SAR series is recomputed from _priceTicks
                        // on every tick, at a cost linear in the candle count.
                        UpdateSmaAtIndex(idx);
                        UpdateBollingerAtIndex(idx);
                        RebuildSarSeries(_priceTicks);
                        // The Y limit and the visible Y range are recalculated only when the
                        // candle's extremes moved; a close that stays inside the old range cannot
                        // change them.
                        if (high != oldHigh || low != oldLow)
                        {
                            ExpandYAxisLimitIfNeeded(high, low);
                            UpdateYRangeForXRange(ParentViewModel.XAxisVIsualRange);
                        }
                    }
                    else if (tick.DateTime > lastCandleTime)
                    {
                        // 새 캔들
                        AppendNewCandle(tick);
                    }
                    // tick.DateTime < lastCandleTime인 경우 → 이전 캔들(이미 완성됨) 무시
                }
                else
                {
                    // 캔들이 없으면 새로 추가
                    AppendNewCandle(tick);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Starts a candle with open, high, low and close all at the tick close and appends a
        /// matching item, so OhlcSeries and _priceTicks keep the same length. Indicators are then
        /// computed at the new last index, and the X axis is extended.
        /// </summary>
        private void AppendNewCandle(StockPriceTickItem tick)
        {
            using (OhlcSeries.SuspendUpdates())
            {
                OhlcSeries.Append(tick.DateTime, tick.Close, tick.Close, tick.Close, tick.Close);
            }
            _priceTicks.Add(new StockPriceTickItem
            {
                DateTime = tick.DateTime,
                Open = tick.Close,
                High = tick.Close,
                Low = tick.Close,
                Close = tick.Close,
                Volume = Math.Abs(tick.NowVol),
                Money = tick.Money,
            });
            UpdateSmaAtIndex(OhlcSeries.Count - 1);
            UpdateBollingerAtIndex(OhlcSeries.Count - 1);
            RebuildSarSeries(_priceTicks);
            ExpandYAxisLimitIfNeeded(tick.Close, tick.Close);
            // Extends the X limit and, when the view is following the latest data, scrolls it so
            // the new candle is visible.
            ExtendRangeForNewCandle(tick.DateTime);
            CurrentPriceValue = tick.Close;
            // Must run after the append, so the new candle counts when finding today's first
            // candle. A candle on a new date also changes the previous close. A PreviousClose
            // supplied by the feed wins over the inferred one, as in the full load.
            UpdateDayOpenPrice();
            if (tick.PreviousClose > 0) _previousClose = tick.PreviousClose;
            CurrentPriceIsUp = tick.Close >= _previousClose;
            CurrentDayRate = _previousClose > 0 ? (tick.Close - _previousClose) / _previousClose * 100.0 : 0d;
        }

        /// <summary>
        /// Replaces all data with the given list, which must be in ascending time order: the first
        /// and last items define the X range, and the series needs ascending X values. Indicators
        /// are rebuilt before the empty check, so an empty list leaves every series cleared, while
        /// axis ranges and price values keep their old state.
        /// </summary>
        public void OnFullUpdateTicks(List<StockPriceTickItem> ticks)
        {
            HoverTooltipData = null;
            _priceTicks.Clear();
            // Items are stored as returned by Clone, and partial updates later edit these stored
            // items in place.
            _priceTicks.AddRange(ticks.Select(t => t.Clone()));
            using (OhlcSeries.SuspendUpdates())
            {
                OhlcSeries.Clear(suppressEvent: false);
                foreach (var tick in ticks)
                {
                    OhlcSeries.Append(tick.DateTime, tick.Open, tick.High, tick.Low, tick.Close);
                }
            }

            RebuildSmaSeries(ticks);
            RebuildBollingerSeries(ticks);
            RebuildSarSeries(ticks);

            if (ticks.Count == 0) return;

            // The average interval is the total span divided by the number of gaps; e.g. 5 candles
            // from 09:00 to 09:20 give 20 min / 4 = 5 min, and the padding becomes 15 min. A
            // single candle falls back to 24 hours.
            _tickInterval = ticks.Count > 1
                ? TimeSpan.FromTicks((ticks.Last().DateTime - ticks.First().DateTime).Ticks / (ticks.Count - 1))
                : TimeSpan.FromHours(24);
            _padding = TimeSpan.FromTicks(_tickInterval.Ticks * 3);

            var minDate = ticks.First().DateTime - _padding;
            var maxDate = ticks.Last().DateTime + _padding;
            ParentViewModel.XAxisVIsualRangeLimit = new DateRange(minDate, maxDate);

            // Y축 한계: 캔들 전체 min/max × 15% 여유 (스크롤/줌 범위를 볼 수 있도록 넉넉하게)
            var defaultMin = (double)OhlcSeries.YMin;
            var defaultMax = (double)OhlcSeries.YMax;
            var defaultPad = (defaultMax - defaultMin) * 0.15;
            YAxisVIsualRangeLimit = new DoubleRange(defaultMin - defaultPad, defaultMax + defaultPad);

            // 초기 표시 범위: 최근 60개, 그 범위에 맞게 Y축 표시 범위도 초기화
            int visibleCandles = Math.Min(StockChartViewModel.DEFAULT_VISIBLE_CANDLES, ticks.Count);
            var xMin = ticks[ticks.Count - visibleCandles].DateTime - _padding;
            var xMax = maxDate;
            ParentViewModel.XAxisVIsualRange = new DateRange(xMin, xMax);
            UpdateYRangeForXRange(new DateRange(xMin, xMax));

            if (ticks.Count > 0)
            {
                var latest = ticks.Last();
                CurrentPriceValue = latest.Close;
                // UpdateDayOpenPrice runs after the series is filled; a positive PreviousClose on
                // the latest item then overrides the inferred value.
                UpdateDayOpenPrice();
                if (latest.PreviousClose > 0) _previousClose = latest.PreviousClose;
                CurrentPriceIsUp = latest.Close >= _previousClose;
                CurrentDayRate = _previousClose > 0 ? (latest.Close - _previousClose) / _previousClose * 100.0 : 0d;
            }
        }

        // 전체 틱 데이터에서 SMA 일괄 계산 (종목 변경 시, 초기 로드)
        private void RebuildSmaSeries(List<StockPriceTickItem> ticks)
        {
            // Suspends all SMA series first and resumes them in finally, so the chart sees one
            // change even if the loop throws. Point i is the mean of closes i-period+1 through i,
            // so series s starts at candle period-1, and point k belongs to candle k+period-1,
            // which UpdateHoverAtIndex relies on. Example: period 5 over 7 candles gives 3 points,
            // at candles 4, 5 and 6. A list shorter than the period leaves that series empty.
            var suspenders = new IDisposable[_smaSeries.Length];
            for (int s = 0; s < _smaSeries.Length; s++)
                suspenders[s] = _smaSeries[s].SuspendUpdates();
            try
            {
                for (int s = 0; s < _smaSeries.Length; s++)
                {
                    int period = _smaPeriods[s];
                    _smaSeries[s].Clear(suppressEvent: false);
                    for (int i = period - 1; i < ticks.Count; i++)
                    {
                        double sum = 0;
                        for (int j = i - period + 1; j <= i; j++)
                            sum += ticks[j].Close;
                        _smaSeries[s].Append(ticks[i].DateTime, sum / period);
                    }
                }
            }
            finally
            {
                for (int s = 0; s < _smaSeries.Length; s++)
                    suspenders[s].Dispose();
            }
        }

        // 특정 인덱스의 캔들에 대해 SMA 값 갱신 (새 틱 추가 시)
        private void UpdateSmaAtIndex(int candleIndex)
        {
            // Recomputes each SMA at one candle from the OhlcSeries closes, which must already
            // hold the new or updated close. Slots whose period exceeds candleIndex+1 are skipped.
            // The point replaces the series' last point when the times match and is appended when
            // the time is later; an earlier time leaves the series unchanged.
            var dt = OhlcSeries.XValues[candleIndex];
            var closes = OhlcSeries.CloseValues;

            for (int s = 0; s < _smaSeries.Length; s++)
            {
                int period = _smaPeriods[s];
                if (candleIndex < period - 1) continue;

                double sum = 0;
                for (int j = candleIndex - period + 1; j <= candleIndex; j++)
                    sum += closes[j];
                double sma = sum / period;

                // 마지막 포인트와 같은 x값이면 Update, 새 x값이면 Append
                var series = _smaSeries[s];
                int sc = series.Count;
                using var sus = series.SuspendUpdates();
                if (sc > 0)
                {
                    var lastX = series.XValues[sc - 1];
                    if (dt == lastX)
                        series.Update(dt, sma);
                    else if (dt > lastX)
                        series.Append(dt, sma);
                    // dt < lastX: 비정상이지만 무시
                }
                else
                {
                    series.Append(dt, sma);
                }
            }
        }

        public void SetMaVisible(bool visible)
        {
            foreach (var vm in _smaVMs) vm.IsVisible = visible;
        }

        public void SetSmaPeriods(int[] periods)
        {
            // Arrays whose length differs from the slot count are ignored. On success, the series
            // are renamed and rebuilt from the stored candle items, and hover labels pick up the
            // new periods on their next use.
            if (periods.Length != SMA_DEFS.Length) return;
            // The array reference itself is stored, not a copy of the array.
            _smaPeriods = periods;
            for (int i = 0; i < _smaSeries.Length; i++)
                _smaSeries[i].SeriesName = $"{periods[i]}";
            RebuildSmaSeries(_priceTicks);
        }

        // Bollinger Band 표시/숨김
        public void SetBollingerVisible(bool visible)
        {
            _bollingerUpperVM.IsVisible = visible;
            _bollingerMiddleVM.IsVisible = visible;
            _bollingerLowerVM.IsVisible = visible;
        }

        // Bollinger Band 파라미터 변경
        public void SetBollingerParams(int period, double multiplier)
        {
            // Both values take effect for the rebuild below and for later per-tick band updates.
            _bollingerPeriod = period;
            _bollingerMultiplier = multiplier;
            RebuildBollingerSeries(_priceTicks);
        }

        // SAR 표시/숨김
        public void SetSarVisible(bool visible)
        {
            _sarVM.IsVisible = visible;
        }

        // SAR 파라미터 변경 후 재계산
        public void SetSarParams(double af, double afStep, double afMax)
        {
            // The new factors apply to this full recomputation and to every later one triggered by
            // ticks.
            _sarAf = af;
            _sarAfStep = afStep;
            _sarAfMax = afMax;
            RebuildSarSeries(_priceTicks);
        }

        /// <summary>
        /// 전체 틱 데이터로 SAR 일괄 계산 (PSAR 알고리즘).
        /// </summary>
        private void RebuildSarSeries(List<StockPriceTickItem> ticks)
        {
            // Needs at least three candles; with fewer, the SAR series stays empty. The first
            // point is placed at candle 1, and each later candle gets one point, so the series
            // holds Count-1 points.
            using (_sarSeries.SuspendUpdates())
            {
                _sarSeries.Clear(suppressEvent: false);
                if (ticks.Count < 3) return;

                double af = _sarAf, afStep = _sarAfStep, afMax = _sarAfMax;
                // 초기 추세: ticks[1] vs ticks[0] 기준 상승/하락 판단
                bool isUptrend = ticks[1].Close > ticks[0].Close;
                // 상승추세면 SAR = 첫 봉 저가, 하락추세면 SAR = 첫 봉 고가
                double sar = isUptrend ? ticks[0].Low : ticks[0].High;
                // The extreme point starts at candle 1's high in an uptrend or at its low in a
                // downtrend; af_ holds the running acceleration factor, while af keeps the value
                // it resets to.
                double ep  = isUptrend ? ticks[1].High : ticks[1].Low;
                double af_ = af;

                // 인덱스 1: 초기 SAR 기록 (ticks[1] 기준)
                _sarSeries.Append(ticks[1].DateTime, sar);

                for (int i = 2; i < ticks.Count; i++)
                {
                    // 1. AF 증가 전 PSAR 예측
                    double prevSar = sar;
                    // Moves SAR toward the extreme point by the current factor; e.g. SAR 100,
                    // extreme point 110 and factor 0.02 give 100.2.
                    sar = prevSar + af_ * (ep - prevSar);

                    // An uptrend SAR is capped at the two previous lows. If the current low breaks
                    // below it, the trend flips: SAR jumps to the old extreme point, the extreme
                    // point becomes the current low, and the factor resets. Otherwise, a new high
                    // raises the extreme point, and the factor grows by afStep up to afMax, e.g.
                    // 0.02, 0.04 and so on until 0.2.
                    if (isUptrend)
                    {
                        // 상승 추세: SAR은 직전 2봉 저가 이하여야 함
                        sar = Math.Min(sar, Math.Min(ticks[i-1].Low, ticks[i-2].Low));
                        // 반전: 가격이 SAR 아래로 내려가면 하락 추세로 전환
                        if (ticks[i].Low < sar)
                        {
                            isUptrend = false;
                            sar = ep;             // 반전 시 SAR = 직전 EP
                            ep  = ticks[i].Low;   // 새 EP = 현재 저가
                            af_ = af;
                        }
                        else if (ticks[i].High > ep)
                        {
                            ep = ticks[i].High;
                            af_ = Math.Min(af_ + afStep, afMax);
                        }
                    }
                    else
                    {
                        // 하락 추세: SAR은 직전 2봉 고가 이상이어야 함
                        sar = Math.Max(sar, Math.Max(ticks[i-1].High, ticks[i-2].High));
                        // 반전: 가격이 SAR 위로 올라가면 상승 추세로 전환
                        if (ticks[i].High > sar)
                        {
                            // This mirrors the uptrend case: SAR is floored at the two previous
                            // highs, and a high above it flips the trend to up.
                            isUptrend = true;
                            sar = ep;             // 반전 시 SAR = 직전 EP
                            ep  = ticks[i].High;  // 새 EP = 현재 고가
                            af_ = af;
                        }
                        else if (ticks[i].Low < ep)
                        {
                            ep = ticks[i].Low;
                            af_ = Math.Min(af_ + afStep, afMax);
                        }
                    }

                    // Each candle's point is the SAR after the reversal check, so a reversal
                    // candle shows the old extreme point.
                    _sarSeries.Append(ticks[i].DateTime, sar);
                }
            }
        }

        // 전체 틱 데이터에서 Bollinger Band 일괄 계산
        private void RebuildBollingerSeries(List<StockPriceTickItem> ticks)
        {
            // Middle is the mean of the last period closes, and std is the population deviation,
            // divided by period rather than period-1. Example: period 3 with closes 10, 12 and 14
            // gives middle 12, variance (4+0+4)/3 ≈ 2.67 and std ≈ 1.63, so with multiplier 2 the
            // bands are about 8.73 and 15.27. Points start at candle period-1.
            int period = _bollingerPeriod;
            double multiplier = _bollingerMultiplier;
            using (_bollingerUpper.SuspendUpdates())
            using (_bollingerMiddle.SuspendUpdates())
            using (_bollingerLower.SuspendUpdates())
            {
                _bollingerUpper.Clear(suppressEvent: false);
                _bollingerMiddle.Clear(suppressEvent: false);
                _bollingerLower.Clear(suppressEvent: false);

                for (int i = period - 1; i < ticks.Count; i++)
                {
                    double sum = 0;
                    for (int j = i - period + 1; j <= i; j++)
                        sum += ticks[j].Close;
                    double middle = sum / period;
                    double sumSq = 0;
                    for (int j = i - period + 1; j <= i; j++)
                        sumSq += (ticks[j].Close - middle) * (ticks[j].Close - middle);
                    double std = Math.Sqrt(sumSq / period);
                    _bollingerMiddle.Append(ticks[i].DateTime, middle);
                    _bollingerUpper.Append(ticks[i].DateTime, middle + multiplier * std);
                    _bollingerLower.Append(ticks[i].DateTime, middle - multiplier * std);
                }
            }
        }

        // 특정 인덱스의 캔들에 대해 Bollinger Band 갱신 (새 tick 추가 시)
        private void UpdateBollingerAtIndex(int candleIndex)
        {
            // Uses the same formula as the full rebuild but at a single candle, reading closes
            // from OhlcSeries; nothing is done before the first full window.
            int period = _bollingerPeriod;
            if (candleIndex < period - 1) return;
            var dt = OhlcSeries.XValues[candleIndex];
            var closes = OhlcSeries.CloseValues;
            double sum = 0;
            for (int j = candleIndex - period + 1; j <= candleIndex; j++)
                sum += closes[j];
            double middle = sum / period;
            double sumSq = 0;
            for (int j = candleIndex - period + 1; j <= candleIndex; j++)
            {
                double diff = closes[j] - middle;
                sumSq += diff * diff;
            }
            double std = Math.Sqrt(sumSq / period);
            double upper = middle + _bollingerMultiplier * std;
            double lower = middle - _bollingerMultiplier * std;
            UpdateOrAppendSeries(_bollingerMiddle, dt, middle);
            UpdateOrAppendSeries(_bollingerUpper, dt, upper);
            UpdateOrAppendSeries(_bollingerLower, dt, lower);
        }

        // 시리즈의 마지막 x값과 dt를 비교해 Update 또는 Append
        private static void UpdateOrAppendSeries(XyDataSeries<DateTime, double> series, DateTime dt, double val)
        {
            // Keeps the series in ascending X: the same time replaces the last point, a later time
            // appends, and an earlier time is ignored.
            using (series.SuspendUpdates())
            {
                if (series.Count > 0)
                {
                    var lastX = series.XValues[series.Count - 1];
                    if (dt == lastX)
                        series.Update(dt, val);
                    else if (dt > lastX)
                        series.Append(dt, val);
                }
                else
                {
                    series.Append(dt, val);
                }
            }
        }

        public void UpdateHoverAtIndex(int idx)
        {
            // Clears the tooltip for an index outside either store, so hovering beyond the data
            // hides it.
            if (idx < 0 || idx >= _priceTicks.Count || idx >= OhlcSeries.Count)
            {
                HoverTooltipData = null;
                return;
            }

            var tick = _priceTicks[idx];
            var parent = ParentViewModel;

            var smaItems = new SmaTooltipItem[SMA_DEFS.Length];
            for (int i = 0; i < SMA_DEFS.Length; i++)
            {
                int period = _smaPeriods[i];
                // idx가 period-1 미만이면 SMA 미계산 구간
                int seriesIdx = idx - (period - 1);
                bool hasValue = seriesIdx >= 0 && seriesIdx < _smaSeries[i].Count;
                smaItems[i] = new SmaTooltipItem
                {
                    Label = $"MA{period}",
                    Value = hasValue ? _smaSeries[i].YValues[seriesIdx].ToString(ParentViewModel.IsUSA ? "N2" : "N0") : "-",
                    StrokeBrush = new SolidColorBrush(SMA_DEFS[i].Color),
                    HasValue = hasValue
                };
            }

            // A time frame that parses as an integer is treated as minutes and shows the time of
            // day; any other value shows the date only.
            var isMinute = int.TryParse(parent.ChartTimeFrame, out _);
            var dtFmt = isMinute ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd";
            // When IsUSA is set, prices use two decimals; otherwise they use none.
            var priceFmt = ParentViewModel.IsUSA ? "N2" : "N0";

            HoverTooltipData = new ChartHoverTooltipData
            {
                Header     = string.IsNullOrEmpty(parent.StockName)
                                ? parent.StockCode
                                : $"{parent.StockName}({parent.StockCode})",
                DateTime   = tick.DateTime.ToString(dtFmt),
                Open       = tick.Open.ToString(priceFmt),
                High       = tick.High.ToString(priceFmt),
                Low        = tick.Low.ToString(priceFmt),
                Close      = tick.Close.ToString(priceFmt),
                Volume     = tick.Volume.ToString("N0"),
                Money      = FormatMoney(tick.Money),
                SmaValues  = smaItems
            };
        }

        /// <summary>
        /// Amounts of at least 1e12 are divided by 1e12 and shown with one decimal and the suffix
        /// 조. Amounts of at least 1e8 are divided by 1e8 and shown with no decimals and the suffix
        /// 억. E.g. 2,500,000,000,000 gives 2.5조 and 320,000,000 gives 3억.
        /// </summary>
        private static string FormatMoney(double money)
        {
            if (money >= 1_000_000_000_000) return $"{money / 1_000_000_000_000.0:N1}조";
            if (money >= 100_000_000)       return $"{money / 100_000_000.0:N0}억";
            return money.ToString("N0");
        }

        /// <summary>
        /// Only widens the Y limit to include the given extremes; it never shrinks the limit, and
        /// it assigns only when a value falls outside.
        /// </summary>
        private void ExpandYAxisLimitIfNeeded(double high, double low)
        {
            var limit = YAxisVIsualRangeLimit;
            var newMin = Math.Min(limit.Min, low);
            var newMax = Math.Max(limit.Max, high);
            if (newMin < limit.Min || newMax > limit.Max)
                YAxisVIsualRangeLimit = new DoubleRange(newMin, newMax);
        }

        /// <summary>
        /// Moves the maximum of the X limit to the new candle time plus padding and keeps its
        /// minimum.
        /// </summary>
        private void ExtendRangeForNewCandle(DateTime newCandleTime)
        {
            var curLimit = ParentViewModel.XAxisVIsualRangeLimit;
            // 타임프레임별 padding 적용 (마지막 캔들 옆에 3개 공간 확보)
            var newCandleLimitMax = newCandleTime + _padding;
            ParentViewModel.XAxisVIsualRangeLimit = new DateRange(curLimit.Min, newCandleLimitMax);

            var curRange = ParentViewModel.XAxisVIsualRange;
            // 현재 표시 범위의 Max가 이전 한계 Max 근처이면 추적 모드 — 새 캔들에 맞게 이동
            // 타임프레임별 임계값: 마지막 캔들(max)에서 tickInterval * 1.5
            const double followingThresholdMultiplier = 1.5;
            // Follows the new candle only when the visible end was within 1.5 intervals of the old
            // limit end; the view then shifts right and keeps its width. Example: with 1-minute
            // candles, a limit end of 10:03 and a visible end of 10:03 give a gap of 0 s, below 90
            // s, so the view moves; a view scrolled back 10 minutes stays put.
            if ((curLimit.Max - curRange.Max).TotalSeconds < _tickInterval.TotalSeconds * followingThresholdMultiplier)
            {
                var duration = curRange.Max - curRange.Min;
                var newMax = newCandleLimitMax; // 패딩 적용
                var newMin = newMax - duration;
                ParentViewModel.XAxisVIsualRange = new DateRange(newMin, newMax);
            }
        }

        /// <summary>
        /// Rebuilds the price lines from scratch. With no selected item, it prefers the stock's
        /// running execution and draws that execution's unfilled slots, labelled Index+1. Otherwise
        /// it draws the slots of the selected item, or of the first subscribed or alert-fired
        /// system strategy for the stock, labelled with Index as stored and flagged by whether an
        /// alert fired.
        /// </summary>
        public void RefreshStrategyLines(string stockCode, StrategyItem selectedItem = null)
        {
            StrategyLines.Clear();
            if (string.IsNullOrEmpty(stockCode)) return;
            // 시스템트레이딩 항목은 Subscribed/AlertFired 상태가 아니면 라인 표시 안 함
            if (selectedItem != null && selectedItem.StrategyItemKind == StrategyKind.System
                && selectedItem.Status != StrategyStatus.Subscribed && selectedItem.Status != StrategyStatus.AlertFired) return;
            // The execution lookup is skipped when an item is selected, so a selection always
            // draws from the item's own slots.
            var exec = selectedItem == null ? StrategyContext.GetExecution(stockCode) : null;
            if (exec == null || !exec.IsRunning)
            {
                // 선택 항목이 있으면 그것을 target으로, 없으면 Subscribed/AlertFired 전략
                var target = selectedItem ?? StrategyContext.AllStrategies.FirstOrDefault(s =>
                    s.StockCode == stockCode && s.StrategyItemKind == StrategyKind.System
                    && (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));
                if (target == null) return;

                // NewBid and ModBid items draw sell-up, stop-loss and sell-down lines; every other
                // BidAsk value draws buy, stop-loss and take-profit lines. In both cases, market
                // slots and slots without a positive price are skipped.
                if (target.BidAsk == StrategyBidAsk.NewBid || target.BidAsk == StrategyBidAsk.ModBid)
                {
                    // 매도: 상단매도(슬롯) + 손절(슬롯) + 하단매도(슬롯)
                    foreach (var ps in target.SellUpSlots.Where(s => !s.IsMarket && s.Price > 0))
                        StrategyLines.Add(new StrategyLineItem(ps.Price, SplitType.SellUpSplit,
                            $"상단매도{ps.Index}차 {ps.Price:#,0}", ps.AlertFiredAt.HasValue));
                    foreach (var ps in target.StopLossSlots.Where(s => !s.IsMarket && s.Price > 0))
                        StrategyLines.Add(new StrategyLineItem(ps.Price, SplitType.Stop,
                            $"손절 {ps.Price:#,0}", ps.AlertFiredAt.HasValue));
                    foreach (var ps in target.SellDnSlots.Where(s => !s.IsMarket && s.Price > 0))
                        StrategyLines.Add(new StrategyLineItem(ps.Price, SplitType.SellDnSplit,
                            $"하단매도{ps.Index}차 {ps.Price:#,0}", ps.AlertFiredAt.HasValue));
                }
                else
                {
                    // 매수: 매수(슬롯) + 손절(슬롯) + 익절(슬롯)
                    foreach (var ps in target.BuySlots.Where(s => !s.IsMarket && s.Price > 0))
                        StrategyLines.Add(new StrategyLineItem(ps.Price, SplitType.BuySplit,
                            $"매수{ps.Index}차 {ps.Price:#,0}", ps.AlertFiredAt.HasValue));
                    foreach (var ps in target.StopLossSlots.Where(s => !s.IsMarket && s.Price > 0))
                        StrategyLines.Add(new StrategyLineItem(ps.Price, SplitType.Stop,
                            $"손절 {ps.Price:#,0}", ps.AlertFiredAt.HasValue));
                    foreach (var ps in target.TakeProfitSlots.Where(s => !s.IsMarket && s.Price > 0))
                        StrategyLines.Add(new StrategyLineItem(ps.Price, SplitType.Profit,
                            $"익절 {ps.Price:#,0}", ps.AlertFiredAt.HasValue));
                }
                return;
            }
            // A running execution draws all five slot groups, leaving out filled slots and slots
            // without a positive price.
            foreach (var b in exec.BuySlots.Where(s => !s.IsFilled && s.Price > 0))
                StrategyLines.Add(new StrategyLineItem(b.Price, SplitType.BuySplit, $"매수{b.Index + 1}차 {b.Price:#,0}"));
            foreach (var s in exec.StopLossSlots.Where(s => !s.IsFilled && s.Price > 0))
                StrategyLines.Add(new StrategyLineItem(s.Price, SplitType.Stop, $"손절 {s.Price:#,0}"));
            foreach (var p in exec.TakeProfitSlots.Where(s => !s.IsFilled && s.Price > 0))
                StrategyLines.Add(new StrategyLineItem(p.Price, SplitType.Profit, $"익절 {p.Price:#,0}"));
            foreach (var up in exec.SellUpSlots.Where(s => !s.IsFilled && s.Price > 0))
                StrategyLines.Add(new StrategyLineItem(up.Price, SplitType.SellUpSplit, $"상단매도{up.Index + 1}차 {up.Price:#,0}"));
            foreach (var dn in exec.SellDnSlots.Where(s => !s.IsFilled && s.Price > 0))
                StrategyLines.Add(new StrategyLineItem(dn.Price, SplitType.SellDnSplit, $"하단매도{dn.Index + 1}차 {dn.Price:#,0}"));
        }

        /// <summary>
        /// Scans every candle, not only the visible ones, for lows and highs inside the X range,
        /// then pads the span by 10%, with a minimum of 1. E.g. 9900 to 10100 gives 9880 to 10120,
        /// and a flat 10000 gives 9999 to 10001. When no candle falls in the range, the Y range is
        /// left unchanged.
        /// </summary>
        public override void UpdateYRangeForXRange(DateRange xRange)
        {
            if (OhlcSeries.Count == 0) return;
            var xVals = OhlcSeries.XValues;
            var highs = OhlcSeries.HighValues;
            var lows  = OhlcSeries.LowValues;

            double lo = double.MaxValue, hi = double.MinValue;
            bool any = false;
            for (int i = 0; i < OhlcSeries.Count; i++)
            {
                var x = xVals[i];
                if (x < xRange.Min || x > xRange.Max) continue;
                var l = lows[i]; var h = highs[i];
                if (l < lo) lo = l;
                if (h > hi) hi = h;
                any = true;
            }
            if (!any) return;
            var pad = (hi - lo) * 0.1;
            if (pad < 1) pad = 1; // 최소 패딩 1원 보장 (고가=저가=현재가 구간 방지)
            YAxisVIsualRange = new DoubleRange(lo - pad, hi + pad);
        }
    }
}
