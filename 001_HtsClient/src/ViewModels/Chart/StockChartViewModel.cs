/*
 * Coordinates a vertical stack of chart panes that share one X axis: a price pane on top, a volume
 * pane at the bottom, and optional oscillator panes inserted between them. Full and partial tick
 * updates arrive here and are passed to each pane, and oscillator panes are created, parameterised
 * and removed by oscillator type. When the visible X range changes, the range is clamped to
 * XAxisVIsualRangeLimit and every pane re-fits its Y axis to it. After any insert or removal, the
 * first/last pane flags are recomputed from collection order.
 */
namespace HtsClient.ViewModels.Chart;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using SciChart.Charting.ViewportManagers;
using SciChart.Charting.Visuals.Events;
using SciChart.Data.Model;

using HtsClient.Enums;
using HtsClient.Helpers;

using HtsClient.Models.Chart;
using HtsClient.Models.Strategy;
using System.Windows.Media;

public class StockChartViewModel : ObservableObject
{
    /// <summary>
    /// X축에 표시할 데이터 갯수
    /// </summary>
    public const int DEFAULT_VISIBLE_CANDLES = 60;
    public const int MIN_VISIBLE_CANDLES = 5;

    public bool IsMouseWheelMode = false;

    public string ChartTimeFormat { get; set; } = "yyyy-MM-dd";

    public string StockName { get; set; } = string.Empty;

    public string StockCode { get; set; } = string.Empty;

    private DateRange _xAxisVIsualRange = new DateRange();

    public DateRange XAxisVIsualRange
    {
        get => _xAxisVIsualRange;
        set
        {
            // Assigning the value already held returns early without raising PropertyChanged, so
            // bound axes are not refreshed needlessly.
            if (_xAxisVIsualRange == value)
                return;

            _xAxisVIsualRange = value;

            OnPropertyChanged(nameof(XAxisVIsualRange));
        }
    }

    private DateRange _xAxisVIsualRangeLimit = new DateRange();

    public DateRange XAxisVIsualRangeLimit
    {
        get => _xAxisVIsualRangeLimit;
        set
        {
            if (_xAxisVIsualRangeLimit == value)
                return;

            _xAxisVIsualRangeLimit = value;

            OnPropertyChanged(nameof(XAxisVIsualRangeLimit));
        }
    }

    /// <summary>
    /// Set once in the constructor to a new GUID, so every chart view model gets its own group id.
    /// </summary>
    private string _verticalChartGroupId;

    private ObservableCollection<BaseChartPaneViewModel> _chartPaneViewModels = new ObservableCollection<BaseChartPaneViewModel>();

    public ObservableCollection<BaseChartPaneViewModel> ChartPaneViewModels
    {
        get { return _chartPaneViewModels; }
        set
        {
            if (_chartPaneViewModels == value)
                return;

            _chartPaneViewModels = value;

            OnPropertyChanged(nameof(ChartPaneViewModels));
        }
    }

    public string VerticalChartGroupId
    {
        get { return _verticalChartGroupId; }
        set
        {
            if (_verticalChartGroupId == value)
                return;

            _verticalChartGroupId = value;

            OnPropertyChanged(nameof(VerticalChartGroupId));
        }
    }

    //
    // Oscillator pane 관리
    //
    private readonly Dictionary<OscillatorType, OscillatorPaneViewModel> _oscillatorPanes = new();

    /// <summary>
    /// Created in the constructor and handed only to the price pane.
    /// </summary>
    public IViewportManager _viewportManager { get; set; }

    //
    // Drawing tool 관련 프로퍼티
    //
    private DrawingToolType _selectedDrawingTool = DrawingToolType.None;
    public DrawingToolType SelectedDrawingTool
    {
        get => _selectedDrawingTool;
        set
        {
            // Choosing the tool that is already selected turns drawing off. For example, picking
            // Line twice gives Line and then None.
            if (_selectedDrawingTool == value)
                _selectedDrawingTool = DrawingToolType.None;
            else
                _selectedDrawingTool = value;

            // IsDrawingMode is derived from SelectedDrawingTool, so it is raised here as well.
            OnPropertyChanged(nameof(SelectedDrawingTool));            
            OnPropertyChanged(nameof(IsDrawingMode));
        }
    }

