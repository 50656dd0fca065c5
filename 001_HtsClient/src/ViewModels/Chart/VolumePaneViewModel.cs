/*
 * Keeps the volume column series of a stock chart pane together with a private list of tick items
 * that is also handed to the pane's palette provider. A full update replaces both the list and the
 * series, sets the Y limit and fits the Y range to the visible X range. A partial update compares
 * the tick's time with the last stored bar: an equal time updates that bar, a later time appends a
 * new bar, and an earlier time changes nothing. Overseas volumes are stored divided by 1000. The
 * lock guards the list, and series edits are wrapped in SuspendUpdates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtsClient.Models.Chart;
using HtsClient.Provider;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

namespace HtsClient.ViewModels.Chart;

 class VolumePaneViewModel : BaseChartPaneViewModel
{
    #region [ Properties ]
    
    private readonly XyDataSeries<DateTime, double> VolumnSeries;
    public bool UseDailyVolume { get; set; }
    public bool IsOverseas { get; set; }

    private readonly object _tickLocker = new object();

    /// <summary>
    /// The same list instance goes to VolumePaletteProvider at construction, so it is cleared and
    /// edited in place rather than replaced.
    /// </summary>
    private readonly List<StockPriceTickItem> _priceTicks = new();


    #endregion

    public VolumePaneViewModel(StockChartViewModel parentViewModel) : base(parentViewModel)
    {
        VolumnSeries = new XyDataSeries<DateTime, double>() { SeriesName = "Volume" };

        ChartSeriesViewModels.Add(new ColumnRenderableSeriesViewModel()
        {
            DataSeries = VolumnSeries,
            PaletteProvider = new VolumePaletteProvider(_priceTicks)
        });
    }

    public void Clear()
    {
        lock (_tickLocker)
        {
            _priceTicks.Clear();

            using (VolumnSeries.SuspendUpdates())
            {
                VolumnSeries.Clear();
            }
            
        }
    }

    public void OnPartialUpdateTicks(StockPriceTickItem tick)
    {
        try
        {
            int currentIndex;
            lock (_tickLocker)
            {
                currentIndex = _priceTicks.Count - 1;
            }

            if (currentIndex >= 0)
            {
                DateTime currentDt;
                lock (_tickLocker)
                {
                    currentDt = _priceTicks[currentIndex].DateTime;
                }

                if (tick.DateTime == currentDt)
                {
                    double volume;
                    lock (_tickLocker)
                    {
                        // 분봉/주봉/시간대 탭: 틱의 NowVol 을 현재 봉에 누적
                        // 일봉 탭: Volume > 0 이면 당일 누적값(Volume) 직접 사용
                        //          Volume = 0(첫 틱)이면 NowVol 누적 fallback
                        double newVol;
                        // On the daily tab the tick's running day total replaces the bar, e.g.
                        // Volume 5,000,000 is stored as is. Otherwise, an overseas bar stored as
                        // 4.2 plus a tick NowVol of 300 gives 4,200 + 300 = 4,500, which is stored
                        // as 4.5.
                        if (UseDailyVolume && tick.Volume > 0)
                            newVol = tick.Volume;                          // 당일 누적값 직접 사용
                        else
                            newVol = _priceTicks[currentIndex].Volume * (IsOverseas ? 1000 : 1) + Math.Abs(tick.NowVol);  // NowVol 누적(fallback)

                        // Overseas volume is stored in thousands, so 4,200 becomes 4.2. The stored
                        // bar already holds the scaled value, so the fallback branch scales it back
                        // before adding the tick and dividing once.
                        volume = IsOverseas ? newVol / 1000 : newVol;

                        _priceTicks[currentIndex].Volume = volume;
                        _priceTicks[currentIndex].Close = tick.Close;
                    }

                    using (VolumnSeries.SuspendUpdates())
                    {
                        // Update at the bar's existing time replaces that point's Y value instead
                        // of adding a point.
                        VolumnSeries.Update(currentDt, volume);
                    }
                }
                else if (tick.DateTime > currentDt)
                {
                    // A new bar starts from the absolute NowVol alone, so a negative tick volume
                    // still counts as positive.
                    double newVol = Math.Abs(tick.NowVol);
                    var volume = IsOverseas ? newVol / 1000 : newVol;

                    lock (_tickLocker)
                    {
                        _priceTicks.Add(new StockPriceTickItem()
                        {
                            DateTime = tick.DateTime,
                            Close = tick.Close,
                            Volume = volume
                        } );
                    }

                    using (VolumnSeries.SuspendUpdates())
                    {
                        VolumnSeries.Append(tick.DateTime, volume);
                    }
                }
                

            }
            else
            {
                // The first bar of an empty pane is scaled like every later bar: overseas volume
                // is stored in thousands.
                double newVol = IsOverseas ? Math.Abs(tick.NowVol) / 1000 : Math.Abs(tick.NowVol);

                
                lock (_tickLocker)
                {
                    _priceTicks.Add(new StockPriceTickItem()
                    {
                        DateTime = tick.DateTime,
                        Close = tick.Close,
                        Volume =newVol
                    } );
                }

                using (VolumnSeries.SuspendUpdates())
                {
                    VolumnSeries.Append(tick.DateTime, newVol);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void OnFullUpdateTicks(List<StockPriceTickItem> ticks)
    {
        lock (_tickLocker)
        {
            _priceTicks.Clear();
            // Clones keep later in-place edits from partial updates from altering the caller's
            // tick objects.
            _priceTicks.AddRange(ticks.Select(t => t.Clone()));

            using (VolumnSeries.SuspendUpdates())
            {
                VolumnSeries.Clear();
                foreach (var tick in ticks)
                {
                    // Volumes from the full list are appended without the overseas division
                    // applied to partial updates.
                    VolumnSeries.Append(tick.DateTime, tick.Volume);
                }
            }
        }

        
        // The Y limit is 20% above the largest volume in the whole series, e.g. a max of 50,000
        // gives a limit of 60,000.
        double offsetted = (double)VolumnSeries.YMax *1.2;
        YAxisVIsualRangeLimit = new DoubleRange(0, offsetted);
        
        UpdateYRangeForXRange(ParentViewModel.XAxisVIsualRange);
    }

    #region [ Implementation ]
    /// <summary>
    /// Does a linear scan of every point and keeps only those whose time lies inside xRange, bounds
    /// included.
    /// </summary>
    public override void UpdateYRangeForXRange(DateRange xRange)
    {
        int count = VolumnSeries.Count;
        if (count == 0)
            return;

        var xValues = VolumnSeries.XValues;
        var yValues = VolumnSeries.YValues;

        double maxVolume = 0;
        bool hasVisibleData = false;

        // 보이는 범위의 최대값만 사용
        for (int i = 0; i < count; i++)
        {
            var xVal = xValues[i];
            if (xVal < xRange.Min || xVal > xRange.Max)
                continue;

            var yVal = yValues[i];
            if (yVal > maxVolume)
                maxVolume = yVal;

            hasVisibleData = true;
        }

        // When no point is visible or every visible volume is zero, the previous Y range is left
        // unchanged.
        if(!hasVisibleData || maxVolume <= 0)
            return;

        // Adds 20% headroom over the visible maximum, e.g. 800 gives a range from 0 to 960.
        YAxisVIsualRange = new DoubleRange(0, maxVolume * 1.2);
    }

    #endregion

}
