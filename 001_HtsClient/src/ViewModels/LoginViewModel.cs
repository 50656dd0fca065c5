/*
 * Runs a login screen in three steps, tracked by CurrentStep. Step 0 signs in to the GT server
 * with a user id and password. Step 1 signs in to Yuanta by certificate or by direct credentials
 * and loads the account list. Step 2 checks a password on the chosen account and then raises
 * BrokerLoginCompleted. The command gates read IsBusy, CurrentStep and the inputs, so the setters
 * that change them call CommandManager.InvalidateRequerySuggested to make the buttons re-check.
 * Settings saved in SaveContext fill in the id and password at construction, and a successful GT
 * login writes them back.
 */
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Services;
using HtsClient.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace HtsClient.ViewModels
{
    public class LoginViewModel : ObservableObject
    {
        #region Fields

        private readonly GTSessionService _GTSessionService;
        private YuantaService               _yuantaService;

        private string _userId = string.Empty;
        private string _password = string.Empty;
        private string _account_password = string.Empty;
        /// <summary>
        /// Same text that MoveToStep shows for step 0, so the first screen and a return to step 0
        /// read alike.
        /// </summary>
        private string _statusMessage = "HTS 계정으로 로그인해 주세요.";
        private bool _rememberId;
        private bool _isAutoLogin;
        private int _currentStep;
        private bool _isBusy;

        /// <summary>
        /// The broker is fixed to Yuanta and is exposed read-only through SelectedBroker.
        /// </summary>
        private readonly BrokerItem _selectedBroker = new()  { Code = "YUANTA", Name = "유안타증권" };
        private string _brokerId = string.Empty;
        private string _brokerPassword = string.Empty;
        private string _brokerCertificatePassword = string.Empty;
        /// <summary>
        /// Returns the shared AccountContext collection itself, so accounts loaded after a broker
        /// login appear in the bound list.
        /// </summary>
        public ObservableCollection<AccountInfo> AccountItems => AccountContext.Accounts;
        private AccountInfo _selectedAccount;
        public AccountInfo SelectedAccount { get => _selectedAccount; set { _selectedAccount = value; OnPropertyChanged(); } }

        private bool _isMockInvestment;
        /// <summary>
        /// Mock mode drops the certificate-password requirement in CanBrokerLogin and replaces the
        /// account password with "0000" during account validation.
        /// </summary>
        public bool IsMockInvestment { get => _isMockInvestment; set { SetProperty(ref _isMockInvestment, value); } }

        // 유안타 직접 로그인 모드: false=공인인증서 로그인, true=계정 직접 로그인
        private bool _isBrokerDirectLogin;
        private string _themeButtonText = ThemeService.CurrentTheme == ThemeService.AppTheme.Dark ? "Dark" : "Light";

        #endregion

        #region Constructor

        public LoginViewModel(GTSessionService sessionService, YuantaService yuantaService)
        {
            _GTSessionService = sessionService;
            _yuantaService = yuantaService;

            // GT 로그인 커맨드는 async LoginAsync()로 직접 연결
            LoginCommand = new RelayCommand(async _ => await LoginAsync(), _ => CanLogin);

            // 유안타 로그인 커맨드는 async BrokerLoginAsync()로 연결
            BrokerLoginCommand = new RelayCommand(async _ => await BrokerLoginAsync(), _ => CanBrokerLogin);

            // Uses the same gate as the broker login, so account validation is blocked while
            // IsBusy is true.
            AccountLoginCommand = new RelayCommand(async _ => await AccountValidationAsync(), _ => CanBrokerLogin);

            // Back is only offered on step 1 and always returns to step 0, resetting the status
            // text through MoveToStep.
            BackCommand = new RelayCommand(_ => MoveToStep(CurrentStep - 1), _ => CurrentStep == 1 && !IsBusy);
            ToggleThemeCommand = new RelayCommand(_ => ToggleTheme());
            ToggleBrokerLoginModeCommand = new RelayCommand(_ => ToggleBrokerLoginMode(), _ => CurrentStep == 1 && !IsBusy);
            RegisterCommand = new RelayCommand(_ =>
            {
                var win = new RegisterWindow { Owner = System.Windows.Application.Current.MainWindow };
                win.ShowDialog();
            });
            FindAccountCommand = new RelayCommand(_ =>
            {
                var win = new FindAccountWindow { Owner = System.Windows.Application.Current.MainWindow };
                win.ShowDialog();
            });
            TermsCommand = new RelayCommand(_ => TermsWindow.ShowTerms());
            PrivacyCommand = new RelayCommand(_ => TermsWindow.ShowPrivacy());

            if (AccountContext.Accounts.Count > 0)
                SelectedAccount = AccountContext.Accounts.FirstOrDefault();

            // 저장된 로그인 정보 로드
            var saved = SaveContext.Data;
            // RememberId is set before IsAutoLogin because the IsAutoLogin setter forces
            // RememberId to true; with the opposite order a saved RememberId of false could
            // overwrite that.
            RememberId = saved.RememberId;
            IsAutoLogin = saved.IsAutoLogin;
            if (saved.RememberId && !string.IsNullOrEmpty(saved.SavedUserId))
                UserId = saved.SavedUserId;
            if (saved.IsAutoLogin && !string.IsNullOrEmpty(saved.SavedPassword))
            {
                Password = saved.SavedPassword;
                // Set only when auto-login is on and a password was saved; nothing in this class
                // reads it.
                PendingAutoLogin = true;
            }
        }

        /// <summary>
        /// Starts false and is only switched on by the constructor, so callers can tell whether
        /// saved credentials are ready for an automatic sign-in.
        /// </summary>
        public bool PendingAutoLogin { get; set; }
        #endregion

        #region Properties

        public string UserId
        {
            get => _userId;
            set { if (SetProperty(ref _userId, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public string Password
        {
            get => _password;
            set { if (SetProperty(ref _password, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public string AccountPassword
        {
            get => _account_password;
            set { if (SetProperty(ref _account_password, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public bool RememberId { get => _rememberId; set => SetProperty(ref _rememberId, value); }
        public bool IsAutoLogin
        {
            get => _isAutoLogin;
            set
            {
                // Only switching auto-login on affects RememberId; switching it off leaves the
                // saved-id choice as it was.
                if (SetProperty(ref _isAutoLogin, value) && value)
                    RememberId = true;
            }
        }

        public int CurrentStep
        {
            get => _currentStep;
            set => SetProperty(ref _currentStep, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public BrokerItem SelectedBroker => _selectedBroker;

        public string BrokerId
        {
            get => _brokerId;
            set { if (SetProperty(ref _brokerId, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public string BrokerPassword
        {
            get => _brokerPassword;
            set { if (SetProperty(ref _brokerPassword, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public string BrokerCertificatePassword
        {
            get => _brokerCertificatePassword;
            set { if (SetProperty(ref _brokerCertificatePassword, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Computed from the session's current user, so it only changes after a GT login, which
        /// raises its change notification by hand.
        /// </summary>
        public bool IsAdmin => _GTSessionService.CurrentUser?.Admin ?? false;


        public bool IsBrokerDirectLogin
        {
            get => _isBrokerDirectLogin;
            set
            {
                // Raises change notifications for the two derived texts because they are computed
                // from this flag and have no setters.
                if (SetProperty(ref _isBrokerDirectLogin, value))
                {
                    OnPropertyChanged(nameof(BrokerModeDescription));
                    OnPropertyChanged(nameof(BrokerModeToggleButtonText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ThemeButtonText
        {
            get => _themeButtonText;
            set => SetProperty(ref _themeButtonText, value);
        }

        public string BrokerModeDescription => IsBrokerDirectLogin
            ? "계정 직접 로그인 · 아이디 / 비밀번호 / 공인인증서 비밀번호 입력"
            : "기본 방식 · 공인인증서 로그인";

        public string BrokerModeToggleButtonText => IsBrokerDirectLogin
            ? "공인인증서 로그인 모드"
            : "계정 직접 로그인";
        #endregion

        #region Command Availability

        public bool CanLogin => !IsBusy
                             && !string.IsNullOrWhiteSpace(UserId)
                             && !string.IsNullOrWhiteSpace(Password);

        /// <summary>
        /// Certificate mode only needs the model to be idle. Direct mode also needs an id and
        /// password, plus a certificate password unless mock. Example: direct mode, mock, id "a",
        /// password "b", empty certificate password gives true; the same input without mock gives
        /// false.
        /// </summary>
        public bool CanBrokerLogin => !IsBusy
                                   && (!IsBrokerDirectLogin
                                       || (!string.IsNullOrWhiteSpace(BrokerId)
                                           && !string.IsNullOrWhiteSpace(BrokerPassword)
                                           && ((IsMockInvestment)
                                               || (!IsMockInvestment && !string.IsNullOrWhiteSpace(BrokerCertificatePassword)))));

        #endregion


        /// <summary>
        /// Raised only after an account on step 2 is marked logged in.
        /// </summary>
        public event EventHandler? BrokerLoginCompleted;

        #region Commands

        public ICommand LoginCommand { get; }
        public ICommand BrokerLoginCommand { get; }
        public ICommand AccountLoginCommand { get; }

        
        public ICommand RegisterCommand     { get; }
        public ICommand FindAccountCommand  { get; }
        public ICommand TermsCommand        { get; }
        public ICommand PrivacyCommand      { get; }
        public ICommand BackCommand { get; }
        public ICommand ToggleThemeCommand { get; }
        public ICommand ToggleBrokerLoginModeCommand { get; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Writes the new theme to SaveContext and saves it right away, so the choice survives a
        /// restart even without logging in.
        /// </summary>
        private void ToggleTheme()
        {
            ThemeService.ToggleTheme();
            ThemeButtonText = ThemeService.CurrentTheme == ThemeService.AppTheme.Dark ? "Dark" : "Light";
            // 다음 실행 때 App이 적용하도록 저장
            SaveContext.Data.Theme = ThemeService.CurrentTheme.ToString();
            SaveContext.Save();
        }
        private void ToggleBrokerLoginMode()
        {
            IsBrokerDirectLogin = !IsBrokerDirectLogin;
            StatusMessage = IsBrokerDirectLogin
                ? "유안타증권 직접 로그인 정보를 입력해 주세요."
                : "유안타증권 공인인증서 로그인을 진행해 주세요.";
        }

        /// <summary>
        /// Picks the status text from the target step and the current broker mode: step 0 gets the
        /// HTS prompt, and any other step gets the prompt for direct or certificate login.
        /// </summary>
        private void MoveToStep(int step)
        {
            CurrentStep = step;
            StatusMessage = step == 0 ? "HTS 계정으로 로그인해 주세요."
                : IsBrokerDirectLogin ? "유안타증권 직접 로그인 정보를 입력해 주세요."
                : "유안타증권 공인인증서 로그인을 진행해 주세요.";
        }

        /// <summary>
        /// GT 서버 로그인 처리.
        /// </summary>
        private async Task LoginAsync()
        {
            // IsBusy disables every gated command for the whole call; the finally block clears it
            // even if the session call throws.
            IsBusy = true;

            StatusMessage = "HTS 로그인 정보를 확인하는 중입니다...";

            try
            {
                var result = await _GTSessionService.LoginAsync(UserId, Password);

                if (result.Success)
                {
                    // 자동 로그인/ID 저장 처리
                    SaveContext.Data.RememberId    = RememberId;
                    SaveContext.Data.IsAutoLogin   = IsAutoLogin;
                    // The id and password are saved only when their flags are set; otherwise the
                    // stored values are cleared so an earlier save does not linger.
                    SaveContext.Data.SavedUserId   = RememberId   ? UserId   : string.Empty;
                    SaveContext.Data.SavedPassword = IsAutoLogin  ? Password : string.Empty;
                    SaveContext.Save();

                    // 사용자 정보 갱신
                    StatusMessage = "HTS 로그인 성공. 2단계 로그인으로 이동합니다...";

                    OnPropertyChanged(nameof(IsAdmin));

                    // Each GT login starts the broker step in real-investment mode, whatever was
                    // chosen before.
                    IsMockInvestment = false;

                    // The short pause lets the success text show before the step changes. The
                    // second pause delays the final status text until the step transition has
                    // settled.
                    await Task.Delay(250);
                    CurrentStep = 1;

                    // 전환 완료 대기 (380ms: DataTrigger 우선순위 완료 + 이전 스텝 GoodbyeAnimation 소멸 여유)
                    await Task.Delay(380);

                    StatusMessage = "유안타증권 공인인증서 로그인을 진행해 주세요.";
                    return;
                }

                // A failed login shows the server's error and stays on step 0; IsBusy is still
                // reset in the finally block.
                CustomMessageBox.ShowWarning(result.ErrorMessage, "[알림]");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// 유안타 증권 로그인 처리.
        /// </summary>
        private async Task BrokerLoginAsync()
        {
            IsBusy = true;
            StatusMessage = IsBrokerDirectLogin
                ? "유안타증권 직접 로그인을 시도 중입니다..."
                : "유안타증권 공인인증서 로그인을 시도 중입니다...";

            // The first argument is true for certificate login, so it is the inverse of
            // IsBrokerDirectLogin. The broker id and both passwords are passed in either mode.
            var loginResult = await _yuantaService.Login(!IsBrokerDirectLogin, IsMockInvestment, BrokerId, BrokerPassword, BrokerCertificatePassword);

            // IsBusy is cleared before the account list loads, so the commands become available
            // again while LoadAccountList runs.
            IsBusy = false;

            if (loginResult.Item1)
            {
                await _yuantaService.LoadAccountList();
                // With no accounts after a successful login, the view stays on step 1 and shows
                // the failure text.
                if (AccountContext.Accounts.Count <= 0)
                {
                    StatusMessage = "로그인 실패. 유안타 주식위탁계좌가 존재하지 않습니다.";
                    return;
                }
                // 생성자에서는 계좌 목록이 아직 비어 있으므로 여기서 첫 계좌를 선택해 둔다
                SelectedAccount ??= AccountContext.Accounts[0];

                await Task.Delay(250);
                // Step 2 is reached only when the broker login succeeded and at least one account
                // exists.
                CurrentStep = 2;

                // 전환 완료 대기 (380ms: DataTrigger 우선순위 완료 + 이전 스텝 GoodbyeAnimation 소멸 여유)
                await Task.Delay(380);
            }
            else
            {
                StatusMessage = "로그인 실패. 다시 로그인을 시도 해 주세요.";
            }
        }

        /// <summary>
        /// Finds the listed account whose number matches the selection and stops at the first
        /// match. If none matches, nothing changes and no event is raised.
        /// </summary>
        private async Task AccountValidationAsync()
        {
            foreach(AccountInfo item in AccountContext.Accounts)
            {
                if (item.AccountNumber == SelectedAccount.AccountNumber)
                {
                    // The password is written onto the shared account object before validation, so
                    // the service checks the value just entered.
                    item.AccountPassword = IsMockInvestment ? "0000" : AccountPassword;
                    if (!IsMockInvestment)
                    {
                        var valid = _yuantaService.ValidateAccountPassword(item);
                        if (!valid.Item1)
                        {
                            AlertDialog.Show("계좌 비밀번호가 올바르지 않습니다.\n" + valid.Item2, "비밀번호 오류", AlertType.Error);
                            // On a rejected password the stored value is cleared and the account
                            // stays not logged in, so the user can retry on the same step.
                            item.AccountPassword = string.Empty;
                            return;
                        }
                    }
                    // In mock mode this point is reached without any validation call.
                    item.IsLogin = true;
                    AppLogger.System("[로그인] 계좌 로그인 성공" + (IsMockInvestment ? " (모의투자)" : ""));
                    BrokerLoginCompleted?.Invoke(this, EventArgs.Empty);
                    break;
                }
            }
        }

        #endregion
    }
}