    public bool IsDrawingMode => SelectedDrawingTool != DrawingToolType.None;

    //
    // Command
    //
    public ICommand SelectDrawingToolCommand { get; }
    public ICommand ClearDrawingAnnotationsCommand { get; }

    //
    // 부모인 MainHtsViewModel에서 처리됨
    //
    public event Action ClearDrawingAnnotationsRequested;


    //
    // viewmodel references
    //
    private MainHtsViewModel _parentViewModel;

    /// <summary>
    /// Read from the parent on every access, so it reflects the parent's current time frame.
    /// </summary>
    public string ChartTimeFrame => _parentViewModel.ChartTimeFrame; // "D", "W", "M"

    public bool IsUSA => _parentViewModel.IsUSA;

    /// <summary>
    /// US symbols show four decimal places; all others show whole numbers with thousands
    /// separators.
    /// </summary>
    public string PriceAxisFormat => _parentViewModel.IsUSA ? "#,0.0000" : "#,0";

    //
    // Chart command ==================================================================================================
    //    
    public ICommand XAxisVisibleRangeChangedCommand { get; }
    /// <summary>
    /// Set while the visible-range handler writes XAxisVIsualRange. If that write raises the
    /// range-changed command again, the nested call returns at once instead of clamping again.
    /// </summary>
    private bool _isInternalRangeUpdate = false;

    //
    // constructor
    //
    public StockChartViewModel(MainHtsViewModel parentViewModel)
    {
        _parentViewModel = parentViewModel;

        // A fresh GUID per instance, so two chart view models never get the same group id.
        _verticalChartGroupId = Guid.NewGuid().ToString();

        _viewportManager = new DefaultViewportManager();

        // Top to Bottom 순서대로 주가, 거래량 차트가 배치됨
        _chartPaneViewModels.Add(new PricePaneViewModel(this)
        {
            Title = "주가",
            IsFirstChartPane = true,            
            ViewportManager = _viewportManager,
            Height = 350
        });

        // The volume pane is added last and marked as the last pane. ToggleOscillator later
        // inserts panes before it.
        _chartPaneViewModels.Add(new VolumePaneViewModel(this)
        {
            Title = "거래량",
            IsLastChartPane = true,
            Height = 200
        });        

        // The tool goes through the SelectedDrawingTool setter, so choosing the same tool again
        // turns drawing off.
        SelectDrawingToolCommand = new RelayCommand<DrawingToolType>((tool) =>
        {
            this.SelectedDrawingTool = tool;
        });
        ClearDrawingAnnotationsCommand = new RelayCommand((obj) =>
        {
            ClearDrawingAnnotationsRequested?.Invoke();
        });

        XAxisVisibleRangeChangedCommand = new RelayCommand<VisibleRangeChangedEventArgs>(ONXAxisVisibleRangeChangedCommand);
    }

    public PricePaneViewModel GetPricePane()
    {
        // First throws if the collection holds no PricePaneViewModel. The constructor adds one,
        // and ToggleOscillator only removes oscillator panes.
        return _chartPaneViewModels.OfType<PricePaneViewModel>().First();
    }

    /// <summary>
    /// Showing a type that is already shown, or hiding one that is not shown, does nothing.
    /// Parameters of 0 or less leave the pane's own defaults in place.
    /// </summary>
    public void ToggleOscillator(OscillatorType type, bool show, int p1=0, int p2=0, int p3=0)
    {
        if (show && !_oscillatorPanes.ContainsKey(type))
        {
            var pane = new OscillatorPaneViewModel(this, type)
            {
                Title = type.ToString(),
                Height = 120
            };
            if (p1 > 0) pane.Param1 = p1;
            if (p2 > 0) pane.Param2 = p2;
            if (p3 > 0) pane.Param3 = p3;

            // VolumePane 앞에 삽입 (Price → Oscillator → Volume)
            int volIdx = _chartPaneViewModels.ToList().FindIndex(x => x is VolumePaneViewModel);
            if (volIdx >= 0)
                _chartPaneViewModels.Insert(volIdx, pane);
            else
                _chartPaneViewModels.Add(pane);

            _oscillatorPanes[type] = pane;
            // The new pane is filled at once from a copy of the price pane's current ticks, so it
            // does not wait for the next full update.
            pane.OnFullUpdateTicks(GetPricePane().PriceTicks.ToList());
            // An insert or a removal can change which panes are first and last, so the flags are
            // recomputed.
            UpdateIsFirstLastFlags();
        }
        else if (!show && _oscillatorPanes.TryGetValue(type, out var existing))
        {
            _chartPaneViewModels.Remove(existing);
            _oscillatorPanes.Remove(type);
            UpdateIsFirstLastFlags();
        }
    }

