/*
 * Holds the part of the main trading screen's view model that tracks the selected stock, formats
 * its price, toggles chart indicators and fills the buy, sell and correction order forms. Setting
 * StockCode drives a full switch: it drops the previous stock's real-time price and order-book
 * subscriptions, stops the simulator, and resets the order-book and chart view models before
 * reloading data and the current strategy. Each StockPrice change flows into whichever order form
 * has auto-match turned on, and each price or volume change there recomputes that form's order
 * amount. Indicator properties forward their state to StockChartVM, either to the price pane or to
 * separate oscillator panes. The selected order tab index is shared state: it decides which form
 * receives a clicked order-book price, and whether the sell volume follows the holding when the
 * stock changes.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Models.Strategy;
using HtsClient.Operations;
using HtsClient.ViewModels.Chart;
using HtsClient.ViewModels.Hoga;
using HtsClient.Views;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace HtsClient.ViewModels;

public partial class MainHtsViewModel : ObservableObject
{
    #region 멤버 변수

    private double _stockDiff;
    private bool _isIndicatorPanelVisible;
    private bool _isBollingerVisible;
    private bool _isSarVisible;
    private bool _isRsiVisible;
    private bool _isMacdVisible;
    private bool _isObvVisible;
    private bool _isStochasticVisible;
    private bool _isCciVisible;
    private bool _isMomentumVisible;
    private bool _isWilliamsRVisible;
    private bool _isRocVisible;
    private bool _isMfiVisible;
    private bool _isAdxVisible;
    private bool _isStockPopupOpen;

    // ── 자체 매매(매수) ──
    private bool _isBuyAutoMatchPrice;
    private double _selfBuyPrice;
    private double _selfBuyVolume;
    private double _selfBuyMoney;
    private bool _isBuyMarketOrder;

    // ── 자체 매매(매도) ──
    private bool _isSellAutoMatchPrice;
    private double _selfSellPrice;
    private double _selfSellVolume;
    private double _selfSellMoney;
    private bool _isSellMarketOrder;

    // ── 자체 정정주문 ──
    private bool _isCorrAutoMatchPrice;
    private double _selfCorrPrice;
    private double _selfCorrVolume;
    private double _selfCorrMoney;
    private bool _isCorrMarketOrder;

    // ── 포트폴리오 도넛 차트 ──
    private readonly ObservableCollection<PortfolioDonutItem> _portfolioSegments;

    // ── 수동 입력 금액(포트폴리오 카드 클릭) ──
    private bool _isManualBuyAmount;
    private double _manualBuyAmount;

    // ── 우측 패널 탭 ──
    private int _selectedRightPanelTab;
    private int _selectedBottomTabIndex;

    // ── 시스템 전략 NEW 배지 ──
    private bool _hasNewSystemStrategy;
    private CancellationTokenSource? _resetIsNewCts;

    // ── 시스템전략 패널/오버레이 상태 ──
    private bool _isSelectedSystemStrategyStockHeld;
    private bool _showStrategyOverlay;
    private bool _isWatchActivatable;
    private bool _isStrategyReplaceable;
    private bool _showExpiredOverlay;
    private bool _showModifiedOverlay;
    private bool _showNoStrategyText;
    private bool _isStrategyContentHidden;
    private bool _showAddSelfStrategyPanel;
    private bool _showSelectStrategyHint;
    private StrategyItem _currentStrategyItem;

    // ── 시스템전략 선택 상태 ──
    private StrategyItem? _selectedSystemStrategy;
    private WatchlistDisplayItem? _selectedWatchlistItem;

    // ── 자체전략 상태 ──
    private StrategyItem? _selectedSelfStrategy;
    private bool _isEditingStrategy;
    private bool _canConvertToSell;

    // ── 보유종목/미체결/체결 선택 상태 ──
    private MyBalance? _selectedMyBalance;
    private ChegyolBalance? _selectedChegyolItem;
    private NoChegyolBalance? _selectedNoChegyolItem;
    private int _selectedOrderTabIndex;
    private bool _noChegyolLoading;
    private bool _noChegyolReloadPending;

    private readonly ListCollectionView _myBalancesView;
    private readonly ListCollectionView _noChegyolView;
    private readonly ListCollectionView _chegyolView;
    private readonly ListCollectionView _selfStrategiesView;
    private readonly ListCollectionView _systemStrategiesView;
    private ListCollectionView _watchlistView;

    // ── 현재가차트에서 가져온 StockCode/StockPrice 사용시 필요한 멤버 변수 ──
    private MarketRoute _chartMarketRoute = MarketRoute.KRX;
    private MarketRoute _buyMarketRoute = MarketRoute.KRX;
    private MarketRoute _sellMarketRoute = MarketRoute.KRX;
    private MarketRoute _modifyCancelMarketRoute = MarketRoute.KRX;
    /// <summary>
    /// Keeps the exact delegate that was registered for real-time prices, so the StockCode setter
    /// can pass the same instance to UnRegisterRealTimePrice for the previous stock and then drop
    /// it.
    /// </summary>
    private Action<string, StockPriceTickItem>? _uiPriceCallback;
    private ChartRealtimeSimulator? _simulator;
    private int _stockChangeGeneration;
    private int _tickLogCount;
    private CancellationTokenSource? _stockChangeCts;

    private readonly IStrategyOperations _strategyOps;
    private readonly IOrderOperations _orderOps;

    #endregion

    #region 주식 데이터 변경 관련

    // ── 가격차트 타임 프레임 ──
    public string ChartTimeFrame
    {
        get => _chartTimeFrame;
        set
        {
            if (_chartTimeFrame != value)
            {
                // After the value is stored, SelectedMinuteItem is re-raised so the minute
                // ComboBox can re-read its selection, and ChangedStockData reloads the chart for
                // the new frame. Setting the same value again does none of this.
                _chartTimeFrame = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedMinuteItem));
                ChangedStockData();
            }
        }
    }

    // ── 주식 종목 코드 ──
    public string StockCode
    {
        get => _stockCode;
        set
        {
            if (_stockCode != value)
            {
                // The previous code is captured before the overwrite because the unsubscribe steps
                // below must target the old stock, not the new one.
                var prevStockCode = _stockCode;
                _stockCode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelfHoldingVolume));
                OnPropertyChanged(nameof(IsInWatchlist));
                OnPropertyChanged(nameof(CurrencySymbol));
                OnPropertyChanged(nameof(PriceDecimalPlaces));
                // When the sell tab (index 1) is open, the sell volume is reset to the quantity
                // held in the new stock, or to 0 if the account does not hold it.
                if (_selectedOrderTabIndex == 1)
                    SelfSellVolume = SelfHoldingVolume;

                // ① 이전 종목 구독 해제
                if (!string.IsNullOrEmpty(prevStockCode))
                {
                    if (_uiPriceCallback != null)
                        _yuantaService.UnRegisterRealTimePrice(prevStockCode, _uiPriceCallback);
                    _uiPriceCallback = null;

                    _yuantaService.UnRegisterRealTimeHoga(prevStockCode);
                }
                _simulator?.Stop();

                // ② IsOverseas 먼저 설정 — HogaView RealTimeItemJson이 이 값으로 숫자 포맷을 결정함
                HogaVM.IsOverseas = value.Any(char.IsLetter);

                // ③ HogaVM 갱신 — RealTimeItemJson 변경 → 뷰 데이터 바인딩 재평가
                HogaVM.Summary.StockCode = value;
                HogaVM.Clear();

                // ④ StockChartVM 갱신
                StockChartVM.ClearAll();
                StockChartVM.StockCode = value;

                ChangedStockData();
                RefreshCurrentStrategy();
            }
        }
    }

    // ── 주식 종목명 ──
    public string StockName
    {
        get => _stockName;
        set
        {
            if (_stockName != value)
            {
                _stockName = value;
                OnPropertyChanged();
            }
        }
    }

    // ── 주식 현재가 ──
    private double _stockPrice { get; set; }

    /// <summary>
    /// When the price changes, the new value is copied into every order form whose auto-match flag
    /// is on. Each of those price setters then recomputes its own money field.
    /// </summary>
    public double StockPrice
    {
        get => _stockPrice;
        set
        {
            if (_stockPrice != value)
            {
                _stockPrice = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StockPriceDisplay));

                // This runs only when the price actually changes. A form whose auto-match was
                // turned on before any price arrived therefore keeps the StockPrice value it
                // copied at toggle time, which may be 0.
                if (IsBuyAutoMatchPrice)
                    SelfBuyPrice = value;
                if (IsSellAutoMatchPrice)
                    SelfSellPrice = value;
                if (IsCorrAutoMatchPrice)
                    SelfCorrPrice = value;
            }

        }
    }

    // ── 주식 등락율 ──
    private double _stockRate { get; set; }

    public double StockRate
    {
        get => _stockRate;
        set
        {
            if (_stockRate != value)
            {
                _stockRate = value;
                OnPropertyChanged();
                // StockRateBrush is re-raised here too, even though its colour is chosen from
                // StockDiff's sign and not from the rate.
                OnPropertyChanged(nameof(StockRateDisplay));
                OnPropertyChanged(nameof(StockRateBrush));
            }
        }
    }

    // ── 주식 전일 대비 (부호 포함) ──
    public double StockDiff
    {
        get => _stockDiff;
        set
        {
            if (_stockDiff != value)
            {
                _stockDiff = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StockDiffDisplay));
                OnPropertyChanged(nameof(StockRateBrush));
            }
        }
    }

    // ── 포맷팅 표시 프로퍼티 ──
    public string StockPriceDisplay =>
        StockPrice != 0 ? (!IsUSA ? StockPrice.ToString("#,0") : "$" + StockPrice.ToString("#,0.0000")) : "---";

    /// <summary>
    /// The sign is shown as an arrow and the magnitude as an absolute value. For example, a diff of
    /// -300 on a domestic stock shows "▼ 300", +1.25 on a US stock shows "▲ $1.2500", and 0 shows a
    /// dash.
    /// </summary>
    public string StockDiffDisplay => !IsUSA
        ? StockDiff > 0 ? $"▲ {StockDiff:#,0}" :
          StockDiff < 0 ? $"▼ {Math.Abs(StockDiff):#,0}" : "—"
        : StockDiff > 0 ? $"▲ ${StockDiff:#,0.0000}" :
          StockDiff < 0 ? $"▼ ${Math.Abs(StockDiff):#,0.0000}" : "—";

    /// <summary>
    /// A positive rate gets an explicit "+" (1.234 becomes "(+1.23%)"). A negative rate keeps the
    /// minus sign from the number format (-0.5 becomes "(-0.50%)").
    /// </summary>
    public string StockRateDisplay => StockRate > 0 ? $"(+{StockRate:N2}%)"
        : StockRate < 0 ? $"({StockRate:N2}%)" : "(0.00%)";

    // ── 통화 단위 표시 ──
    public string CurrencySymbol => IsUSA ? "$" : "원";

    public int PriceDecimalPlaces => MarketHelper.GetDecimalPlaces(IsUSA);

    /// <summary>
    /// The colour follows the sign of StockDiff: rising, falling or flat brush.
    /// </summary>
    public SolidColorBrush StockRateBrush => StockDiff > 0 ? _raiseBrush
        : StockDiff < 0 ? _fallBrush : _flatBrush;

    #endregion

    #region 주식 차트 캔들 시간 프레임 프로퍼티

    public ICommand ChangeTimeFrameCommand => new RelayCommand(chartTimeFrame =>
    {
        // A null command parameter falls back to "D"; any other parameter is used through its
        // string form.
        ChartTimeFrame = chartTimeFrame?.ToString() ?? "D";
    });

    // 분 프레임 ComboBox 선택용(SelectedMinuteItem)
    public TimeFrameItem? SelectedMinuteItem
    {
        // Finds the minute-frame entry whose value equals the current frame. For a non-minute
        // frame such as "D" there is no match, so the getter returns null and the ComboBox shows
        // no selection.
        get => MinuteFrameItems.FirstOrDefault(x => x.Value == _chartTimeFrame);
        set
        {
            // A null value, which arrives when the ComboBox selection is cleared, is ignored, so
            // clearing the combo never changes the chart frame.
            if (value != null && value.Value != _chartTimeFrame)
                ChartTimeFrame = value.Value;
        }
    }

    #endregion

    #region 지표 토글 (배열 기반)

    public bool IsIndicatorPanelVisible
    {
        get => _isIndicatorPanelVisible;
        // Unlike the other toggles, this setter raises the change notification on every
        // assignment, even when the value is unchanged.
        set { _isIndicatorPanelVisible = value; OnPropertyChanged(); }
    }

    public ICommand ToggleIndicatorPanelCommand => new RelayCommand(_ => IsIndicatorPanelVisible = !IsIndicatorPanelVisible);

    // ── 메인 패널 지표 ──

    public bool IsMaVisible
    {
        get => _isMaVisible;
        set
        {
            // The equality guard stops a repeated assignment from calling the chart again. The
            // null-conditional chain skips the call while the chart view model or its price pane
            // does not exist.
            if (_isMaVisible == value) return;
            _isMaVisible = value;
            OnPropertyChanged();
            StockChartVM?.GetPricePane()?.SetMaVisible(value);
        }
    }

    /// <summary>
    /// Each SMA period setter only stores the value and notifies the view. The chart gets the new
    /// periods only when ApplySmaParamsCommand runs.
    /// </summary>
    public int Sma1Period { get => _sma1Period; set { _sma1Period = value; OnPropertyChanged(); } }
    public int Sma2Period { get => _sma2Period; set { _sma2Period = value; OnPropertyChanged(); } }
    public int Sma3Period { get => _sma3Period; set { _sma3Period = value; OnPropertyChanged(); } }
    public int Sma4Period { get => _sma4Period; set { _sma4Period = value; OnPropertyChanged(); } }
    public int Sma5Period { get => _sma5Period; set { _sma5Period = value; OnPropertyChanged(); } }
    public int Sma6Period { get => _sma6Period; set { _sma6Period = value; OnPropertyChanged(); } }

    public ICommand ApplySmaParamsCommand => new RelayCommand(_ =>
    {
        // Sends all six periods as one array, in slots 1 to 6, to the price pane.
        StockChartVM?.GetPricePane()?.SetSmaPeriods(new[] { Sma1Period, Sma2Period, Sma3Period, Sma4Period, Sma5Period, Sma6Period });
    });

    public bool IsBollingerVisible
    {
        get => _isBollingerVisible;
        set
        {
            if (_isBollingerVisible == value) return;
            _isBollingerVisible = value;
            OnPropertyChanged();
            StockChartVM?.GetPricePane()?.SetBollingerVisible(value);
        }
    }

    /// <summary>
    /// Bollinger period and multiplier are likewise held here until ApplyBollingerParamsCommand
    /// pushes both to the price pane at once.
    /// </summary>
    public int BollingerPeriod { get => _bollingerPeriod; set { _bollingerPeriod = value; OnPropertyChanged(); } }

    public double BollingerMultiplier { get => _bollingerMultiplier; set { _bollingerMultiplier = value; OnPropertyChanged(); } }

    public ICommand ApplyBollingerParamsCommand => new RelayCommand(_ =>
    {
        // This command calls the chart directly, without the null-conditional checks used by the
        // other apply commands.
        StockChartVM.GetPricePane().SetBollingerParams(BollingerPeriod, BollingerMultiplier);
    });

    public bool IsSarVisible
    {
        get => _isSarVisible;
        set
        {
            if (_isSarVisible == value) return;
            _isSarVisible = value;
            OnPropertyChanged();
            StockChartVM?.GetPricePane()?.SetSarVisible(value);
        }
    }

    /// <summary>
    /// The three SAR values are passed together, in the order start, step and maximum, when
    /// ApplySarParamsCommand runs.
    /// </summary>
    public double SarAf { get => _sarAf; set { _sarAf = value; OnPropertyChanged(); } }

    public double SarAfStep { get => _sarAfStep; set { _sarAfStep = value; OnPropertyChanged(); } }

    public double SarAfMax { get => _sarAfMax; set { _sarAfMax = value; OnPropertyChanged(); } }

    public ICommand ApplySarParamsCommand => new RelayCommand(_ =>
    {
        StockChartVM?.GetPricePane()?.SetSarParams(SarAf, SarAfStep, SarAfMax);
    });

    // ── 보조 지표 패널 ──

    private void ToggleOsc(OscillatorType type, bool show)
    {
        // Hiding a pane needs no parameters, so it is sent without reading the period settings.
        if (!show)
        {
            StockChartVM?.ToggleOscillator(type, false);
            return;
        }

        // Showing a pane passes the three parameters for that type, so the pane is built with the
        // values currently held in this view model.
        var (p1, p2, p3) = GetOscParams(type);
        StockChartVM?.ToggleOscillator(type, true, p1, p2, p3);
    }

    /// <summary>
    /// Maps each oscillator to three integers. Single-period indicators fill the unused slots with
    /// 0. MACD passes fast, slow and signal, and Stochastic passes K, D and smoothing. OBV and any
    /// other unlisted type fall to the default and get (0, 0, 0).
    /// </summary>
    private (int p1, int p2, int p3) GetOscParams(OscillatorType type) => type switch
    {
        OscillatorType.RSI => (RsiPeriod, 0, 0),
        OscillatorType.MACD => (MacdFast, MacdSlow, MacdSignal),
        OscillatorType.Stochastic => (StochK, StochD, StochSmooth),
        OscillatorType.CCI => (CciPeriod, 0, 0),
        OscillatorType.Momentum => (MomentumPeriod, 0, 0),
        OscillatorType.WilliamsR => (WilliamsRPeriod, 0, 0),
        OscillatorType.ROC => (RocPeriod, 0, 0),
        OscillatorType.MFI => (MfiPeriod, 0, 0),
        OscillatorType.ADX => (AdxPeriod, 0, 0),
        _ => (0, 0, 0)
    };

    public bool IsRsiVisible
    {
        get => _isRsiVisible;
        set
        {
            if (_isRsiVisible == value) return;
            _isRsiVisible = value;
            OnPropertyChanged();
            // Every oscillator visibility setter follows the same pattern: it checks the equality
            // guard, stores and notifies, then adds or removes that oscillator's pane through
            // ToggleOsc.
            ToggleOsc(OscillatorType.RSI, value);
        }
    }

    public bool IsMacdVisible
    {
        get => _isMacdVisible;
        set
        {
            if (_isMacdVisible == value) return;
            _isMacdVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.MACD, value);
        }
    }

    public bool IsObvVisible
    {
        get => _isObvVisible;
        set
        {
            if (_isObvVisible == value) return;
            _isObvVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.OBV, value);
        }
    }

    public bool IsStochasticVisible
    {
        get => _isStochasticVisible;
        set
        {
            if (_isStochasticVisible == value) return;
            _isStochasticVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.Stochastic, value);
        }
    }

    public bool IsCciVisible
    {
        get => _isCciVisible;
        set
        {
            if (_isCciVisible == value) return;
            _isCciVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.CCI, value);
        }
    }

    public bool IsMomentumVisible
    {
        get => _isMomentumVisible;
        set
        {
            if (_isMomentumVisible == value) return;
            _isMomentumVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.Momentum, value);
        }
    }

    public bool IsWilliamsRVisible
    {
        get => _isWilliamsRVisible;
        set
        {
            if (_isWilliamsRVisible == value) return;
            _isWilliamsRVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.WilliamsR, value);
        }
    }

    public bool IsRocVisible
    {
        get => _isRocVisible;
        set
        {
            if (_isRocVisible == value) return;
            _isRocVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.ROC, value);
        }
    }

    public bool IsMfiVisible
    {
        get => _isMfiVisible;
        set
        {
            if (_isMfiVisible == value) return;
            _isMfiVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.MFI, value);
        }
    }

    public bool IsAdxVisible
    {
        get => _isAdxVisible;
        set
        {
            if (_isAdxVisible == value) return;
            _isAdxVisible = value;
            OnPropertyChanged();
            ToggleOsc(OscillatorType.ADX, value);
        }
    }

    // ── 배열 파라미터 ──
    public int RsiPeriod { get => _rsiPeriod; set { _rsiPeriod = value; OnPropertyChanged(); } }

    /// <summary>
    /// MACD's three values feed GetOscParams in the order fast, slow, signal. Changing them affects
    /// the chart only on the next show or apply.
    /// </summary>
    public int MacdFast { get => _macdFast; set { _macdFast = value; OnPropertyChanged(); } }
    public int MacdSlow { get => _macdSlow; set { _macdSlow = value; OnPropertyChanged(); } }
    public int MacdSignal { get => _macdSignal; set { _macdSignal = value; OnPropertyChanged(); } }

    public int StochK { get => _stochK; set { _stochK = value; OnPropertyChanged(); } }
    public int StochD { get => _stochD; set { _stochD = value; OnPropertyChanged(); } }
    public int StochSmooth { get => _stochSmooth; set { _stochSmooth = value; OnPropertyChanged(); } }

    public int CciPeriod { get => _cciPeriod; set { _cciPeriod = value; OnPropertyChanged(); } }

    /// <summary>
    /// The CCI levels and colours are not part of GetOscParams. They reach the chart only through
    /// RebuildCci in ApplyOscParamsCommand.
    /// </summary>
    public int CciOverboughtLevel { get => _cciOverboughtLevel; set { _cciOverboughtLevel = value; OnPropertyChanged(); } }
    public int CciOversoldLevel { get => _cciOversoldLevel; set { _cciOversoldLevel = value; OnPropertyChanged(); } }

    public System.Windows.Media.Color CciOverboughtColor { get => _cciOverboughtColor; set { _cciOverboughtColor = value; OnPropertyChanged(); } }

    public System.Windows.Media.Color CciOversoldColor { get => _cciOversoldColor; set { _cciOversoldColor = value; OnPropertyChanged(); } }

    public int MomentumPeriod { get => _momentumPeriod; set { _momentumPeriod = value; OnPropertyChanged(); } }

    public int WilliamsRPeriod { get => _williamsRPeriod; set { _williamsRPeriod = value; OnPropertyChanged(); } }

    public int RocPeriod { get => _rocPeriod; set { _rocPeriod = value; OnPropertyChanged(); } }

    public int MfiPeriod { get => _mfiPeriod; set { _mfiPeriod = value; OnPropertyChanged(); } }

    public int AdxPeriod { get => _adxPeriod; set { _adxPeriod = value; OnPropertyChanged(); } }

    // Generic Apply Command for Oscillators
    public ICommand ApplyOscParamsCommand => new RelayCommand(param =>
    {
        // The parameter must be a string naming an OscillatorType member, for example "MACD". A
        // non-string parameter or an unknown name makes the command do nothing.
        if (param is string typeStr && Enum.TryParse<OscillatorType>(typeStr, out var type))
        {
            if (type == OscillatorType.CCI)
            {
                // CCI는 단일 지표에 다중 시리즈이므로 Rebuild Oscillator가 아닌 전용 Rebuild 함수 활용
                StockChartVM.RebuildCci(CciPeriod, CciOverboughtLevel, CciOversoldLevel, CciOverboughtColor, CciOversoldColor);
            }
            else
            {
                var (p1, p2, p3) = GetOscParams(type);
                StockChartVM.RebuildOscillator(type, p1, p2, p3);
            }
        }
    });

    // Generic Open Settings Popup
    public ICommand OpenIndicatorSettingsCommand => new RelayCommand(param =>
    {
        if (param is string indicatorName)
        {
            // The dialog receives this view model, so the settings it edits are these same
            // properties. It is shown modally and owned by the main window.
            var window = new IndicatorSettingsWindow(indicatorName, this)
            {
                Owner = Application.Current.MainWindow
            };
            window.ShowDialog();
        }
    });


    #endregion

    #region 주식 팝업

    // ── 종목명을 이용한 검색 팝업 ──
    public bool IsStockPopupOpen
    {
        get => _isStockPopupOpen;
        set { _isStockPopupOpen = value; OnPropertyChanged(); }
    }

    // ── 팝업에서 종목 선택 시 ──
    public void SelectStock(StockItem item)
    {
        // ① 최근 검색에 즉시 등록
        AddToRecentStocks(item);

        // ② 표시 이름 갱신
        StockName = item.Name;

        // ③ 팝업 닫기 
        IsStockPopupOpen = false;

        // ④ 종목 코드 변경
        StockCode = item.Code;
    }

    // ── 최근 종목 목록 가장 최신을 위까지 보이게 ──
    private void AddToRecentStocks(StockItem item)
    {
        // Codes are compared for identity, so picking a stock already in the list moves it to the
        // top instead of adding a duplicate.
        var existing = RecentStocks.FirstOrDefault(s => s.Code == item.Code);

        if (existing != null)
            RecentStocks.Remove(existing);

        // The newest pick goes to index 0 and the list is trimmed to five from the end. For
        // example, [A,B,C,D,E] after picking C becomes [C,A,B,D,E], and after picking F becomes
        // [F,A,B,C,D], dropping E.
        RecentStocks.Insert(0, item);

        while (RecentStocks.Count > 5)
            RecentStocks.RemoveAt(RecentStocks.Count - 1);
    }

    #endregion

    #region 호가 가격 선택 처리

    /// <summary>호가 뷰에서 클릭된 가격을 현재 탭 가격칸에 입력합니다.</summary>
    public ICommand HogaPriceSelectedCommand => new RelayCommand(price =>
    {
        // Parameters that are not a double are ignored. Otherwise tab 2 sends the price to the
        // correction form, tab 1 to the sell form, and any other index to the buy form.
        if (price is not double p) return;

        if (SelectedOrderTabIndex == 2) SelfCorrPrice = p;
        else if (SelectedOrderTabIndex == 1) SelfSellPrice = p;
        else SelfBuyPrice = p;
    });

    #endregion

    #region 자체 매매 로직

    // ══════════ 자체 매매(매수) ══════════

    /// <summary>매수 자동 체결가</summary>
    public bool IsBuyAutoMatchPrice
    {
        get => _isBuyAutoMatchPrice;
        set
        {
            if (_isBuyAutoMatchPrice != value)
            {
                _isBuyAutoMatchPrice = value;
                OnPropertyChanged();
            }

            // Turning auto-match on copies the current price every time, even when the flag was
            // already on. Turning it off leaves the price as it is.
            if (value) SelfBuyPrice = StockPrice;
        }
    }

    /// <summary>매수 체결가</summary>
    public double SelfBuyPrice
    {
        get => _selfBuyPrice;
        set
        {
            if (_selfBuyPrice != value)
            {
                _selfBuyPrice = value;
                OnPropertyChanged();
            }

            // The money field is recomputed even when the price did not change, so SelfBuyMoney
            // always equals volume times price. For example, 10 shares at 71,500 give 715,000.
            SelfBuyMoney = SelfBuyVolume * SelfBuyPrice;
        }
    }

    /// <summary>매수 체결량</summary>
    public double SelfBuyVolume
    {
        get => _selfBuyVolume;
        set
        {
            if (_selfBuyVolume != value)
            {
                _selfBuyVolume = value;
                OnPropertyChanged();
            }

            // A change in volume recomputes the amount the same way, so either input keeps the
            // total consistent.
            SelfBuyMoney = SelfBuyVolume * SelfBuyPrice;
        }
    }

    /// <summary>매수 주문금액</summary>
    public double SelfBuyMoney
    {
        get => _selfBuyMoney;
        set
        {
            if (_selfBuyMoney != value)
            {
                _selfBuyMoney = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsBuyMarketOrder
    {
        get => _isBuyMarketOrder;
        set
        {
            if (_isBuyMarketOrder == value) return;
            _isBuyMarketOrder = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsBuyNormalOrder));

            // A market order carries no price, so the price is set to 0, which also makes the
            // amount 0. Switching back to a limit order restores the current price only if one has
            // been received (greater than 0).
            if (value)
                SelfBuyPrice = 0;
            else if (StockPrice > 0)
                SelfBuyPrice = StockPrice;
        }
    }

    /// <summary>
    /// This is the inverse of IsBuyMarketOrder and acts as its radio-button partner. Only a true
    /// assignment is acted on, and assigning false does nothing.
    /// </summary>
    public bool IsBuyNormalOrder
    {
        get => !_isBuyMarketOrder;
        set { if (value) IsBuyMarketOrder = false; }
    }

    public ICommand SelfGetMaxCountCommand { get; }

    public ICommand SelfBuyActionCommand { get; }

    // ══════════ 자체 매매(매도) ══════════

    /// <summary>매도 자동 체결가</summary>
    public bool IsSellAutoMatchPrice
    {
        get => _isSellAutoMatchPrice;
        set
        {
            if (_isSellAutoMatchPrice != value)
            {
                _isSellAutoMatchPrice = value;
                OnPropertyChanged();
            }

            // The sell side mirrors the buy side: enabling auto-match copies the current price
            // into the sell price, which in turn recomputes the sell amount.
            if (value) SelfSellPrice = StockPrice;
        }
    }

    /// <summary>매도 체결가</summary>
    public double SelfSellPrice
    {
        get => _selfSellPrice;
        set
        {
            if (_selfSellPrice != value)
            {
                _selfSellPrice = value;
                OnPropertyChanged();
            }

            // The sell amount is kept equal to volume times price on every assignment, whether or
            // not the value changed.
            SelfSellMoney = SelfSellVolume * SelfSellPrice;
        }
    }

    /// <summary>매도 체결량</summary>
    public double SelfSellVolume
    {
        get => _selfSellVolume;
        set
        {
            if (_selfSellVolume != value)
            {
                _selfSellVolume = value;
                OnPropertyChanged();
            }

            SelfSellMoney = SelfSellVolume * SelfSellPrice;
        }
    }

    /// <summary>매도 주문금액</summary>
    public double SelfSellMoney
    {
        get => _selfSellMoney;
        set
        {
            if (_selfSellMoney != value)
            {
                _selfSellMoney = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>종목코드용</summary>
    public double SelfHoldingVolume =>
        AccountContext.MyAccountBalance.MyBalances
            .FirstOrDefault(x => x.code == StockCode)?.hasCount ?? 0;

    public bool IsSellMarketOrder
    {
        get => _isSellMarketOrder;
        set
        {
            if (_isSellMarketOrder == value) return;
            _isSellMarketOrder = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSellNormalOrder));

            // As on the buy side, a market sell clears the price to 0, and a limit sell restores
            // the current price when it is above 0.
            if (value)
                SelfSellPrice = 0;
            else if (StockPrice > 0)
                SelfSellPrice = StockPrice;
        }
    }

    /// <summary>
    /// This is the radio partner of IsSellMarketOrder. Assigning true switches to a limit order,
    /// and assigning false is ignored.
    /// </summary>
    public bool IsSellNormalOrder
    {
        get => !_isSellMarketOrder;
        set { if (value) IsSellMarketOrder = false; }
    }

    /// <summary>지정가/시장가 단일 명령</summary>
    public ICommand SelfSellActionCommand { get; }

    // ══════════ 자체 정정주문 ══════════

    public string SelfCorrOrderNo
    {
        // Holds the order number that the correction form acts on. The setter only stores it and
        // notifies the view.
        get => _selfCorrOrderNo;
        set
        {
            if (_selfCorrOrderNo != value)
            {
                _selfCorrOrderNo = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>정정 자동 체결가</summary>
    public bool IsCorrAutoMatchPrice
    {
        get => _isCorrAutoMatchPrice;
        set
        {
            if (_isCorrAutoMatchPrice != value)
            {
                _isCorrAutoMatchPrice = value;
                OnPropertyChanged();
            }

            // Enabling correction auto-match copies the current price, and the StockPrice setter
            // keeps it updated while the flag stays on.
            if (value) SelfCorrPrice = StockPrice;
        }
    }

    /// <summary>정정 체결가</summary>
    public double SelfCorrPrice
    {
        get => _selfCorrPrice;
        set
        {
            if (_selfCorrPrice != value)
            {
                _selfCorrPrice = value;
                OnPropertyChanged();
            }

            // The correction amount follows the same rule as buy and sell: it is recomputed from
            // volume times price after every price assignment.
            SelfCorrMoney = SelfCorrVolume * SelfCorrPrice;
        }
    }

    /// <summary>정정 체결량</summary>
    public double SelfCorrVolume
    {
        get => _selfCorrVolume;
        set
        {
            if (_selfCorrVolume != value)
            {
                _selfCorrVolume = value;
                OnPropertyChanged();
            }

            // A change in correction volume recomputes the amount the same way. For example, 5
            // shares corrected to 70,000 give 350,000.
            SelfCorrMoney = SelfCorrVolume * SelfCorrPrice;
        }
    }

    /// <summary>정정 주문금액</summary>
    public double SelfCorrMoney
    {
        get => _selfCorrMoney;
        set
        {
            if (_selfCorrMoney != value)
            {
                _selfCorrMoney = value;
                OnPropertyChanged();
            }
        }
    }
    #endregion

}
