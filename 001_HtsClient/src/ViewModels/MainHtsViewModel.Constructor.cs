/*
 * Sets up the main trading screen's view model in a single constructor. It stores the injected
 * services and picks domestic or overseas defaults. It builds market-filtered, sorted views over
 * the shared account, strategy and watchlist collections and hooks service, engine and collection
 * events. It then creates the child order-book and chart view models, loads the starting stock and
 * creates every UI command. Last, it starts the one-second refresh timer and a tick simulator that
 * feeds the header, order book and chart, and restores the saved watchlist with live price
 * subscriptions kept in step with later watchlist changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Models.Order;
using HtsClient.Models.Strategy;
using HtsClient.Models.Watchlist;
using HtsClient.ViewModels.Chart;
using HtsClient.ViewModels.Hoga;
using HtsClient.Services;
using HtsClient.Operations;
using HtsClient.Views;
using RenlaTix.Shared.Contracts;

namespace HtsClient.ViewModels;

/// <summary>HTS 메인 화면 ViewModel. 차트(StockChartVM), 실시간 호가(HogaVM)를 관리합니다.</summary>
public partial class MainHtsViewModel : ObservableObject
{
    /// <summary>
    /// Backing field for ChartTimeFrame. The tick simulator passes ChartTimeFrame to
    /// NormalizeCandleTime, so this starting value decides how the first ticks are grouped into
    /// candles. Minute frames use the numeric codes listed in MinuteFrameItems.
    /// </summary>
    private string _chartTimeFrame = "D";
    /// <summary>
    /// Domestic starting code, replaced by a US ticker in the constructor when IsUSA. The initial
    /// data load uses it, and the order book is marked overseas when the code contains any letter.
    /// </summary>
    private string _stockCode = "005930";
    /// <summary>
    /// Stays empty until a stock is loaded; the add-to-watchlist toast prints this field.
    /// </summary>
    private string _stockName = string.Empty;

    /// <summary>분봉 프레임 항목 목록.</summary>
    public List<TimeFrameItem> MinuteFrameItems { get; } = new List<TimeFrameItem>
    {
        new TimeFrameItem("1분", "1"),
        new TimeFrameItem("3분", "3"),
        new TimeFrameItem("5분", "5"),
        new TimeFrameItem("10분", "10"),
        new TimeFrameItem("30분", "30"),
        new TimeFrameItem("60분", "60"),
        new TimeFrameItem("90분", "90"),
        new TimeFrameItem("120분", "120")
    };

    /// <summary>
    /// Chart indicator defaults kept on this view model. The chart view model is built with a
    /// reference to this instance, so it can reach these values through the properties that wrap
    /// them.
    /// </summary>
    private bool _isMaVisible = true;
    private int _sma1Period = 5;
    private int _sma2Period = 10;
    private int _sma3Period = 20;
    private int _sma4Period = 60;
    private int _sma5Period = 120;
    private int _sma6Period = 240;
    /// <summary>
    /// Bollinger band period and width multiplier.
    /// </summary>
    private int _bollingerPeriod = 20;
    private double _bollingerMultiplier = 2.0;
    /// <summary>
    /// Parabolic SAR acceleration settings: starting factor, step and cap.
    /// </summary>
    private double _sarAf = 0.02;
    private double _sarAfStep = 0.02;
    private double _sarAfMax = 0.20;

    /// <summary>
    /// Oscillator defaults: RSI period, MACD fast/slow/signal lengths, stochastic %K/%D/smoothing
    /// and ADX period.
    /// </summary>
    private int _rsiPeriod = 14;
    private int _macdFast = 12;
    private int _macdSlow = 26;
    private int _macdSignal = 9;
    private int _stochK = 14;
    private int _stochD = 3;
    private int _stochSmooth = 3;
    private int _adxPeriod = 14;

    private int _cciPeriod = 20;                                                       // CCI 기간
    private int _cciOverboughtLevel = 100;                                              // 과매수 기준선
    private int _cciOversoldLevel = -100;                                               // 과매도 기준선
    private System.Windows.Media.Color _cciOverboughtColor = System.Windows.Media.Color.FromArgb(0xFF, 0xFF, 0x8C, 0x00); // 과매수 구간 색상 (다크 오렌지)
    private System.Windows.Media.Color _cciOversoldColor = System.Windows.Media.Color.FromArgb(0xFF, 0x42, 0xA5, 0xF5);   // 과매도 구간 색상 (파랑)
    private int _momentumPeriod = 10;                                                  // Momentum 기간
    private int _williamsRPeriod = 14;                                                 // Williams %R 기간
    private int _rocPeriod = 12;                                                       // ROC 기간
    private int _mfiPeriod = 14;                                                       // MFI 기간

    /// <summary>최근 종목 목록.</summary>
    public ObservableCollection<StockItem> RecentStocks { get; } = new ObservableCollection<StockItem>();

    /// <summary>
    /// Order number chosen for correction or cancel. NoCheCorrectCommand fills it,
    /// SelfCorrCancelCommand looks the order up by it, and a successful cancel clears it again.
    /// </summary>
    private string _selfCorrOrderNo = string.Empty;
    /// <summary>
    /// Domestic default only; the constructor overwrites it with the market-specific maximum.
    /// </summary>
    private int _portCount = PortfolioContext.DomesticPortMaxCount;

    /// <summary>종목수 목록 (1~30).</summary>
    public List<int> PortCountItems { get; } = Enumerable.Range(1, 30).ToList();

    /// <summary>
    /// Cash ratio kept as a whole percent: the ratio is multiplied by 100 and truncated, so 0.25
    /// becomes 25. CashRateItems offers 0, 5, … 100, which is 21 entries.
    /// </summary>
    private int _cashRate = (int)(PortfolioContext.DomesticCashRatio * 100);

    /// <summary>현금비중 옵션 (0~100, 5단위). XAML 바인딩용.</summary>
    public List<int> CashRateItems { get; } = Enumerable.Range(0, 21).Select(i => i * 5).ToList();

    private string _pendingUpdateLabel = string.Empty;

    /// <summary>
    /// Strategy card for the current stock. EditStrategyCommand reads its HasStrategy and StockCode
    /// to pick which strategy to edit.
    /// </summary>
    private StrategyCardViewModel _currentStrategy = new StrategyCardViewModel();
    /// <summary>자가전략 편집 가격 슬롯 컬렉션 (매수)</summary>
    public ObservableCollection<PriceSlot> EditBuySlots { get; } = new ObservableCollection<PriceSlot>();
    /// <summary>자가전략 편집 가격 슬롯 컬렉션 (손절)</summary>
    public ObservableCollection<PriceSlot> EditStopLossSlots { get; } = new ObservableCollection<PriceSlot>();
    /// <summary>자가전략 편집 가격 슬롯 컬렉션 (목표)</summary>
    public ObservableCollection<PriceSlot> EditTakeProfitSlots { get; } = new ObservableCollection<PriceSlot>();
    /// <summary>자가전략 편집 가격 슬롯 컬렉션 (매도상승 분할)</summary>
    public ObservableCollection<PriceSlot> EditSellUpSlots { get; } = new ObservableCollection<PriceSlot>();
    /// <summary>자가전략 편집 가격 슬롯 컬렉션 (매도하락 분할)</summary>
    public ObservableCollection<PriceSlot> EditSellDnSlots { get; } = new ObservableCollection<PriceSlot>();

    /// <summary>
    /// Either "매수" or "매도". Saving maps "매도" to NewBid and any other value to NewAsk, and
    /// ConvertSelfStrategyTypeCommand flips between the two.
    /// </summary>
    private string _selfStrategyType = "매수";

    /// <summary>1초 주기 화면 갱신 타이머 (포트폴리오, 추정자산, 실행 중 전략 금액).</summary>
    private readonly DispatcherTimer _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>랜덤 생성기.</summary>
    private readonly Random _random = new Random();

    /// <summary>UI 바인딩용 관심종목 표시 항목 컬렉션.</summary>
    private readonly ObservableCollection<WatchlistDisplayItem> _watchlistDisplayItems = new ObservableCollection<WatchlistDisplayItem>();

    /// <summary>관심종목 실시간 가격 콜백 (구독 해제 시 참조용).</summary>
    private readonly Dictionary<string, Action<string, StockPriceTickItem>> _watchlistPriceCallbacks = new Dictionary<string, Action<string, StockPriceTickItem>>();

    /// <summary>보유종목 실시간 가격 콜백 (구독 해제 시 참조용).</summary>
    private readonly Dictionary<string, Action<string, StockPriceTickItem>> _holdingPriceCallbacks = new Dictionary<string, Action<string, StockPriceTickItem>>();

    /// <summary>
    /// MainHtsViewModel 생성자.
    /// </summary>
    /// <param name="yuantaService">유안타 서비스 인스턴스</param>
    /// <param name="market">시장 구분</param>
    /// <param name="strategyOps">전략 작업 계약.</param>
    /// <param name="orderOps">주문 작업 계약: 미체결 취소.</param>
    public MainHtsViewModel(YuantaService yuantaService, MarketRegion market,
                            StrategyExecutionEngine? engine = null,
                            StrategyDbService? strategyDbService = null,
                            IStrategyOperations? strategyOps = null,
                            IOrderOperations? orderOps = null)
    {
        // Only the first service and the market are required. A null Engine makes the holding and
        // buy-end commands return early, and a null _orderOps sends cancels through the direct
        // service call instead of the operations contract.
        _yuantaService = yuantaService;
        Engine = engine;
        StrategyDb = strategyDbService;
        Market = market;
        _strategyOps = strategyOps;
        _orderOps = orderOps;
        // UI 바인딩 속성 _stockCode를 직접 변경하여 PropertyChanged 미발생 방지
        if (IsUSA) _stockCode = "AAPL";
        // The market-specific portfolio settings go into backing fields, not properties, so no
        // change notifications fire while the object is still being built.
        _portCount = IsUSA ? PortfolioContext.OverseasPortMaxCount : PortfolioContext.DomesticPortMaxCount;
        // Same percent conversion as the field default, using the overseas or domestic ratio; for
        // example, 0.3 gives 30.
        _cashRate = IsUSA ? (int)(PortfolioContext.OverseasCashRatio * 100) : (int)(PortfolioContext.DomesticCashRatio * 100);
        _isManualBuyAmount = IsUSA ? PortfolioContext.OverseasIsManualAmount : PortfolioContext.DomesticIsManualAmount;
        _manualBuyAmount = IsUSA ? PortfolioContext.OverseasManualAmount : PortfolioContext.DomesticManualAmount;
        // Every view below wraps a shared static collection. Its filter keeps only rows whose code
        // matches this screen's market, so a domestic screen and an overseas screen over the same
        // data show different rows.
        _myBalancesView = new ListCollectionView(AccountContext.MyAccountBalance.MyBalances);
        _myBalancesView.Filter = o => o is MyBalance b && MatchesCurrentMarket(b.code);

        _noChegyolView = new ListCollectionView(AccountContext.NoChegyolBalance);
        _noChegyolView.Filter = o => o is NoChegyolBalance b && MatchesCurrentMarket(b.code);
        // Pending orders are shown with the highest orderNo first, the same order as the filled
        // list.
        _noChegyolView.SortDescriptions.Add(
            new System.ComponentModel.SortDescription("orderNo", System.ComponentModel.ListSortDirection.Descending));

        // Filled orders, market-filtered like the lists above.
        _chegyolView = new ListCollectionView(AccountContext.ChegyolBalance);
        _chegyolView.Filter = o => o is ChegyolBalance b && MatchesCurrentMarket(b.code);
        // orderNo 역순(최신 주문이 위로)
        _chegyolView.SortDescriptions.Add(
            new System.ComponentModel.SortDescription("orderNo", System.ComponentModel.ListSortDirection.Descending));

        // Self strategies come from AllStrategies; the filter requires both the current market and
        // the Self kind.
        _selfStrategiesView = new ListCollectionView(StrategyContext.AllStrategies);
        _selfStrategiesView.Filter = o => o is StrategyItem s
            && MatchesCurrentMarket(s.StockCode)
            && s.StrategyItemKind == StrategyKind.Self;

        // System strategies come from the broadcast list rather than AllStrategies, filtered to
        // System kind and this market.
        _systemStrategiesView = new ListCollectionView(StrategyContext.BroadcastStrategies);
        _systemStrategiesView.Filter = o => o is StrategyItem s
            && MatchesCurrentMarket(s.StockCode)
            && s.StrategyItemKind == StrategyKind.System;
        // Newest broadcast strategy first, by CreatedAt.
        _systemStrategiesView.SortDescriptions.Add(
            new System.ComponentModel.SortDescription("CreatedAt", System.ComponentModel.ListSortDirection.Descending));

        // The watchlist view wraps the private display collection, which
        // RefreshWatchlistDisplayItems rebuilds from WatchlistContext.
        _watchlistView = new ListCollectionView(_watchlistDisplayItems);
        _watchlistView.Filter = o => o is WatchlistDisplayItem w && MatchesCurrentMarket(w.Code);

        // Strategy state changes are only observed when an engine was supplied.
        if (Engine != null)
            Engine.StrategyStateChanged += OnStrategyStateChanged;

        // Domestic and overseas notifications share handlers: both balance events go to
        // OnAccountBalanceLoaded and both pending-order events go to OnNoChegyolLoaded.
        _yuantaService.OrderNotified += OnOrderNotified;
        _yuantaService.AccountBalanceLoaded += OnAccountBalanceLoaded;
        _yuantaService.NoChegyolLoaded += OnNoChegyolLoaded;
        _yuantaService.OverseasBalanceLoaded += OnAccountBalanceLoaded;
        _yuantaService.OverseasNoChegyolLoaded += OnNoChegyolLoaded;
        // Loading overseas cash only refreshes the account summary.
        _yuantaService.OverseasCashLoaded += RefreshAccountSummary;

        // 보유종목 실시간 시세 구독: 보유종목이 있으면 즉시 구독 시작
        if (AccountContext.MyAccountBalance.MyBalances.Count > 0)
        {
            // Holdings already loaded at construction get live price subscriptions right away.
            SubscribeAllHoldingsRealTime();
            // 수동 모드가 아닌 경우: 종목당 자동 매수 금액 반영
            if (!IsManualBuyAmount)
            {
                // When buy amounts are not manual, the per-stock automatic amount is assigned
                // through the property, so it notifies bindings, unlike the field writes above.
                ManualBuyAmount = AutoPerStockAmount;
            }
        }

        // 전략 목록 변경 시 우측 패널 탭 갱신
        StrategyContext.AllStrategies.CollectionChanged += OnAllStrategiesChangedForRightPanelTab;
        // Both strategy lists share one handler for the right panel tab. The call that follows
        // sets the panel's initial state.
        StrategyContext.BroadcastStrategies.CollectionChanged += OnAllStrategiesChangedForRightPanelTab;
        ApplyRightPanelState(null, true);

        // Both child view models must exist before ChangedStockData runs, because the initial load
        // fills them. The chart also receives the starting code first.
        HogaVM = new HogaViewModel();
        StockChartVM = new StockChartViewModel(this);

        StockChartVM.StockCode = _stockCode;

        // 초기 종목 전체 데이터 로딩
        if (!string.IsNullOrEmpty(_stockCode))
        {
            // Letter detection decides the overseas flag: "AAPL" gives true, "005930" gives false.
            HogaVM.IsOverseas = _stockCode.Any(char.IsLetter);
            HogaVM.Summary.StockCode = _stockCode;
            ChangedStockData();
        }

        // The commands below are created inside the constructor because they capture this
        // instance's fields and services.
        SelfGetMaxCountCommand = new RelayCommand<string>(OnClickGetMaxTradeCount);
        SelfBuyActionCommand = new RelayCommand(_ => OnClickStockOrder(OrderType.Buy));
        SelfSellActionCommand = new RelayCommand(_ => OnClickStockOrder(OrderType.Sell));
        SelfCorrActionCommand = new RelayCommand(_ => OnClickStockOrder(OrderType.Revise));
        SelfCorrCancelCommand = new RelayCommand(_ =>
        {
            // With no order selected for correction, cancel does nothing.
            if (string.IsNullOrEmpty(SelfCorrOrderNo))
                return;

            // The selected order must still be in the pending list. If it was filled or removed in
            // the meantime, the command stops silently.
            var io = AccountContext.NoChegyolBalance.FirstOrDefault(x => x.orderNo == SelfCorrOrderNo);
            if (io == null)
                return;

            // 장 종료 여부에 따른 취소 가능여부 판별
            if (HtsClient.Helpers.MarketHelper.IsMarketClosed(IsUSA, ModifyCancelMarketRoute))
            {
                HtsClient.Views.AlertDialog.Show(
                    "장 시간이 종료되어 주문을 진행할 수 없습니다.",
                    "주문 불가", HtsClient.Views.AlertType.Error);
                return;
            }

            // 입력 수량 유효성 검사 (0 이하이거나 미체결 수량 이상이면 전체 잔량으로 대체)
            double cancelQty = SelfCorrVolume > 0 && SelfCorrVolume < io.micheCount
                ? SelfCorrVolume
                : io.micheCount;
            // Example: with 100 shares pending, a volume of 30 cancels 30 as a partial cancel. A
            // volume of 0, 100 or 150 cancels all 100, and isPartial is false.
            bool isPartial = cancelQty < io.micheCount;

            // OrderOps가 있으면 Operations 계약 경로 사용, 없으면 기존 _yuantaService 직접 호출 유지
            bool success;
            string message;
            // The operations contract takes an integer quantity, so cancelQty is truncated here.
            // The direct call receives the double as is, with a price of 0.
            if (_orderOps != null)
            {
                var result = _orderOps.CancelOrder(
                    new CancelOrderRequest { StockCode = io.code, OrderNo = io.orderNo, Quantity = (int)cancelQty });
                success = result.Success;
                message = result.Message;
            }
            else
            {
                (success, message) = _yuantaService.CancelOrder(io.code, io.orderNo, 0, cancelQty);
            }
            // After a partial cancel the row stays, because some quantity is still pending. A full
            // cancel removes it locally. In both cases the correction fields are cleared and a
            // fresh pending-order query is requested.
            if (success)
            {
                // 부분취소 시 미체결 항목은 즉시 제거하지 않음
                string modeStr = isPartial ? $"{cancelQty:N0}주 일부" : $"전체 {io.micheCount:N0}주";
                NotificationService.Show("주문 취소", $"[{io.codename}] {modeStr} 취소 완료", ToastType.Info);
                if (!isPartial)
                    AccountContext.NoChegyolBalance.Remove(io);
                SelfCorrOrderNo = string.Empty;
                SelfCorrVolume = 0;
                SelfCorrPrice = 0;
                // 미체결 재조회 요청
                RequestNoChegyolRefresh();
            }
            else
            {
                // 오류 팝업: 사용자가 직접 확인 가능하도록 AlertDialog 표출
                if (!string.IsNullOrEmpty(message))
                    HtsClient.Views.AlertDialog.Show(message, "취소 실패", HtsClient.Views.AlertType.Error);
            }
        });

        // Needs both a code and an engine, then asks for confirmation before DoBuyEnd.
        HoldingBuyStopCommand = new RelayCommand<MyBalance>(item =>
        {
            if (item?.code == null || Engine == null) return;
            if (!HtsClient.Views.ConfirmDialog.ShowConfirm(
                $"[{item.codename}] 종목의 매수를 종료합니다.\n\n" +
                "미체결 매수 주문이 모두 취소되며,\n" +
                "이미 체결된 보유분은 유지됩니다.\n\n" +
                "매수종료를 진행하시겠습니까?",
                "매수종료 확인"))
                return;
            Engine.DoBuyEnd(item.code);
        }, param =>
        {
            // The CanExecute check rejects anything that is not a balance row with a code.
            if (param is not MyBalance item || string.IsNullOrEmpty(item.code)) return false;
            // Enabled only when this code has an execution whose step is WaitBuy or
            // Buying; any other step, or no execution, disables the command.
            var exec = StrategyContext.GetExecution(item.code);
            return exec != null
                && exec.Step is StrategyStep.WaitBuy or StrategyStep.Buying;
        });

        // Same guards and confirmation as buy-stop. It then calls InitializeCurrent to reset the
        // running strategy for the code.
        HoldingResetStrategyCommand = new RelayCommand<MyBalance>(item =>
        {
            if (item?.code == null || Engine == null) return;
            if (!HtsClient.Views.ConfirmDialog.ShowConfirm(
                $"[{item.codename}] 종목의 전략을 초기화합니다.\n\n" +
                "현재 실행 중인 전략 상태가 모두 초기화되며,\n" +
                "진행 중인 주문 감시가 중단됩니다.\n\n" +
                "※ 이미 체결된 주문은 취소되지 않습니다.\n\n" +
                "전략초기화를 진행하시겠습니까?",
                "전략초기화 확인"))
                return;
            Engine.InitializeCurrent(item.code);
        });

        // Same guards; after confirmation DoAllSell closes the whole position for the code.
        HoldingLiquidateCommand = new RelayCommand<MyBalance>(item =>
        {
            if (item?.code == null || Engine == null) return;
            if (!HtsClient.Views.ConfirmDialog.ShowConfirm(
                $"[{item.codename}] 종목을 전량 청산합니다.\n\n" +
                $"보유 수량 전체를 시장가로 매도하며,\n" +
                $"해당 종목의 전략이 종료됩니다.\n\n" +
                "※ 주의: 시장가 매도는 즉시 체결되며\n" +
                "취소할 수 없습니다.\n\n" +
                "청산을 진행하시겠습니까?",
                "청산 확인"))
                return;
            Engine.DoAllSell(item.code);
        });

        // 구독종료: 감시 구독 상태인 시스템전략의 구독 해제
        UnsubscribeWatchCommand = new RelayCommand<MyBalance>(item =>
        {
            // A row without a code is ignored.
            if (item?.code == null) return;
            // Only a system strategy in the Subscribed or AlertFired state can be unsubscribed. When
            // none matches, the command returns before asking the user.
            var strategy = StrategyContext.AllStrategies.FirstOrDefault(s =>
                s.StockCode == item.code
                && s.StrategyItemKind == StrategyKind.System
                && (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));
            // With no subscribed or alerted system strategy for the code, the command returns
            // before asking.
            if (strategy == null) return;
            if (!HtsClient.Views.ConfirmDialog.ShowConfirm(
                $"[{item.codename}] 종목의 감시 구독을 종료합니다.\n\n" +
                "더 이상 감시 알림이 발송되지 않습니다.\n\n" +
                "구독을 종료하시겠습니까?",
                "구독 종료 확인"))
                return;

            // The alert service is told first (it is skipped when there is no current instance).
            // Then the strategy drops back to Published, with its subscribe time and
            // pending-update flag cleared.
            Services.StrategyWatchAlertService.Current?.OnStrategyUnsubscribed(strategy);
            strategy.Status = StrategyStatus.Published;
            strategy.SubscribedAt = null;
            strategy.HasPendingUpdate = false;

            // Every slot in all five slot lists has its AlertFiredAt cleared, so none stays marked
            // as fired after unsubscribing.
            foreach (var slot in strategy.BuySlots
                .Concat(strategy.StopLossSlots)
                .Concat(strategy.TakeProfitSlots)
                .Concat(strategy.SellUpSlots)
                .Concat(strategy.SellDnSlots))
                slot.AlertFiredAt = null;

            // The broadcast-list entry with the same StrategyId gets the same reset, so the system
            // strategy view shows Published as well.
            var broadcast = StrategyContext.BroadcastStrategies
                .FirstOrDefault(s => s.StrategyId == strategy.StrategyId);
            if (broadcast != null)
            {
                broadcast.Status = StrategyStatus.Published;
                broadcast.SubscribedAt = null;
                broadcast.HasPendingUpdate = false;
            }

            // All strategies are saved to storage. Then the row's subscribed flag is cleared and
            // the strategy card is refreshed.
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            item.IsSystemSubscribed = false;
            RefreshCurrentStrategy();
        });

        // The commands below delegate to handlers; system strategies use the same execute handler
        // as self strategies.
        CreateSelfStrategyCommand = new RelayCommand(_ => OnCreateSelfStrategy());
        ExecuteSelfStrategyCommand = new RelayCommand<StrategyItem>(OnExecuteSelfStrategy);
        StopSelfStrategyCommand = new RelayCommand<StrategyItem>(OnStopSelfStrategy);
        // Same buy-end flow as the holding command, but keyed by the strategy's StockCode and
        // without a CanExecute check.
        BuyEndSelfStrategyCommand = new RelayCommand<StrategyItem>(item =>
        {
            if (item?.StockCode == null || Engine == null) return;
            if (!HtsClient.Views.ConfirmDialog.ShowConfirm(
                $"[{item.StockName}] 종목의 매수를 종료합니다.\n\n" +
                "미체결 매수 주문이 모두 취소되며,\n" +
                "이미 체결된 보유분은 유지됩니다.\n\n" +
                "매수종료를 진행하시겠습니까?",
                "매수종료 확인"))
                return;
            Engine.DoBuyEnd(item.StockCode);
        });
        DeleteSelfStrategyCommand = new RelayCommand<StrategyItem>(OnDeleteSelfStrategy);
        ExecuteSystemStrategyCommand = new RelayCommand<StrategyItem>(OnExecuteSelfStrategy);
        StopSystemStrategyCommand = new RelayCommand<StrategyItem>(OnStopSystemStrategy);
        DeleteSystemStrategyCommand = new RelayCommand<StrategyItem>(OnDeleteSystemStrategy);
        UnsubscribeSystemStrategyCommand = new RelayCommand<StrategyItem>(OnUnsubscribeSystemStrategy);
        SaveWatchAlertCommand = new RelayCommand<StrategyItem>(item => OnSaveWatchAlert(item, false));
        ActivateWatchAlertCommand = new RelayCommand(_ => OnActivateWatchAlert());
        AdminBypassSubscribeCommand = new RelayCommand(_ => OnAdminBypassSubscribe());
        ApplyPendingUpdateCommand = new RelayCommand<StrategyItem>(OnApplyPendingUpdate);
        RejectPendingUpdateCommand = new RelayCommand<StrategyItem>(OnRejectPendingUpdate);

        // One command both enters and leaves edit mode by flipping IsEditingStrategy.
        EditStrategyCommand = new RelayCommand(_ =>
        {
            IsEditingStrategy = !IsEditingStrategy;

            // On entering edit mode, the strategy matching the card's stock is selected, looking
            // in self strategies first and then in system strategies.
            if (IsEditingStrategy && CurrentStrategy.HasStrategy && !string.IsNullOrEmpty(CurrentStrategy.StockCode))
            {
                var matchedStrategy = StrategyContext.SelfStrategies
                    .FirstOrDefault(s => s.StockCode == CurrentStrategy.StockCode) ??
                    StrategyContext.SystemStrategies
                    .FirstOrDefault(s => s.StockCode == CurrentStrategy.StockCode);
                if (matchedStrategy != null)
                {
                    SelectedSelfStrategy = matchedStrategy;
                }
            }

            // Slots are loaded first and then locked against the running execution, so locked
            // slots cannot be removed by the remove commands.
            if (IsEditingStrategy && _selectedSelfStrategy != null)
            {
                LoadEditSlots();

                var execution = StrategyContext.GetExecutionById(_selectedSelfStrategy.StrategyId);
                if (execution != null && execution.IsRunning)
                {
                    // A running sell strategy locks its filled sell-up and sell-down slots. A
                    // running buy strategy locks its buy and take-profit slots as described.
                    if (execution.IsSellStrategy)
                    {
                        LockFilledSlots(EditSellUpSlots, execution.SellUpSlots);
                        LockFilledSlots(EditSellDnSlots, execution.SellDnSlots);
                    }
                    else
                    {
                        // For a buy strategy at or past BuyEnd, every buy slot is locked.
                        // Before that, only the filled buy slots are locked.
                        if (execution.Step >= StrategyStep.BuyEnd)
                        {
                            foreach (var slot in EditBuySlots)
                                slot.IsLocked = true;
                        }
                        else
                        {
                            LockFilledSlots(EditBuySlots, execution.BuySlots);
                        }
                        LockFilledSlots(EditTakeProfitSlots, execution.TakeProfitSlots);
                    }
                    // Filled stop-loss slots are locked for both buy and sell strategies.
                    LockFilledSlots(EditStopLossSlots, execution.StopLossSlots);
                }
            }
            // HasLockedBuySlots is raised after locking and again after clearing on exit, so
            // bindings see both states.
            OnPropertyChanged(nameof(HasLockedBuySlots));

            // Leaving edit mode discards the edit slot collections.
            if (!IsEditingStrategy)
            {
                ClearEditSlots();
            }
            OnPropertyChanged(nameof(HasLockedBuySlots));
        });

        SaveStrategyEditsCommand = new RelayCommand(_ =>
        {
            // Edits are first copied onto a throwaway item and validated there. A validation error
            // leaves edit mode on and the selected strategy untouched.
            if (_selectedSelfStrategy != null)
            {
                var tempItem = new StrategyItem
                {
                    BidAsk = SelfStrategyType == "매도" ? StrategyBidAsk.NewBid : StrategyBidAsk.NewAsk
                };
                ApplyEditSlots(tempItem.BuySlots, EditBuySlots);
                ApplyEditSlots(tempItem.StopLossSlots, EditStopLossSlots);
                ApplyEditSlots(tempItem.TakeProfitSlots, EditTakeProfitSlots);
                ApplyEditSlots(tempItem.SellUpSlots, EditSellUpSlots);
                ApplyEditSlots(tempItem.SellDnSlots, EditSellDnSlots);

                if (!ValidateStrategySlots(tempItem, out string errorReason))
                {
                    HtsClient.Views.AlertDialog.Show(errorReason, "가격 검증 오류", HtsClient.Views.AlertType.Warning);
                    return;
                }
            }

            // When the strategy is running, the user must confirm re-running it with the new
            // settings. Declining discards the edits and leaves edit mode without saving.
            if (_selectedSelfStrategy != null && Engine != null)
            {
                var execution = StrategyContext.GetExecutionById(_selectedSelfStrategy.StrategyId);
                if (execution != null && execution.IsRunning)
                {
                    bool proceed = HtsClient.Views.ConfirmDialog.ShowConfirm(
                        "변경된 주문 설정이 적용됩니다.\n\n" +
                        "해당 조건으로 예약주문을 다시 실행하시겠습니까?\n\n" +
                        "※ 자가전략은 KRX 정규장 운영 시간에 한해 KRX 시장에만 적용됩니다.\n\n" +
                        "※ 자가전략의 생성 및 실행에 따른 최종 투자 판단과 손익에 대한 모든 책임은 사용자 본인에게 있습니다.",
                        "자가전략 실행 안내", "저장 후 실행");

                    if (!proceed)
                    {
                        ClearEditSlots();
                        IsEditingStrategy = false;
                        return;
                    }
                }
            }

            // From here the save goes through: edit mode ends and the slots are written into the
            // selected strategy.
            IsEditingStrategy = false;
            if (_selectedSelfStrategy != null)
            {
                ApplyEditSlotsToStrategy();
                // A feasibility problem only shows a warning; saving continues.
                var feasibility = ValidateStrategyFeasibility(_selectedSelfStrategy);
                if (!string.IsNullOrEmpty(feasibility))
                {
                    HtsClient.Views.AlertDialog.Show(
                        $"{_selectedSelfStrategy.StockName} 전략 저장 경고\n\n{feasibility}",
                        "전략 경고", HtsClient.Views.AlertType.Warning);
                }
                if (SelfStrategyType == "매도")
                {
                    // "매도" maps to NewBid and anything else to NewAsk. isSellType below treats
                    // NewBid and ModBid as sell.
                    _selectedSelfStrategy.BidAsk = StrategyBidAsk.NewBid;
                }
                else
                {
                    _selectedSelfStrategy.BidAsk = StrategyBidAsk.NewAsk;
                }

                bool isSellType = _selectedSelfStrategy.BidAsk is StrategyBidAsk.NewBid or StrategyBidAsk.ModBid;

                // A running execution takes the edited slots right away through ApplySlotEdits.
                if (Engine != null)
                {
                    var execution = StrategyContext.GetExecutionById(_selectedSelfStrategy.StrategyId);
                    if (execution != null && execution.IsRunning)
                    {
                        Engine.ApplySlotEdits(_selectedSelfStrategy);
                    }
                }

                // A buy execution that has reached BuyEnd is converted into a sell execution when
                // the strategy is now a sell type. Only slots with a price above zero or a market
                // flag are passed on; for example, three sell-up slots with one at price 0 and not
                // market pass two. No stop slots pass null.
                if (isSellType && Engine != null)
                {
                    var execAfter = StrategyContext.GetExecutionById(_selectedSelfStrategy.StrategyId);
                    if (execAfter != null && !execAfter.IsSellStrategy && execAfter.Step == StrategyStep.BuyEnd)
                    {
                        var sellUp = _selectedSelfStrategy.SellUpSlots.Where(s => s.Price > 0 || s.IsMarket)
                            .Select(s => ExecutionSlot.FromPriceSlot(s, SplitType.SellUpSplit)).ToList();
                        var sellDn = _selectedSelfStrategy.SellDnSlots.Where(s => s.Price > 0 || s.IsMarket)
                            .Select(s => ExecutionSlot.FromPriceSlot(s, SplitType.SellDnSplit)).ToList();
                        var stop = _selectedSelfStrategy.StopLossSlots.Where(s => s.Price > 0 || s.IsMarket)
                            .Select(s => ExecutionSlot.FromPriceSlot(s, SplitType.Stop)).ToList();
                        var (converted, convertMessage) = Engine.ConvertToSellStrategy(
                            execAfter.StockCode, sellUp, sellDn, stop.Count > 0 ? stop : null);
                        // 전환 실패: 알리고, 실행 중인 매수 전략과 맞게 매수로 저장
                        if (!converted)
                        {
                            HtsClient.Views.AlertDialog.Show(convertMessage, "매도 전환 실패", HtsClient.Views.AlertType.Warning);
                            _selectedSelfStrategy.BidAsk = StrategyBidAsk.NewAsk;
                            SelfStrategyType = "매수";
                        }
                    }
                }

                // The execution is read again because conversion may have changed it. The
                // order-level display is then loaded from the running execution's slots, or from
                // the strategy's price slots when nothing is running, with sell or buy layout as
                // the type requires.
                var finalExec = StrategyContext.GetExecutionById(_selectedSelfStrategy.StrategyId);
                if (finalExec != null && finalExec.IsRunning)
                {
                    if (finalExec.IsSellStrategy)
                        OrderLevelContext.LoadFromExecutionSlots(
                            finalExec.SellUpSlots, finalExec.StopLossSlots, finalExec.SellDnSlots, true);
                    else
                        OrderLevelContext.LoadFromExecutionSlots(
                            finalExec.BuySlots, finalExec.StopLossSlots, finalExec.TakeProfitSlots);
                }
                else if (isSellType)
                {
                    OrderLevelContext.LoadSellFromPriceSlots(
                        _selectedSelfStrategy.SellUpSlots,
                        _selectedSelfStrategy.StopLossSlots,
                        _selectedSelfStrategy.SellDnSlots,
                        false);
                }
                else
                {
                    OrderLevelContext.LoadFromPriceSlots(
                        _selectedSelfStrategy.BuySlots,
                        _selectedSelfStrategy.StopLossSlots,
                        _selectedSelfStrategy.TakeProfitSlots,
                        false);
                }

                // Slot summaries are refreshed and every strategy is saved, whichever display
                // branch ran.
                _selectedSelfStrategy.NotifySlotSummaryChanged();
                StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            }
        });

        // Switching a slot to market zeroes its price. Switching back leaves the price at 0 for
        // the user to fill in.
        ToggleMarketCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot)
            {
                slot.IsMarket = !slot.IsMarket;
                if (slot.IsMarket)
                {
                    slot.Price = 0;
                }
            }
        });

        // A price between 0 and 100 is read as a percent from the current price, and conversion
        // needs a nonzero sign and a positive current price. Example: current 50,000, input 3,
        // sign -1 gives 50,000 × 0.97 = 48,500, which is then rounded to the market's price unit.
        PercentConvertCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot && slot.Price > 0 && slot.Price < 100 && slot.PercentSign != 0 && StockPrice > 0)
            {
                // 해외: 소수점 2자리 이상 % 입력은 변환하지 않음
                if (IsUSA && GetDecimalPlaces(slot.Price) >= 2) return;

                double targetPrice = StockPrice * (1.0 + (slot.PercentSign * slot.Price) / 100.0);

                slot.Price = MarketHelper.RoundToHogaUnit(targetPrice, IsUSA);
            }
        });

        // A new buy slot gets the next index and a negative sign, so a percent input converts to a
        // price below the current price.
        AddBuySlotCommand = new RelayCommand(_ =>
        {
            EditBuySlots.Add(new PriceSlot { Index = EditBuySlots.Count + 1, PercentSign = -1 });
        });
        // Locked slots cannot be removed. After a removal the remaining slots are renumbered, so
        // indexes stay consecutive from 1.
        RemoveBuySlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot && !slot.IsLocked)
            {
                EditBuySlots.Remove(slot);
                ReIndexSlots(EditBuySlots);
            }
        });

        // Stop-loss slots also default to a negative sign; the take-profit and sell-up slots below
        // use positive signs and sell-down slots negative ones.
        AddStopLossSlotCommand = new RelayCommand(_ => EditStopLossSlots.Add(new PriceSlot { Index = EditStopLossSlots.Count + 1, PercentSign = -1 }));
        RemoveStopLossSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot && !slot.IsLocked)
            {
                EditStopLossSlots.Remove(slot);
                ReIndexSlots(EditStopLossSlots);
            }
        });

        AddTakeProfitSlotCommand = new RelayCommand(_ =>
        {
            EditTakeProfitSlots.Add(new PriceSlot { Index = EditTakeProfitSlots.Count + 1, PercentSign = 1 });
        });
        RemoveTakeProfitSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot && !slot.IsLocked)
            {
                EditTakeProfitSlots.Remove(slot);
                ReIndexSlots(EditTakeProfitSlots);
            }
        });

        // The convert command does nothing when no strategy is selected.
        ConvertSelfStrategyTypeCommand = new RelayCommand(_ =>
        {
            if (_selectedSelfStrategy == null) return;

            if (SelfStrategyType == "매수")
            {
                // Buy-to-sell is allowed only when CanConvertToSell holds. It clears the buy and
                // take-profit slots and seeds three sell-up and three sell-down slots if those
                // lists are empty.
                if (!CanConvertToSell)
                    return;
                SelfStrategyType = "매도";
                EditBuySlots.Clear();
                EditTakeProfitSlots.Clear();

                if (EditSellUpSlots.Count == 0)
                {
                    EditSellUpSlots.Add(new PriceSlot { Index = 1, PercentSign = 1 });
                    EditSellUpSlots.Add(new PriceSlot { Index = 2, PercentSign = 1 });
                    EditSellUpSlots.Add(new PriceSlot { Index = 3, PercentSign = 1 });
                }
                if (EditSellDnSlots.Count == 0)
                {
                    EditSellDnSlots.Add(new PriceSlot { Index = 1, PercentSign = -1 });
                    EditSellDnSlots.Add(new PriceSlot { Index = 2, PercentSign = -1 });
                    EditSellDnSlots.Add(new PriceSlot { Index = 3, PercentSign = -1 });
                }
            }
            else
            {
                // Sell-to-buy clears the sell slots and, if needed, seeds a market buy slot, a
                // limit buy slot and one take-profit slot. Stop-loss slots are kept in both
                // directions.
                SelfStrategyType = "매수";
                EditSellUpSlots.Clear();
                EditSellDnSlots.Clear();

                if (EditBuySlots.Count == 0)
                {
                    EditBuySlots.Add(new PriceSlot { Index = 1, PercentSign = -1, IsMarket = true, Price = 0 });
                    EditBuySlots.Add(new PriceSlot { Index = 2, PercentSign = -1, IsMarket = false, Price = 0 });
                }
                if (EditTakeProfitSlots.Count == 0)
                {
                    EditTakeProfitSlots.Add(new PriceSlot { Index = 1, PercentSign = 1, Price = 0 });
                }
            }
        });

        AddSellUpSlotCommand = new RelayCommand(_ => EditSellUpSlots.Add(new PriceSlot { Index = EditSellUpSlots.Count + 1, PercentSign = 1 }));
        RemoveSellUpSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot && !slot.IsLocked)
            {
                EditSellUpSlots.Remove(slot);
                ReIndexSlots(EditSellUpSlots);
            }
        });

        AddSellDnSlotCommand = new RelayCommand(_ => EditSellDnSlots.Add(new PriceSlot { Index = EditSellDnSlots.Count + 1, PercentSign = -1 }));
        RemoveSellDnSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot && !slot.IsLocked)
            {
                EditSellDnSlots.Remove(slot);
                ReIndexSlots(EditSellDnSlots);
            }
        });

        // Copies the pending order into the correction fields and switches the order panel to its
        // third tab (index 2).
        NoCheCorrectCommand = new RelayCommand<NoChegyolBalance>(io =>
        {
            if (io == null) return;
            SelfCorrOrderNo = io.orderNo;
            SelfCorrPrice = io.orderPrice;
            SelfCorrVolume = io.micheCount;
            SelectedOrderTabIndex = 2;
        });

        // Unlike the correction-panel cancel, this cancels the order's entire remaining quantity.
        NocheCancelCommand = new RelayCommand<NoChegyolBalance>(io =>
        {
            if (io == null) return;

            // 장 종료 여부에 따른 취소 가능여부 판별
            if (HtsClient.Helpers.MarketHelper.IsMarketClosed(IsUSA, ModifyCancelMarketRoute))
            {
                HtsClient.Views.AlertDialog.Show(
                    "장 시간이 종료되어 주문을 진행할 수 없습니다.",
                    "주문 불가", HtsClient.Views.AlertType.Error);
                return;
            }

            bool success;
            string message;
            if (_orderOps != null)
            {
                var result = _orderOps.CancelOrder(
                    new CancelOrderRequest { StockCode = io.code, OrderNo = io.orderNo, Quantity = (int)io.micheCount });
                success = result.Success;
                message = result.Message;
            }
            else
            {
                (success, message) = _yuantaService.CancelOrder(io.code, io.orderNo, 0, io.micheCount);
            }

            // On success the row is removed locally right away; on failure a non-empty message is
            // shown.
            if (success)
            {
                AccountContext.NoChegyolBalance.Remove(io);
            }
            else
            {
                // 취소 실패 시 오류 팝업 표출
                if (!string.IsNullOrEmpty(message))
                    HtsClient.Views.AlertDialog.Show(message, "취소 실패", HtsClient.Views.AlertType.Error);
            }
        });

        AddToWatchlistCommand = new RelayCommand<string>(code =>
        {
            if (string.IsNullOrEmpty(code)) return;
            // Add returns false both when the list is full and in other rejected cases. Only the
            // full case shows a warning; any other rejection returns silently.
            if (!WatchlistContext.Add(code))
            {
                if (WatchlistContext.Codes.Count >= WatchlistContext.MaxCount)
                    AlertDialog.Show("관심종목은 최대 10개까지 등록할 수 있습니다.", "관심종목", AlertType.Warning);
                return;
            }
            // The list is saved and IsInWatchlist is refreshed only after a successful add. The
            // toast uses the screen's current stock name.
            StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
            OnPropertyChanged(nameof(IsInWatchlist));

            NotificationService.Show("관심종목 추가", $"{_stockName} 관심종목에 추가되었습니다", ToastType.Success);
        });

        RemoveFromWatchlistCommand = new RelayCommand<string>(code =>
        {
            if (string.IsNullOrEmpty(code)) return;
            // Removal is saved and notified whatever Remove returned.
            WatchlistContext.Remove(code);
            StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
            OnPropertyChanged(nameof(IsInWatchlist));
        });

        ApplyPortSettingCommand = new RelayCommand(_ => OnApplyPortSetting());

        // The donut starts with zero used money. Pending and available amounts come in USD or won
        // by market, and available is clamped at 0, so -1,000 shows as 0.
        double avail = IsUSA ? PortfolioContext.UsdAvailableMoney : PortfolioContext.AvailableMoney;
        _portfolioSegments = new ObservableCollection<PortfolioDonutItem>
        {
            new PortfolioDonutItem { Title = "사용완료", Color = Color.FromRgb(0xD9, 0x3B, 0x4A), Value = 0, IsUSA = IsUSA },
            new PortfolioDonutItem { Title = "대기자금", Color = Color.FromRgb(0x25, 0x63, 0xC8), Value = IsUSA ? PortfolioContext.UsdPendingMoney : PortfolioContext.PendingMoney, IsUSA = IsUSA },
            new PortfolioDonutItem { Title = "매수가능", Color = Color.FromRgb(0xEA, 0xEA, 0xEA), Value = Math.Max(0, avail), IsUSA = IsUSA }
        };

        // Runs once the commands and slot collections exist, followed by order-level context
        // setup.
        RefreshCurrentStrategy();
        OrderLevelContext.Initialize();

        // The one-second refresh timer starts together with the view model.
        _refreshTimer.Tick += OnRefreshTimerTick;
        // DispatcherTimer raises Tick on the dispatcher's thread, so the handler may touch bound
        // properties directly.
        _refreshTimer.Start();

        // 틱 수신 시뮬레이터
        _simulator = new ChartRealtimeSimulator(tick =>
        {
            // 1. 상단바
            StockPrice = tick.Close;
            // Each simulated tick updates the header, the order book and the chart, in that order.
            StockDiff = tick.Diff;
            StockRate = tick.Rate;

            // 2. 호가창
            HogaVM.UpdateStockPrice(tick);
            // The trade volume is passed as an absolute value and its sign becomes the third
            // argument: NowVol -30 gives 30 and false.
            HogaVM.PushTrade(tick.Close, Math.Abs(tick.NowVol), tick.NowVol > 0);

            // 3. 차트 — 봉 시간 정규화 후 부분 갱신
            tick.DateTime = NormalizeCandleTime(tick.DateTime, ChartTimeFrame);
            // The tick's DateTime is overwritten with the normalized candle time before the
            // chart's partial update, so the chart updates the candle for that frame.
            StockChartVM.OnPartialUpdateTicks(tick);
        });

        // 관심종목 시작 시 로드 (저장된 등록 시각 복원)
        var wlItems = StrategyStorageService.LoadWatchlist();
        // Every code is added first, and the saved AddedAt times and buy info are put back in a
        // second pass, once the context entries exist.
        foreach (var saved in wlItems)
            WatchlistContext.Add(saved.Code);
        // The second pass restores saved AddedAt and buy data onto the context entries by code.
        // Codes that Add did not keep are skipped.
        foreach (var saved in wlItems)
        {
            var ctx = WatchlistContext.Codes.FirstOrDefault(c => c.Code == saved.Code);
            if (ctx != null) { ctx.AddedAt = saved.AddedAt; ctx.BuyPrice = saved.BuyPrice; ctx.BuyQty = saved.BuyQty; }
        }
        // The display list is built once after restoring, not per added code.
        RefreshWatchlistDisplayItems();

        // 저장된 관심종목 전체 실시간 시세 구독
        foreach (var wl in WatchlistContext.Codes.ToList())
        {
            // The collection-changed handler is attached only after the restore, so the initial
            // adds do not subscribe; this loop does it instead, iterating over a ToList snapshot.
            SubscribeWatchlistPrice(wl.Code);
        }

        // 관심종목 변경 시 실시간 시세 구독 갱신
        WatchlistContext.Codes.CollectionChanged += (_, e) =>
        {
            // 실시간 시세 구독 해제 (삭제된 항목)
            if (e.OldItems != null)
            {
                // Removed codes are unsubscribed before the display list is rebuilt. A Reset
                // notification carries no OldItems or NewItems, so it only rebuilds the list.
                foreach (WatchlistCode wl in e.OldItems)
                    UnsubscribeWatchlistPrice(wl.Code);
            }
            // The display list and IsInWatchlist are refreshed for every change action.
            RefreshWatchlistDisplayItems();
            OnPropertyChanged(nameof(IsInWatchlist));

            // 실시간 시세 구독 시작 (추가된 항목)
            if (e.NewItems != null)
            {
                // Newly added codes start live price subscriptions.
                foreach (WatchlistCode wl in e.NewItems)
                    SubscribeWatchlistPrice(wl.Code);
            }
        };

        // 새 전략 수신 시 알림 표시 및 선택된 전략 패널 갱신
        StrategyContext.BroadcastStrategies.CollectionChanged += (_, e) =>
        {
            // Add and Replace notifications can raise the new-system-strategy badge.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems.OfType<StrategyItem>())
                    {
                        // Only System-kind items of this screen's market flagged IsNew in the
                        // broadcast list set HasNewSystemStrategy.
                        if (item.StrategyItemKind == StrategyKind.System && item.IsNew && MatchesCurrentMarket(item.StockCode))
                            HasNewSystemStrategy = true;
                    }
                }
            }

            // A replaced broadcast strategy redraws the system strategy panel only when the bottom
            // tab index is 3 and the selected system strategy has the same stock code.
            if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                // A Replace notification always carries NewItems, hence the null-forgiving
                // operator.
                foreach (StrategyItem newStrat in e.NewItems!)
                {
                    if (SelectedBottomTabIndex == 3)
                    {
                        if (SelectedSystemStrategy?.StockCode == newStrat.StockCode)
                        {
                            // The loop item is copied and the redraw is queued with BeginInvoke,
                            // so it runs after the current collection notification finishes.
                            var captured = newStrat;
                            System.Windows.Application.Current!.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                ApplySystemStrategyPanel(captured, true);
                            }));
                        }
                    }
                }
            }
        };

        // Strategies added or replaced with a pending update flag their matching holding row by
        // stock code; this handler only sets the flag, never clears it.
        StrategyContext.AllStrategies.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems.OfType<StrategyItem>())
                    {
                        if (item.HasPendingUpdate)
                        {
                            var info = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == item.StockCode);
                            if (info != null)
                                info.HasPendingUpdate = true;
                        }
                    }
                }
            }
        };
    }
}
