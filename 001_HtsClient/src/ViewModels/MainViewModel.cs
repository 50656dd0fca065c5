/*
 * Acts as the root view model of the WPF client. It builds the session, broker, strategy-engine,
 * push and strategy-database services once and shares them with every page. It switches screens by
 * putting a cached page view model into CurrentContent. The flow runs Consent, Login, Loading and
 * then Main. When the login view model reports a broker login, OnBrokerLoginCompleted refreshes
 * user info, awaits the loading run, restores strategies and executions, marks balances and
 * strategy rows with their running state, optionally connects the mobile bridge and subscribes to
 * strategy-database events before showing Main. Shutdown stops the services on exit.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Operations;
using HtsClient.Services;
using HtsClient.Views;

namespace HtsClient.ViewModels
{
    // 앱의 전체 상태와 공통 조작을 총괄하는 루트 ViewModel이다.
    // 현재 페이지와 창 명령을 담당하며 모든 화면이 이 상태를 기준으로 바뀐다.
    public class MainViewModel : ObservableObject
    {
        // Fields — 서비스 및 페이지별 ViewModel 캐시
        private readonly GTSessionService _GTSessionService;
        /// <summary>
        /// Built in the constructor and shared by every page view model. The engine wraps the
        /// broker service, and the strategy database service is built on the push service.
        /// </summary>
        private YuantaService _yuantaService;
        private StrategyExecutionEngine _engine;
        private TcpPushService _tcpPushService;
        private StrategyDbService _strategyDbService;
        private MobileBridgeService? _mobileBridge;
        /// <summary>
        /// Operation objects handed to the mobile bridge and to both main view models.
        /// </summary>
        private readonly IStrategyOperations? _strategyOps;
        private readonly IOrderOperations? _orderOps;
        private readonly IWatchlistOperations? _watchlistOps;
        /// <summary>
        /// Holds one view model per AppPage, created on first visit. The Korea and USA main screens
        /// therefore keep their state across tab switches. An entry is dropped only when the user
        /// leaves StrategyAdmin and discards local edits.
        /// </summary>
        private readonly Dictionary<AppPage, object> _cache = new();
        /// <summary>
        /// The single standalone strategy admin window, reused or replaced by
        /// OpenStrategyAdminWindow.
        /// </summary>
        private StrategyAdminWindow? _strategyAdminWindow;

        // Fields — 현재 페이지 상태
        private AppPage _currentPage;
        private object? _currentContent;
        private bool _isAdmin;

        // Fields — 사용자 정보 및 표시 상태
        private string _userNickname = "GUEST";
        private string _expiryText = "사용 만료일 : -";
        /// <summary>
        /// Starts at 12 and is kept within 9 to 20 by the GlobalFontSize setter.
        /// </summary>
        private double _globalFontSize = 12;
        private string _mobileStatusText = "📱 미연결";
        private System.Windows.Media.Brush _mobileStatusColor = System.Windows.Media.Brushes.Gray;

        // Constructor
        public MainViewModel()
        {
            AppLogger.System("[시작] HtsClient 앱 초기화");
            // Removes log files older than 30 days on every start.
            AppLogger.CleanOldLogs(retentionDays: 30);

            SaveContext.Load();
            _GTSessionService = new GTSessionService();
            _yuantaService = new YuantaService();
            _engine = new StrategyExecutionEngine(_yuantaService);
            _tcpPushService = new TcpPushService();
            _strategyDbService = new StrategyDbService(_tcpPushService);
            // Only initialises the watch alert service here; it is started later in the login flow
            // through Current?.Start().
            StrategyWatchAlertService.Initialize(_yuantaService);

            // 모바일 오퍼레이션 인터페이스 구현체 생성
            _strategyOps = new StrategyOperations(() => _engine);
            // The lambdas read the field when called, so they return whichever instance the field
            // holds at that time rather than one captured now.
            _orderOps = new OrderOperations(() => _yuantaService);
            _watchlistOps = new WatchlistOperations();

            // The Consent property holds its own instance. The page shown by
            // SetPage(AppPage.Consent) comes from _cache, which builds a separate ConsentViewModel
            // with the same StartLoginFlow callback.
            Consent = new ConsentViewModel(StartLoginFlow);

            // 공통 커맨드 초기화
            MinimizeCommand = new RelayCommand(_ => ExecuteWindowAction(w => w.WindowState = WindowState.Minimized));
            // Window commands act only when Application.Current.MainWindow exists; otherwise
            // ExecuteWindowAction does nothing.
            ToggleMaximizeCommand = new RelayCommand(_ => ExecuteWindowAction(ToggleWindowState));
            CloseCommand = new RelayCommand(_ => ExecuteWindowAction(w => w.Close()));

            // The increment and decrement go through the clamping setter. At 20, Increase computes
            // 21, which is clamped back to 20, so SetProperty sees no change and raises nothing.
            IncreaseFontSizeCommand = new RelayCommand(_ => GlobalFontSize++);
            DecreaseFontSizeCommand = new RelayCommand(_ => GlobalFontSize--);

            // Asks for confirmation, then starts the external brokerage HTS as a fallback order
            // channel.
            EmergencyOrderCommand = new RelayCommand(_ => LaunchYuantaHts());

            OpenMobilePairingCommand = new RelayCommand(_ =>
            {
                // The pairing identifier is the number of the first logged-in account, or the
                // machine name when no account is logged in.
                var accountNumber = AccountContext.Accounts.FirstOrDefault(b => b.IsLogin)?.AccountNumber
                                    ?? Environment.MachineName;
                var pairingWindow = new MobilePairingWindow(new Services.MobilePairingService(accountNumber)) { Owner = Application.Current.MainWindow };
                pairingWindow.ShowDialog();
            });

            OpenMobileTestCommand = new RelayCommand(_ =>
            {
                // The bridge exists only after the auto-connect step of the login flow succeeded,
                // so before login this always shows the warning.
                if (_mobileBridge == null)
                {
                    MessageBox.Show("모바일 브릿지가 연결되지 않았습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var win = new MobileTestWindow(_mobileBridge) { Owner = Application.Current.MainWindow };
                win.Show();
            });

            // 탭 이동 커맨드
            NavigateCommand = new RelayCommand(param =>
            {
                // The parameter is a page name, e.g. "MainUSA" parses to AppPage.MainUSA.
                // "StrategyAdmin" opens a separate window instead of a page. Non-string parameters
                // and names that fail to parse are ignored.
                if (param is not string pageStr) return;
                if (pageStr == nameof(AppPage.StrategyAdmin))
                {
                    OpenStrategyAdminWindow();
                    return;
                }
                if (Enum.TryParse<AppPage>(pageStr, out var page))
                    SetPage(page);
            });

            // The app always starts on the consent page.
            SetPage(AppPage.Consent);
        }

        /// <summary>
        /// The bridge disconnect is not awaited. The database service is disposed before the push
        /// service it was built on, and the engine is stopped before the broker service it wraps.
        /// </summary>
        public void Shutdown()
        {
            _mobileBridge?.DisconnectAsync();
            _strategyDbService.Dispose();
            _tcpPushService.Dispose();
            _engine.Shutdown();
            _yuantaService.Shutdown();
        }


        // 페이지별 ViewModel
        public ConsentViewModel Consent { get; }
        public LoginViewModel? Login { get; set; }
        public LoadingViewModel? Loading { get; set; }
        public MainHtsViewModel? MainHts { get; set; }

        // 공통 커맨드
        public ICommand MinimizeCommand { get; }
        public ICommand ToggleMaximizeCommand { get; }
        public ICommand CloseCommand { get; }

        // 탭 이동
        public ICommand NavigateCommand { get; }

        public double GlobalFontSize
        {
            get => _globalFontSize;
            // Any value outside 9 to 20 is stored as the nearest bound.
            set => SetProperty(ref _globalFontSize, Math.Clamp(value, 9, 20));
        }

        public ICommand IncreaseFontSizeCommand { get; }
        public ICommand DecreaseFontSizeCommand { get; }
        public ICommand EmergencyOrderCommand { get; }
        public RelayCommand OpenMobilePairingCommand { get; }
        public RelayCommand OpenMobileTestCommand { get; }

        public string MobileStatusText
        {
            get => _mobileStatusText;
            // Raises PropertyChanged only when the text actually changes; MobileStatusColor
            // follows the same rule by reference.
            set { if (_mobileStatusText != value) { _mobileStatusText = value; OnPropertyChanged(); } }
        }

        public System.Windows.Media.Brush MobileStatusColor
        {
            get => _mobileStatusColor;
            set { if (_mobileStatusColor != value) { _mobileStatusColor = value; OnPropertyChanged(); } }
        }

        // 현재 페이지
        public AppPage CurrentPage
        {
            get => _currentPage;
            private set
            {
                // The menu and tab flags are derived from CurrentPage, so they are re-raised only
                // when the page really changed.
                if (SetProperty(ref _currentPage, value))
                {
                    OnPropertyChanged(nameof(IsMenuVisible));
                    OnPropertyChanged(nameof(IsMainActive));
                    OnPropertyChanged(nameof(IsMainUsaActive));
                }
            }
        }

        // 화면
        public object? CurrentContent
        {
            get => _currentContent;
            private set => SetProperty(ref _currentContent, value);
        }

        // 메뉴 표시 상태
        public bool IsMenuVisible =>
            CurrentPage is AppPage.Main or AppPage.MainUSA;
        public bool IsMainActive => CurrentPage == AppPage.Main;
        public bool IsMainUsaActive => CurrentPage == AppPage.MainUSA;

        // 사용자 정보
        public string UserNickname
        {
            get => _userNickname;
            private set => SetProperty(ref _userNickname, value);
        }

        public string ExpiryText
        {
            get => _expiryText;
            private set => SetProperty(ref _expiryText, value);
        }
        public bool IsAdmin
        {
            get => _isAdmin;
            private set => SetProperty(ref _isAdmin, value);
        }

        // 페이지 이동 동작
        private void StartLoginFlow()
        {
            SetPage(AppPage.Login);
        }

        /// <summary>
        /// Order matters here. User info is set first. The awaited loading run finishes before
        /// strategies are restored. Executions are restored before balances and strategy rows look
        /// them up. Main is shown only after the bridge and database subscriptions are in place.
        /// </summary>
        private async void OnBrokerLoginCompleted(object? sender, EventArgs e)
        {
            UpdateUserContext();

            SetPage(AppPage.Loading);
            // SetPage just made the cached LoadingViewModel the current content, which is what the
            // cast relies on.
            await (CurrentContent as LoadingViewModel)!.RunLoadingAsync();

            // StrategyContext 초기화 — 시스템 전략은 로컬 파일에서 복원
            StrategyContext.Initialize();
            // Reads system strategies and self-made strategies from local files into
            // StrategyContext.
            StrategyStorageService.LoadAllStrategies();
            StrategyStorageService.LoadAllSelfStrategies();
            // 저장된 IsNew 초기화
            foreach (var s in StrategyContext.AllStrategies)
                s.IsNew = false;
            // 자체 전략도 AllStrategies에 추가
            foreach (var s in StrategyContext.DomesticSelfStrategies.Concat(StrategyContext.OverseasSelfStrategies))
            {
                // Self strategies get IsNew cleared and are appended to AllStrategies, so later
                // lookups by StrategyId find them alongside system strategies.
                s.IsNew = false;
                StrategyContext.AllStrategies.Add(s);
            }

            // Restores saved executions after all strategies are loaded, so the lookups that
            // follow find both.
            _engine.RestoreExecutions();

            // 관심종목 감시 시작
            StrategyWatchAlertService.Current?.Start();

            // 저장된 Running/Pending 상태 → 잔고 화면에 전략 상태 표시
            foreach (var mb in AccountContext.MyAccountBalance.MyBalances)
            {
                // Matches balance rows to executions by stock code. Only running executions mark
                // the row: System kind becomes SystemStrategy, any other kind COW, and the step
                // text is copied.
                var exec = StrategyContext.GetExecution(mb.code);
                if (exec?.IsRunning == true)
                {
                    mb.byStrategy = true;
                    mb.StockBuyType = exec.Kind == StrategyKind.System
                        ? StockBuyType.SystemStrategy : StockBuyType.COW;
                    mb.StrategyStepText = exec.StepText;
                }
            }

            // 감지 화면 ExecutionStatus 복원 (MainHtsViewModel 생성 전 ObservableCollection 직접 수정)
            foreach (var exec in StrategyContext.ActiveExecutions.Where(e => e.IsRunning))
            {
                // Maps the step to a display label. For example, BuyEnd shows "실행중" when the
                // execution is a sell strategy and "매수완료" otherwise. Any step not listed gives an
                // empty string. Executions with no matching StrategyId leave the rows untouched.
                var item = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == exec.StrategyId);
                if (item != null)
                    item.ExecutionStatus =
                        exec.Step == StrategyStep.WaitBuy ? "매수감시" :
                        exec.Step == StrategyStep.Buying ? "매수진행" :
                        exec.Step == StrategyStep.BuyEnd ? (exec.IsSellStrategy ? "실행중" : "매수완료") :
                        exec.Step == StrategyStep.Selling ? "매도진행" :
                        exec.Step == StrategyStep.SellEnd ? "매도완료" :
                        exec.Step == StrategyStep.Stop ? "손절" :
                        exec.Step == StrategyStep.Profit ? "익절" :
                        exec.Step == StrategyStep.Cancel ? "중지됨" :
                        exec.Step == StrategyStep.End ? "종료" : "";
            }

            // 복원 완료 후 화면에 자동실행 상태 표시
            MainHtsViewModel.SyncAllBalanceSubscriptionStatuses();

            // 모바일 브릿지 자동 연결
            var ms = StrategyStorageService.LoadMobileSettings();
            // The bridge is created only when mobile settings have both Enabled and AutoConnect
            // set.
            if (ms.Enabled && ms.AutoConnect)
            {
                try
                {
                    var accountNumber = AccountContext.Accounts.FirstOrDefault(a => a.IsLogin)?.AccountNumber
                                       ?? Environment.MachineName;
                    _mobileBridge = new MobileBridgeService();
                    // Handlers are attached before InitializeAsync, so state changes raised during
                    // initialisation also update the status. Dispatcher.Invoke moves the update
                    // onto the UI thread.
                    _mobileBridge.ConnectionChanged += connected =>
                    {
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // Connected to the server but with no phone yet shows gray "대기중";
                            // losing the server shows orange-red.
                            if (connected)
                            {
                                MobileStatusText = "📱 대기중";
                                MobileStatusColor = System.Windows.Media.Brushes.Gray;
                            }
                            else
                            {
                                MobileStatusText = "📱 서버 끊김";
                                MobileStatusColor = System.Windows.Media.Brushes.OrangeRed;
                            }
                        });
                    };
                    _mobileBridge.MobileConnected += mobileOnline =>
                    {
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // A phone coming online turns the status green; going offline returns
                            // it to the gray waiting state.
                            MobileStatusText = mobileOnline ? "📱 모바일 연결됨" : "📱 대기중";
                            MobileStatusColor = mobileOnline
                                ? System.Windows.Media.Brushes.LimeGreen
                                : System.Windows.Media.Brushes.Gray;
                        });
                    };
                    await _mobileBridge.InitializeAsync(_yuantaService, _engine, accountNumber, null, null, _strategyOps, _orderOps, _watchlistOps);
                }
                catch (Exception)
                {
                    // 연결 실패: 반쯤 초기화된 브릿지는 버리고 끊김으로 표시
                    _ = _mobileBridge?.DisconnectAsync();
                    _mobileBridge = null;
                    MobileStatusText = "📱 서버 끊김";
                    MobileStatusColor = System.Windows.Media.Brushes.OrangeRed;
                }
            }

            // B 서버 연결 및 전략 DB 초기화 (실패해도 앱 실행에는 영향 없음)
            try
            {
                // Neither call is awaited, so the flow goes on to subscribe and show Main without
                // waiting for the connection or the initial data.
                _tcpPushService.ConnectAsync();
                _strategyDbService.LoadInitialDataAsync();

                _strategyDbService.NewStrategyReceived += async item =>
                {
                    // NewBid or ModBid gives "매도"; any other BidAsk value gives "매수".
                    var dir = item.BidAsk is StrategyBidAsk.NewBid or StrategyBidAsk.ModBid ? "매도" : "매수";
                    NotificationService.Show(
                        $"신규 전략: {item.StockName}({item.StockCode})",
                        $"{item.Kind} {dir}",
                        ToastType.Danger);

                    // Any letter in the code selects the USA page, e.g. "AAPL" selects MainUSA and
                    // "005930" selects Main.
                    var page = item.StockCode.Any(char.IsLetter) ? AppPage.MainUSA : AppPage.Main;
                    // Only a main view model already in the cache is flagged and refreshed. A
                    // market tab never opened has nothing to update and is built fresh on first
                    // visit.
                    if (_cache.TryGetValue(page, out var vmObj) && vmObj is MainHtsViewModel mh)
                    {
                        mh.HasNewSystemStrategy = true;
                        mh.RefreshFocusedStrategyPanel(item.StrategyId);
                    }

                    // The phone receives the event first, then a full snapshot, each awaited in
                    // turn.
                    if (_mobileBridge != null && _mobileBridge.IsConnected)
                    {
                        await _mobileBridge.SendMobileEventAsync(
                            RenlaTix.Shared.Enums.EventType.StrategyNew,
                            RenlaTix.Shared.Enums.EventPriority.Normal,
                            (item.StockCode, item.StockName, $"신규 전략 수신: {item.Kind} {dir}"));
                        await _mobileBridge.SendSnapshotAsync();
                    }
                };

                // A null summary falls back to the default text in both the toast and the mobile
                // event.
                _strategyDbService.StrategyVersionUpdated += async (item, summary) =>
                {
                    NotificationService.Show(
                        $"전략 수정: {item.StockName}({item.StockCode})",
                        summary ?? "전략이 수정되었습니다",
                        ToastType.Warning);

                    var page = item.StockCode.Any(char.IsLetter) ? AppPage.MainUSA : AppPage.Main;
                    if (_cache.TryGetValue(page, out var vmObj) && vmObj is MainHtsViewModel mh)
                    {
                        mh.HasNewSystemStrategy = true;
                        mh.RefreshFocusedStrategyPanel(item.StrategyId);
                    }

                    if (_mobileBridge != null && _mobileBridge.IsConnected)
                    {
                        await _mobileBridge.SendMobileEventAsync(
                            RenlaTix.Shared.Enums.EventType.StrategyUpdated,
                            RenlaTix.Shared.Enums.EventPriority.Low,
                            (item.StockCode, item.StockName, summary ?? "전략이 수정되었습니다"));
                        await _mobileBridge.SendSnapshotAsync();
                    }
                };

                // A withdrawal refreshes the focused panel of both markets when present, without
                // choosing by code and without setting HasNewSystemStrategy.
                _strategyDbService.StrategyWithdrawn += async item =>
                {
                    NotificationService.Show(
                        $"전략 철회: {item.StockName}({item.StockCode})",
                        "관리자가 전략을 철회했습니다",
                        ToastType.Info);

                    if (_cache.TryGetValue(AppPage.Main, out var mainObj) && mainObj is MainHtsViewModel mainVm)
                        mainVm.RefreshFocusedStrategyPanel(item.StrategyId);
                    if (_cache.TryGetValue(AppPage.MainUSA, out var mainUsaObj) && mainUsaObj is MainHtsViewModel mainUsaVm)
                        mainUsaVm.RefreshFocusedStrategyPanel(item.StrategyId);

                    if (_mobileBridge != null && _mobileBridge.IsConnected)
                    {
                        await _mobileBridge.SendMobileEventAsync(
                            RenlaTix.Shared.Enums.EventType.StrategyWithdrawn,
                            RenlaTix.Shared.Enums.EventPriority.Normal,
                            (item.StockCode, item.StockName, "관리자가 전략을 철회했습니다"));
                        await _mobileBridge.SendSnapshotAsync();
                    }
                };
            }
            catch (Exception)
            {
            }

            // Main is shown only after restore and subscriptions finish.
            SetPage(AppPage.Main);
            // Notices are fetched without blocking the switch to Main.
            _ = ShowNoticesAsync();
        }

        private async Task ShowNoticesAsync()
        {
            // Nothing is shown when the notice window was dismissed today, or when the list is
            // null or empty.
            if (NoticeWindow.IsDismissedToday()) return;

            var notices = await NoticeApiService.GetNoticesAsync("SYS001");
            if (notices == null || notices.Count == 0) return;

            // The dialog is shown through the dispatcher so it always runs on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                new NoticeWindow(notices) { Owner = Application.Current.MainWindow }.ShowDialog();
            });
        }
        /// <summary>
        /// Loading completion also switches to Main; SetPage reuses the cached main view model.
        /// </summary>
        private void OnDataLoadingCompleted(object? sender, EventArgs e) => SetPage(AppPage.Main);

        /// <summary>
        /// Leaving StrategyAdmin with unsent local edits needs confirmation. If the user declines,
        /// nothing changes and the current page stays.
        /// </summary>
        private void SetPage(AppPage page)
        {
            // 페이지 떠나기 전 로컬 변경(_pendingChanges) 확인 — DB 송출 전까지 로컬에만 존재
            if (CurrentPage == AppPage.StrategyAdmin && page != AppPage.StrategyAdmin &&
                _cache.TryGetValue(AppPage.StrategyAdmin, out var prevObj) &&
                prevObj is StrategyAdminViewModel prevVm && prevVm.HasLocalEdits)
            {
                // On confirmation, the admin view model is dropped from the cache, so the next
                // visit builds a new one without the discarded edits.
                var ok = ConfirmDialog.ShowConfirm(
                    "미송출 수정사항이 있습니다.\n나가면 수정 내용이 사라집니다.\n\n나가시겠습니까?",
                    "미송출 수정 확인");
                if (!ok) return;
                _cache.Remove(AppPage.StrategyAdmin);
            }
            // CurrentPage changes before the content lookup, so the menu flags update even when
            // the view model is reused.
            CurrentPage = page;

            // View models are created lazily. Login and loading completion handlers are attached
            // only at creation, so each cached instance is subscribed once.
            if (!_cache.TryGetValue(page, out var vm))
            {
                vm = page switch
                {
                    AppPage.Consent => new ConsentViewModel(StartLoginFlow),
                    AppPage.Login => new LoginViewModel(_GTSessionService, _yuantaService),
                    AppPage.Loading => new LoadingViewModel(_yuantaService),
                    AppPage.Main => new MainHtsViewModel(_yuantaService, MarketRegion.Korea, _engine, _strategyDbService, _strategyOps, _orderOps),
                    AppPage.MainUSA => new MainHtsViewModel(_yuantaService, MarketRegion.USA, _engine, _strategyDbService, _strategyOps, _orderOps),
                    AppPage.StrategyAdmin => new StrategyAdminViewModel(_yuantaService, _strategyDbService,
                        CurrentPage == AppPage.MainUSA ? MarketRegion.USA : MarketRegion.Korea),
                    _ => throw new ArgumentException($"Unknown page: {page}")
                };
                if (vm is LoginViewModel loginVm)
                    loginVm.BrokerLoginCompleted += OnBrokerLoginCompleted;
                if (vm is LoadingViewModel loadingVm)
                    loadingVm.DataLoadingCompleted += OnDataLoadingCompleted;
                // vm is never null here because the switch either returns a new instance or
                // throws.
                _cache[page] = vm!;
            }
            CurrentContent = _cache[page];
        }

        private void UpdateUserContext()
        {
            // Admin rights require both a login and user.Admin == true. Without a login, the name
            // is GUEST and the expiry text is empty. A missing name or expiry falls back to "사용자"
            // or "무기한". The flag is mirrored into the static UserContext.
            var isLoggedIn = _GTSessionService.IsLogIn;
            var user = _GTSessionService.CurrentUser;
            var admin = isLoggedIn && user?.Admin == true;
            UserNickname = isLoggedIn ? user?.Name ?? "사용자" : "GUEST";
            ExpiryText = isLoggedIn ? $"사용 만료일 : {user?.ExpireDtm ?? "무기한"}" : "";
            IsAdmin = admin;
            UserContext.IsAdmin = admin;
        }

        // 독립형 전략 관리 창 — 시장별 하나씩만 열기, 열려 있으면 포커스 이동
        private void OpenStrategyAdminWindow()
        {
            // MainUSA selects the USA market; any other current page selects Korea.
            var market = CurrentPage == AppPage.MainUSA ? MarketRegion.USA : MarketRegion.Korea;
            // An open window for the same market is only activated. One for the other market is
            // closed and replaced, so at most one admin window exists.
            if (_strategyAdminWindow?.IsLoaded == true)
            {
                if ((_strategyAdminWindow.DataContext as StrategyAdminViewModel)?.Market == market)
                {
                    _strategyAdminWindow.Activate();
                    return;
                }
                _strategyAdminWindow.Close();
            }
            _strategyAdminWindow = new StrategyAdminWindow(_yuantaService, _strategyDbService, market);
            _strategyAdminWindow.Show();
        }

        /// <summary>유안타 HTS(mynetwlogin.exe)를 실행한다. 설치 경로는 C→D 순으로 탐색.</summary>
        private void LaunchYuantaHts()
        {
            if (MessageBox.Show("유안타증권 HTS를 실행하시겠습니까?", "비상주문", MessageBoxButton.YesNo)
                != MessageBoxResult.Yes) return;

            // Stops if any running process name already contains the install folder name.
            if (Process.GetProcesses().Any(p => p.ProcessName.Contains("tRadar")))
            {
                MessageBox.Show("이미 유안타증권 HTS를 실행중입니다.", "비상주문");
                return;
            }

            // Every drive is searched. The sort key puts C:\ at 0, D:\ at 1 and all other drives
            // at 2, so C is tried first, then D, then the rest.
            foreach (var drive in DriveInfo.GetDrives().OrderBy(d => d.Name switch { "C:\\" => 0, "D:\\" => 1, _ => 2 }))
            {
                var path = Path.Combine(drive.RootDirectory.FullName, "tRadar", "mynetwlogin.exe");
                if (File.Exists(path))
                {
                    try
                    {
                        // Verb "runas" requests elevation, which needs UseShellExecute set to
                        // true.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = path,
                            WorkingDirectory = Path.GetDirectoryName(path),
                            UseShellExecute = true,
                            Verb = "runas"
                        });
                        // Stops at the first drive where the program starts.
                        return;
                    }
                    // 사용자가 권한 상승(UAC)을 거부함: 설치되지 않은 것이 아니다
                    catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return; }
                    catch { }
                }
            }

            // Reached when no drive holds the program or every start failed other than a cancelled
            // elevation. It then opens the broker's help page in the default browser.
            MessageBox.Show("유안타증권 HTS를 실행할 수 없습니다.\n설치 여부 및 설치 경로를 확인해주세요.", "비상주문");
            Process.Start(new ProcessStartInfo(
                "https://www.myasset.com/myasset/static/customer/marketing/CU_0301001_P1.jsp")
            { UseShellExecute = true });
        }

        // 헬퍼: 메인 창이 있으면 작업 실행
        private static void ExecuteWindowAction(Action<Window> action)
        {
            // Does nothing when there is no application or no main window.
            if (Application.Current?.MainWindow is { } w) action(w);
        }

        // 헬퍼: 최대화와 원래 크기 전환
        private static void ToggleWindowState(Window w) =>
            w.WindowState = w.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
    }
}