    // 오실레이터 파라미터 변경 후 재계산
    public void RebuildOscillator(OscillatorType type, int p1, int p2, int p3)
    {
        // Does nothing when this type is not shown. Unlike ToggleOscillator, all three parameters
        // are overwritten, zeros included.
        if (_oscillatorPanes.TryGetValue(type, out var pane))
        {
            pane.Param1 = p1;
            pane.Param2 = p2;
            pane.Param3 = p3;
            pane.Rebuild();
        }
    }

    /// <summary>
    /// Applies only to a CCI pane that is already shown. Period, levels and colours are set first,
    /// then Rebuild is called once.
    /// </summary>
    public void RebuildCci(int period, int obLevel, int osLevel, System.Windows.Media.Color obColor, System.Windows.Media.Color osColor)
    {
        if (_oscillatorPanes.TryGetValue(OscillatorType.CCI, out var pane))
        {
            pane.Param1            = period;
            pane.CciOverboughtLevel = obLevel;
            pane.CciOversoldLevel   = osLevel;
            pane.CciOverboughtColor = obColor;
            pane.CciOversoldColor   = osColor;
            pane.Rebuild();
        }
    }

    private void UpdateIsFirstLastFlags()
    {
        for (int i = 0; i < _chartPaneViewModels.Count; i++)
        {
            _chartPaneViewModels[i].IsFirstChartPane = (i == 0);
            _chartPaneViewModels[i].IsLastChartPane  = (i == _chartPaneViewModels.Count - 1);
        }
    }

    public void RefreshStrategyAnnotations(StrategyItem selectedItem = null)
    {
        GetPricePane()?.RefreshStrategyLines(StockCode, selectedItem);
    }

    // 하위 호환용
    public void ShowStrategyLines(StrategyItem item)
    {
        // A null item clears the price pane's strategy lines instead of refreshing them.
        if (item == null)
        {
            GetPricePane()?.StrategyLines.Clear();
            return;
        }
        RefreshStrategyAnnotations(item);
    }

    /// <summary>
    /// Panes stay in the collection and only their data is emptied. Oscillator panes are emptied by
    /// a full update with an empty list.
    /// </summary>
    public void ClearAll()
    {
        foreach (var pane in ChartPaneViewModels)
        {
            if (pane is PricePaneViewModel)
            {
                ((PricePaneViewModel)pane).Clear();
            }
            else if (pane is VolumePaneViewModel)
            {
                ((VolumePaneViewModel)pane).Clear();
            }
            else if (pane is OscillatorPaneViewModel osc)
            {
                osc.OnFullUpdateTicks(new List<StockPriceTickItem>());
            }
        }
    }

    /// <summary>
    /// Each pane gets the same tick in collection order. Panes of other types are skipped.
    /// </summary>
    public void OnPartialUpdateTicks(StockPriceTickItem tick)
    {
        foreach (var pane in ChartPaneViewModels)
        {
            if (pane is PricePaneViewModel)
            {
                ((PricePaneViewModel)pane).OnPartialUpdateTicks(tick);
            }
            else if (pane is VolumePaneViewModel)
            {
                ((VolumePaneViewModel)pane).OnPartialUpdateTicks(tick);
            }
            else if (pane is OscillatorPaneViewModel osc)
            {
                osc.OnPartialUpdateTicks(tick);
            }
        }
    }

