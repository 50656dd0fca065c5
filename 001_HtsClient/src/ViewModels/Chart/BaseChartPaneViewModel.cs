using System.Collections.ObjectModel;
using HtsClient.Helpers;
using HtsClient.Models.Stock;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.ViewportManagers;
using SciChart.Data.Model;

namespace HtsClient.ViewModels.Chart;

/// <summary>
/// 차트 패널 공통 기반: 시리즈 목록, Y축 표시/한계 범위, 패널 배치(제목, 높이, 처음/마지막).
/// 툴팁과 현재가 표시 값은 가격 패널만 설정한다.
/// </summary>
public abstract class BaseChartPaneViewModel : ObservableObject
{
    private string _title = string.Empty;
    private bool _isFirstChartPane;
    private bool _isLastChartPane;
    private IViewportManager? _viewportManager;
    private double _height;
    // 데이터가 오기 전에는 빈 범위(0~0): 첫 실시간 틱도 이 범위를 넓혀 쓸 수 있다
    private DoubleRange _yAxisVIsualRange = new DoubleRange(0, 0);
    private DoubleRange _yAxisVIsualRangeLimit = new DoubleRange(0, 0);
    private ChartHoverTooltipData? _hoverTooltipData;
    private double _currentPriceValue;
    private bool _currentPriceIsUp = true;
    private double _currentDayRate;

    protected BaseChartPaneViewModel(StockChartViewModel parentViewModel)
    {
        ParentViewModel = parentViewModel;
    }

    public StockChartViewModel ParentViewModel { get; }

    /// <summary>이 패널에 그릴 시리즈 (SeriesBinding)</summary>
    public ObservableCollection<IRenderableSeriesViewModel> ChartSeriesViewModels { get; } = new();

    public virtual string YAxisFormat => "#,0.##";

    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public bool IsFirstChartPane { get => _isFirstChartPane; set => SetProperty(ref _isFirstChartPane, value); }
    public bool IsLastChartPane { get => _isLastChartPane; set => SetProperty(ref _isLastChartPane, value); }
    public IViewportManager? ViewportManager { get => _viewportManager; set => SetProperty(ref _viewportManager, value); }
    public double Height { get => _height; set => SetProperty(ref _height, value); }

    public DoubleRange YAxisVIsualRange { get => _yAxisVIsualRange; set => SetProperty(ref _yAxisVIsualRange, value); }
    public DoubleRange YAxisVIsualRangeLimit { get => _yAxisVIsualRangeLimit; set => SetProperty(ref _yAxisVIsualRangeLimit, value); }

    public ChartHoverTooltipData? HoverTooltipData { get => _hoverTooltipData; set => SetProperty(ref _hoverTooltipData, value); }
    public double CurrentPriceValue { get => _currentPriceValue; set => SetProperty(ref _currentPriceValue, value); }
    public bool CurrentPriceIsUp { get => _currentPriceIsUp; set => SetProperty(ref _currentPriceIsUp, value); }
    /// <summary>당일 등락율 (%)</summary>
    public double CurrentDayRate { get => _currentDayRate; set => SetProperty(ref _currentDayRate, value); }

    /// <summary>보이는 X 범위에 맞춰 Y축 표시 범위를 다시 잡는다.</summary>
    public abstract void UpdateYRangeForXRange(DateRange xRange);
}
