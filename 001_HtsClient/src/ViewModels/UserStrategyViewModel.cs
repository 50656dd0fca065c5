/*
 * Backs the strategy screen of a WPF trading client. StrategyCardViewModel turns one stock's
 * strategy kind and its allocated and purchased amounts into display text, a badge colour and a
 * progress percentage. UserStrategyViewModel exposes shared collections and portfolio settings
 * held in static contexts, and routes user commands to the execution engine, modal dialogs, a
 * database service and local storage. Portfolio setters write straight into PortfolioContext and
 * then re-announce every delegated portfolio value. Subscription and version commands change a
 * StrategyItem in place and then persist the whole strategy list.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models.Account;
using HtsClient.Models.Strategy;
using HtsClient.Services;
using HtsClient.Views;

namespace HtsClient.ViewModels
{
    /// <summary>
    /// Display state for one strategy card. Each setter returns early on an unchanged value and
    /// otherwise notifies both itself and every computed property that reads it, because computed
    /// properties have no backing fields of their own.
    /// </summary>
    public class StrategyCardViewModel : ObservableObject
    {
        StrategyKind _strategyKind;
        double _allocatedAmount;
        double _purchasedAmount;
        string _stockName = string.Empty;
        public string StockName { get => _stockName; set { if (_stockName == value) return; _stockName = value; OnPropertyChanged(nameof(StockName)); } }

        string _createdAtText = string.Empty;
        public string CreatedAtText { get => _createdAtText; set { if (_createdAtText == value) return; _createdAtText = value; OnPropertyChanged(nameof(CreatedAtText)); } }

        string _stockCode = string.Empty;
        /// <summary>
        /// IsOverseas and both amount texts read the code, so they are re-announced here even
        /// though the amounts did not change.
        /// </summary>
        public string StockCode { get => _stockCode; set { if (_stockCode == value) return; _stockCode = value; OnPropertyChanged(nameof(StockCode)); OnPropertyChanged(nameof(IsOverseas)); OnPropertyChanged(nameof(PurchasedAmountText)); OnPropertyChanged(nameof(AllocatedAmountText)); } }

        /// <summary>
        /// A code counts as overseas when it contains at least one letter: "005930" gives false,
        /// "AAPL" gives true, and an empty code gives false.
        /// </summary>
        public bool IsOverseas => _stockCode.Length > 0 && _stockCode.Any(char.IsLetter);

        public StrategyKind StrategyKind
        {
            get => _strategyKind;
            set
            {
                if (_strategyKind == value) return;
                _strategyKind = value;
                OnPropertyChanged(nameof(StrategyKind));
                OnPropertyChanged(nameof(StrategyTypeText));
                OnPropertyChanged(nameof(BadgeBrush));
                OnPropertyChanged(nameof(HasStrategy));
                OnPropertyChanged(nameof(IsSystem));
            }
        }

        public bool IsSystem => StrategyKind == StrategyKind.System;

        /// <summary>
        /// double.Equals treats NaN as equal to NaN, so repeated NaN assignments are also skipped;
        /// both amount setters refresh the progress value and text as well as their own text.
        /// </summary>
        public double AllocatedAmount { get => _allocatedAmount; set { if (_allocatedAmount.Equals(value)) return; _allocatedAmount = value; OnPropertyChanged(nameof(AllocatedAmount)); OnPropertyChanged(nameof(AllocatedAmountText)); OnPropertyChanged(nameof(ProgressValue)); OnPropertyChanged(nameof(ProgressText)); } }
        public double PurchasedAmount { get => _purchasedAmount; set { if (_purchasedAmount.Equals(value)) return; _purchasedAmount = value; OnPropertyChanged(nameof(PurchasedAmount)); OnPropertyChanged(nameof(PurchasedAmountText)); OnPropertyChanged(nameof(ProgressValue)); OnPropertyChanged(nameof(ProgressText)); } }

        public bool HasStrategy => StrategyKind != StrategyKind.None;

        /// <summary>
        /// Share of the allocation already bought, capped at 100. Allocated 1,000,000 with
        /// purchased 250,000 gives 25, and purchased 1,200,000 gives 100. An allocation of zero or
        /// less gives 0, so no division happens.
        /// </summary>
        public double ProgressValue => AllocatedAmount > 0 ? Math.Min(PurchasedAmount / AllocatedAmount * 100, 100) : 0;

        /// <summary>
        /// F0 rounds to a whole number, so 33.3 shows as "33%".
        /// </summary>
        public string ProgressText => $"{ProgressValue:F0}%";

        /// <summary>
        /// Overseas amounts get a dollar sign and two decimals ("$1,234.50"). Domestic ones are
        /// whole numbers with the won suffix ("1,234,567원").
        /// </summary>
        public string PurchasedAmountText => IsOverseas ? $"${PurchasedAmount:#,0.00}" : $"{PurchasedAmount:#,0}원";
        public string AllocatedAmountText => IsOverseas ? $"${AllocatedAmount:#,0.00}" : $"{AllocatedAmount:#,0}원";

        /// <summary>
        /// Any kind other than System or Self, including None, shows the no-strategy label.
        /// </summary>
        public string StrategyTypeText => StrategyKind switch
        {
            StrategyKind.System => "시스템전략",
            StrategyKind.Self => "자가전략",
            _ => "전략없음"
        };

        /// <summary>
        /// Each read builds a new brush: blue for System, green for Self and grey for anything
        /// else.
        /// </summary>
        public System.Windows.Media.SolidColorBrush BadgeBrush => StrategyKind switch
        {
            StrategyKind.System => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x63, 0xC8)),
            StrategyKind.Self => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)),
            _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x71, 0x71, 0x7A))
        };
    }

    /// <summary>
    /// Works against the static StrategyContext, AccountContext and PortfolioContext. Its own state
    /// is limited to the two selections, the IsUSA flag and the engine and database service given
    /// to the constructor.
    /// </summary>
    public class UserStrategyViewModel : ObservableObject
    {
        readonly StrategyExecutionEngine _engine;
        readonly StrategyDbService _strategyDbService;

        /// <summary>
        /// Init-only, so it is fixed once the object is built; here it is only passed on to the
        /// self-strategy dialog.
        /// </summary>
        public bool IsUSA { get; init; }

        public UserStrategyViewModel(StrategyExecutionEngine engine, StrategyDbService strategyDbService)
        {
            _engine = engine;
            _strategyDbService = strategyDbService;

            // Engine actions that take a stock code are forwarded directly. Commands bound to a
            // StrategyItem or StrategyExecution go through handlers that ignore a null parameter.
            ExecuteStrategyCommand = new RelayCommand<StrategyItem>(OnExecuteStrategy);
            BuyEndCommand = new RelayCommand<string>(code => _engine.DoBuyEnd(code));
            ResetStrategyCommand = new RelayCommand<string>(code => _engine.InitializeCurrent(code));
            LiquidateCommand = new RelayCommand<string>(code => _engine.DoAllSell(code));
            ConvertToSellCommand = new RelayCommand<StrategyExecution>(OnConvertToSell);
            CreateSelfStrategyCommand = new RelayCommand(_ => OnCreateSelfStrategy());
            // The async handlers are started without awaiting, so the command returns at the first
            // await and each handler finishes on its own.
            SubscribeCommand = new RelayCommand<StrategyItem>(item => _ = OnSubscribeAsync(item));
            UnsubscribeCommand = new RelayCommand<StrategyItem>(item => _ = OnUnsubscribeAsync(item));
            AcceptVersionCommand = new RelayCommand<StrategyItem>(item => _ = OnAcceptVersionAsync(item));
            RejectVersionCommand = new RelayCommand<StrategyItem>(item => _ = OnRejectVersionAsync(item));

            // Only additions to the broadcast collection are acted on; see
            // OnSystemStrategiesChanged.
            StrategyContext.BroadcastStrategies.CollectionChanged += OnSystemStrategiesChanged;
        }

        // 전역 컨텍스트에서 직접 참조 (복사 없이 참조)
        public ObservableCollection<MyBalance> HoldingStocks => AccountContext.MyAccountBalance.MyBalances;
        public ObservableCollection<StrategyExecution> ActiveExecutions => StrategyContext.ActiveExecutions;
        public IEnumerable<StrategyItem> SystemStrategies => StrategyContext.SystemStrategies;
        public IEnumerable<StrategyItem> SelfStrategies => StrategyContext.SelfStrategies;
        public ObservableCollection<StrategyOrderLog> OrderLogs => StrategyContext.OrderLogs;

        // 포트폴리오 설정 → PortfolioContext 에서 직접 바인딩
        public int DomesticPortMaxCount
        {
            // Each portfolio setter stores into PortfolioContext, notifies its own name through
            // the caller-name overload, then calls NotifyPortfolioChanged so bindings re-read
            // every delegated value. There is no equality check, so assigning the same value still
            // raises all notifications.
            get => PortfolioContext.DomesticPortMaxCount;
            set { PortfolioContext.DomesticPortMaxCount = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }
        public double DomesticCashRatio
        {
            get => PortfolioContext.DomesticCashRatio;
            set { PortfolioContext.DomesticCashRatio = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }
        public bool DomesticIsManualAmount
        {
            get => PortfolioContext.DomesticIsManualAmount;
            set { PortfolioContext.DomesticIsManualAmount = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }
        public long DomesticManualAmount
        {
            get => PortfolioContext.DomesticManualAmount;
            set { PortfolioContext.DomesticManualAmount = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }
        public int OverseasPortMaxCount
        {
            get => PortfolioContext.OverseasPortMaxCount;
            set { PortfolioContext.OverseasPortMaxCount = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }
        public double OverseasCashRatio
        {
            get => PortfolioContext.OverseasCashRatio;
            set { PortfolioContext.OverseasCashRatio = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }
        public bool OverseasIsManualAmount
        {
            get => PortfolioContext.OverseasIsManualAmount;
            set { PortfolioContext.OverseasIsManualAmount = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }
        public double OverseasManualAmount
        {
            get => PortfolioContext.OverseasManualAmount;
            set { PortfolioContext.OverseasManualAmount = value; OnPropertyChanged(); NotifyPortfolioChanged(); }
        }

        // PortfolioContext 계산값 위임
        public long PendingMoney => PortfolioContext.PendingMoney;
        public long AvailableMoney => PortfolioContext.AvailableMoney;
        /// <summary>
        /// The used count and the per-stock amount come from the domestic figures only, and the
        /// texts below always use the won format.
        /// </summary>
        public int UsedPortCount => PortfolioContext.DomesticUsedPortCount;
        public long PerStockAmount => PortfolioContext.DomesticPerStockAmount;

        public string PendingMoneyText => $"{PendingMoney:#,0}원";
        public string AvailableMoneyText => $"{AvailableMoney:#,0}원";
        public string PerStockAmountText => $"{PerStockAmount:#,0}원";

        /// <summary>
        /// Raises all seven delegated portfolio properties. Being public, it can also be called
        /// after PortfolioContext changes elsewhere.
        /// </summary>
        public void NotifyPortfolioChanged()
        {
            OnPropertyChanged(nameof(PendingMoney));
            OnPropertyChanged(nameof(AvailableMoney));
            OnPropertyChanged(nameof(UsedPortCount));
            OnPropertyChanged(nameof(PerStockAmount));
            OnPropertyChanged(nameof(PendingMoneyText));
            OnPropertyChanged(nameof(AvailableMoneyText));
            OnPropertyChanged(nameof(PerStockAmountText));
        }

        public System.Windows.Input.ICommand ExecuteStrategyCommand { get; }
        public System.Windows.Input.ICommand BuyEndCommand { get; }
        public System.Windows.Input.ICommand ResetStrategyCommand { get; }
        public System.Windows.Input.ICommand LiquidateCommand { get; }
        public System.Windows.Input.ICommand ConvertToSellCommand { get; }
        public System.Windows.Input.ICommand CreateSelfStrategyCommand { get; }
        public System.Windows.Input.ICommand SubscribeCommand { get; }
        public System.Windows.Input.ICommand UnsubscribeCommand { get; }
        public System.Windows.Input.ICommand AcceptVersionCommand { get; }
        public System.Windows.Input.ICommand RejectVersionCommand { get; }

        private void OnExecuteStrategy(StrategyItem item)
        {
            if (item == null) return;

            // Copies identity, side, expiry and reason from the template. The kind is Self only
            // when the item is found in SelfStrategies, and every other item counts as System. The
            // method is always PriceWatch.
            var exec = new StrategyExecution
            {
                StockCode = item.StockCode,
                StockName = item.StockName,
                Kind = StrategyContext.SelfStrategies.Contains(item)
                        ? StrategyKind.Self
                        : StrategyKind.System,
                Method = StrategyMethod.PriceWatch,
                BidAsk = item.BidAsk,
                ExpiryAt = item.ExpiryAt,
                Description = item.Reason
            };

            // For NewBid or ModBid items only the sell-up and sell-down lists are copied. For
            // every other side the buy, take-profit and sell-up lists are copied. Each slot is
            // converted with a SplitType naming the list it came from.
            bool isSell = item.BidAsk is StrategyBidAsk.NewBid or StrategyBidAsk.ModBid;

            if (isSell)
            {
                foreach (var slot in item.SellUpSlots)
                    exec.SellUpSlots.Add(ExecutionSlot.FromPriceSlot(slot, SplitType.SellUpSplit));
                foreach (var slot in item.SellDnSlots)
                    exec.SellDnSlots.Add(ExecutionSlot.FromPriceSlot(slot, SplitType.SellDnSplit));
            }
            else
            {
                foreach (var slot in item.BuySlots)
                    exec.BuySlots.Add(ExecutionSlot.FromPriceSlot(slot, SplitType.BuySplit));
                foreach (var slot in item.TakeProfitSlots)
                    exec.TakeProfitSlots.Add(ExecutionSlot.FromPriceSlot(slot, SplitType.Profit));
                foreach (var slot in item.SellUpSlots)
                    exec.SellUpSlots.Add(ExecutionSlot.FromPriceSlot(slot, SplitType.SellUpSplit));
            }
            // Stop-loss slots are copied in both branches.
            foreach (var slot in item.StopLossSlots)
                exec.StopLossSlots.Add(ExecutionSlot.FromPriceSlot(slot, SplitType.Stop));

            // The execution reaches the engine only after all slot lists are filled.
            var (ok, _) = _engine.StartStrategy(exec);
        }

        private void OnConvertToSell(StrategyExecution exec)
        {
            if (exec == null) return;

            // The dialog is modal and owned by the main window. Closing it with anything but a
            // true result starts no conversion.
            var win = new ConvertToSellWindow(exec) { Owner = Application.Current.MainWindow };
            if (win.ShowDialog() != true) return;

            // An empty stop-loss list from the dialog is passed as null, while the sell-up and
            // sell-down lists are passed as they are.
            var (ok, _) = _engine.ConvertToSellStrategy(
                exec.StockCode,
                win.SellUpSlots,
                win.SellDnSlots,
                win.NewStopLossSlots.Count > 0 ? win.NewStopLossSlots : null);
        }

        private void OnCreateSelfStrategy()
        {
            var win = new SelfStrategyCreateWindow
            {
                Owner = Application.Current.MainWindow,
                IsUSA = this.IsUSA
            };
            // A strategy is added only when the dialog reports success and actually produced one.
            // It goes into the shared list before the save, so the stored set includes it.
            if (win.ShowDialog() == true && win.CreatedStrategy != null)
            {
                StrategyContext.AllStrategies.Add(win.CreatedStrategy);
                StrategyStorageService.SaveAllSelfStrategies();
            }
        }


        // ── 전략 구독/해지/버전선택 ──────────────────────────────────────────

        private async Task OnSubscribeAsync(StrategyItem item)
        {
            // Null items and items whose CanSubscribe is false are ignored without any change or
            // save.
            if (item == null) return;
            if (!item.CanSubscribe) return;

            // 서버에서 슬롯 로드 후 구독 상태로 변경
            var targetVersion = item.ServerVersion > 0 ? item.ServerVersion : item.Version;
            // The target is the server version when it is above zero, else the local one.
            // ServerVersion 3 with Version 2 loads 3 and sets Version to 3 on success, while
            // ServerVersion 0 reloads Version 2. A failed load leaves Version unchanged, but the
            // item is still marked subscribed below.
            if (await _strategyDbService.LoadVersionSlotsAsync(item, targetVersion)) item.Version = targetVersion;
            item.Status = StrategyStatus.Subscribed;
            item.SubscribedAt = DateTime.Now;
            // Accepted and seen versions take the local Version, which is the loaded version when
            // the load above succeeded and the version of the slots kept when it failed.
            item.AcceptedVersion = item.Version;
            item.LatestSeenVersion = item.Version;
            // The whole AllStrategies list is written, not just this item.
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
        }

        private Task OnUnsubscribeAsync(StrategyItem item)
        {
            if (item == null) return Task.CompletedTask;
            // Unsubscribing resets only the status and the timestamp; the version fields and
            // loaded slots are left as they are.
            item.Status = StrategyStatus.Published;
            item.SubscribedAt = null;
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            // Nothing here awaits, so an already completed task is returned to fit the async
            // command shape.
            return Task.CompletedTask;
        }

        private async Task OnAcceptVersionAsync(StrategyItem item)
        {
            if (item == null) return;
            // 서버 최신 버전 슬롯 로드 (실패 시 버전을 수락하지 않음)
            if (!await _strategyDbService.LoadVersionSlotsAsync(item, item.ServerVersion))
            {
                AlertDialog.Show("새 버전의 전략을 불러오지 못했습니다.", "반영 실패", AlertType.Warning);
                return;
            }
            // Reached only after a successful load, so the local, accepted and seen versions all
            // move to the server version together and the pending-update flag is cleared.
            item.Version = item.ServerVersion;
            item.AcceptedVersion = item.ServerVersion;
            item.LatestSeenVersion = item.ServerVersion;
            item.HasPendingUpdate = false;
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
        }

        private Task OnRejectVersionAsync(StrategyItem item)
        {
            if (item == null) return Task.CompletedTask;
            // Rejecting records the server version as seen without loading it. Version and
            // AcceptedVersion keep the old slots, and the pending-update flag is cleared.
            item.LatestSeenVersion = item.ServerVersion;
            item.HasPendingUpdate = false;
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            return Task.CompletedTask;
        }

        // UI 선택 상태
        MyBalance? _selectedHolding;
        public MyBalance? SelectedHolding
        {
            get => _selectedHolding;
            set => SetProperty(ref _selectedHolding, value);
        }

        StrategyExecution? _selectedExecution;
        public StrategyExecution? SelectedExecution
        {
            get => _selectedExecution;
            set => SetProperty(ref _selectedExecution, value);
        }

        private void OnSystemStrategiesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Remove and Reset notifications carry no NewItems, so they are ignored.
            if (e.NewItems == null) return;
            // The foreach casts each new element to StrategyItem, and only System-kind arrivals
            // are inspected.
            foreach (StrategyItem incoming in e.NewItems)
            {
                // 로그인 직후 시스템전략이 도착하면 해당 종목이 이미 실행 중인지 확인
                if (incoming.StrategyItemKind == StrategyKind.System)
                {
                    bool alreadyRunning = StrategyContext.IsRunning(incoming.StockCode);
                }
            }
        }
    }
}