    /// <summary>
    /// The price pane is updated first, then every shown oscillator, then the volume pane.
    /// Oscillators are reached through the dictionary, not the pane collection.
    /// </summary>
    public void OnFullUpdateTicks(List<StockPriceTickItem> ticks)
    {
        var pricePane = _chartPaneViewModels.FirstOrDefault(x => x is PricePaneViewModel) as PricePaneViewModel;
        pricePane?.OnFullUpdateTicks(ticks);

        foreach (var osc in _oscillatorPanes.Values)
            osc.OnFullUpdateTicks(ticks);

        var volPane = _chartPaneViewModels.FirstOrDefault(x => x is VolumePaneViewModel) as VolumePaneViewModel;
        if (volPane != null)
        {
            // Daily volume is used for the D, W and M time frames and not for any other value.
            volPane.UseDailyVolume = ChartTimeFrame == "D" || ChartTimeFrame == "W" || ChartTimeFrame == "M";
            volPane.IsOverseas     = IsUSA;
            volPane.OnFullUpdateTicks(ticks);
        }
    }

    private void ONXAxisVisibleRangeChangedCommand(VisibleRangeChangedEventArgs e)
    {
        if (_isInternalRangeUpdate) return;

        // Ranges that are not DateRange, and a missing or empty limit, end the handler without
        // changing anything.
        DateRange newRange = e.NewVisibleRange as DateRange;
        if (newRange == null) return;

        DateRange oldRange = e.OldVisibleRange as DateRange;
        if (oldRange == null) return;

        DateRange limit = XAxisVIsualRangeLimit;
        if (limit == null) return;
        // A limit whose Min is not below its Max gives no room to clamp into, so the range is left
        // alone.
        if (limit.Min >= limit.Max) return;

        _isInternalRangeUpdate = true;
        try
        {
            DateTime min = newRange.Min;
            DateTime max = newRange.Max;
            TimeSpan span = max - min;

            TimeSpan oldSpan = oldRange.Max - oldRange.Min;
            // Zooming in to a span under one minute is rejected and the old range is put back. For
            // example, an old span of 10 minutes and a new span of 30 seconds keeps the 10-minute
            // range.
            if (span < oldSpan && span.TotalMinutes < 1)
            {
                XAxisVIsualRange = oldRange;
                UpdateYAxisForVisibleRange(oldRange);
                return;
            }

            // The range is shifted back inside the limit with its span kept. With a limit ending
            // at 12:00 and a new range of 11:00–12:30 (90 minutes), the result is 10:30–12:00.
            if (max > limit.Max)
            {
                max = limit.Max;
                min = max - span;
            }
            // The same shift from the left edge: min moves to limit.Min and max follows by the
            // same span.
            if (min < limit.Min)
            {
                min = limit.Min;
                max = min + span;
            }
            // If the span is wider than the limit, the shifts above still overflow, so both ends
            // are cut and the range becomes the limit itself.
            if (min < limit.Min) min = limit.Min;
            if (max > limit.Max) max = limit.Max;

            DateRange clamped = new DateRange(min, max);

            // The range is written back only when clamping moved an end by 1 ms or more, so a
            // range the chart already shows is not reassigned.
            if (!DateRangeClose(clamped, newRange))
                XAxisVIsualRange = clamped;

            // Y axes are re-fitted to the clamped range every time, whether or not it was written
            // back.
            UpdateYAxisForVisibleRange(clamped);
        }
        finally
        {
            _isInternalRangeUpdate = false;
        }
    }

    private void UpdateYAxisForVisibleRange(DateRange xRange)
    {
        foreach (var pane in _chartPaneViewModels)
            pane.UpdateYRangeForXRange(xRange);
    }

    /// <summary>
    /// Two ranges count as equal when both Min and Max differ by less than one millisecond.
    /// </summary>
    private static bool DateRangeClose(DateRange a, DateRange b)
    {
        return Math.Abs((a.Min - b.Min).TotalMilliseconds) < 1.0
            && Math.Abs((a.Max - b.Max).TotalMilliseconds) < 1.0;
    }

    private bool AreClose(double a, double b, double epsilon = 1e-7)
    {
        return Math.Abs(a - b) < epsilon;
    }
}
