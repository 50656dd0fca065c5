/*
 * Backs a sign-up window that offers two routes. In the main route, a command asks for identity
 * verification, CompleteVerification receives the result JSON and moves to step 1, and the user
 * then enters an id, password and email. Each field is checked locally, the id is also checked
 * against the server, and Submit is enabled only when every check has passed and the terms are
 * agreed. The second route migrates an existing account: it logs in to the legacy service with the
 * entered credentials and registers that account again through the same registration call. Results
 * leave through events, and IsBusy disables the commands while a request runs.
 */
using HtsClient.Helpers;
using HtsClient.Models.Auth;
using HtsClient.Services;
using HtsClient.Views;
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace HtsClient.ViewModels
{
    public class RegisterViewModel : ObservableObject
    {
        // -------------------------
        // Step
        // -------------------------
        private int _currentStep;
        /// <summary>
        /// Starts at 0 and is set to 1 only by CompleteVerification.
        /// </summary>
        public int CurrentStep { get => _currentStep; private set => SetProperty(ref _currentStep, value); }

        // -------------------------
        // 공통 Busy
        // -------------------------
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                SetProperty(ref _isBusy, value);
                // Asking WPF to requery makes command buttons turn disabled as soon as a request
                // starts and enabled again when it ends. The same call follows every setter that
                // feeds a CanExecute.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // -------------------------
        // ① 인증 영역
        // -------------------------
        private string _certName = "";
        /// <summary>
        /// The Cert properties are read-only for the view. CompleteVerification fills them from the
        /// parsed verification result, with the phone number formatted.
        /// </summary>
        public string CertName { get => _certName; private set => SetProperty(ref _certName, value); }

        private string _certBirthday = "";
        public string CertBirthday { get => _certBirthday; private set => SetProperty(ref _certBirthday, value); }

        private string _certPhone = "";
        public string CertPhone { get => _certPhone; private set => SetProperty(ref _certPhone, value); }

        // -------------------------
        // ① 계정정보
        // -------------------------
        private string _userId = "";
        public string UserId
        {
            get => _userId;
            set
            {
                // Editing the id cancels the previous duplicate check, so CanSubmit stays false
                // until the id is checked again.
                if (SetProperty(ref _userId, value))
                {
                    IsIdChecked = false;
                    IdCheckMessage = "";
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// The first entry switches the email to a typed domain. SelectedEmailDomain compares
        /// against this exact string to set IsCustomDomain.
        /// </summary>
        public string[] EmailDomains { get; } = { "직접입력", "naver.com", "gmail.com", "daum.net" };

        private string _emailLocal = "";
        public string EmailLocal
        {
            get => _emailLocal;
            set
            {
                // Any change to the email parts clears the earlier validation, so ValidateEmail
                // must run again before Submit is possible.
                if (SetProperty(ref _emailLocal, value))
                {
                    IsEmailChecked = false;
                    EmailCheckMessage = "";
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private string _selectedEmailDomain = "naver.com";
        public bool IsCustomDomain
        {
            get => _isCustomDomain;
            private set => SetProperty(ref _isCustomDomain, value);
        }
        private bool _isCustomDomain;
        public string SelectedEmailDomain
        {
            get => _selectedEmailDomain;
            set
            {
                if (SetProperty(ref _selectedEmailDomain, value))
                {
                    // Choosing the first list entry turns on the custom domain input. Choosing any
                    // other entry turns it off, and the typed domain is then ignored.
                    IsCustomDomain = value == "직접입력";
                    IsEmailChecked = false;
                    EmailCheckMessage = "";
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private string _emailDomainCustom = "";
        public string EmailDomainCustom
        {
            get => _emailDomainCustom;
            set
            {
                if (SetProperty(ref _emailDomainCustom, value))
                {
                    IsEmailChecked = false;
                    EmailCheckMessage = "";
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string Email
        {
            get { return string.IsNullOrWhiteSpace(EmailLocal) ? "" : EmailLocal.Trim() + "@" + (IsCustomDomain ? EmailDomainCustom?.Trim() : SelectedEmailDomain); }
        }

        private bool _isIdChecked;
        /// <summary>
        /// IsIdChecked only means a check has run. Whether the id can be used is held separately in
        /// IdAvailable.
        /// </summary>
        public bool IsIdChecked { get => _isIdChecked; private set { SetProperty(ref _isIdChecked, value); CommandManager.InvalidateRequerySuggested(); } }

        private bool _idAvailable;
        public bool IdAvailable { get => _idAvailable; private set => SetProperty(ref _idAvailable, value); }

        private string _idCheckMessage = "";
        public string IdCheckMessage { get => _idCheckMessage; private set => SetProperty(ref _idCheckMessage, value); }

        private string _step1Status = "";
        public string Step1Status { get => _step1Status; set => SetProperty(ref _step1Status, value); }

        private bool _isTermsAgreed;
        public bool IsTermsAgreed { get => _isTermsAgreed; set { SetProperty(ref _isTermsAgreed, value); CommandManager.InvalidateRequerySuggested(); } }

        private bool _isMarketingAgreed;
        public bool IsMarketingAgreed { get => _isMarketingAgreed; set => SetProperty(ref _isMarketingAgreed, value); }

        // -------------------------
        // 비밀번호
        // -------------------------
        internal string Password { get; private set; } = "";
        /// <summary>
        /// The password is set through this method rather than a bound property. Each change resets
        /// IsPwChecked, so the password must be validated again before Submit.
        /// </summary>
        internal void SetPassword(string v) { Password = v; IsPwChecked = false; PwFormatMessage = ""; CommandManager.InvalidateRequerySuggested(); }

        internal string PasswordConfirm { get; private set; } = "";
        /// <summary>
        /// The confirmation has no validation of its own. CanSubmit only requires it to equal
        /// Password exactly.
        /// </summary>
        internal void SetPasswordConfirm(string v) { PasswordConfirm = v; CommandManager.InvalidateRequerySuggested(); }

        private bool _isPwValid;
        public bool IsPwValid { get => _isPwValid; private set { SetProperty(ref _isPwValid, value); CommandManager.InvalidateRequerySuggested(); } }

        private bool _isPwChecked;
        public bool IsPwChecked { get => _isPwChecked; private set { SetProperty(ref _isPwChecked, value); CommandManager.InvalidateRequerySuggested(); } }

        private string _pwFormatMessage = "";
        public string PwFormatMessage { get => _pwFormatMessage; private set => SetProperty(ref _pwFormatMessage, value); }

        private bool _isEmailValid;
        public bool IsEmailValid { get => _isEmailValid; private set { SetProperty(ref _isEmailValid, value); CommandManager.InvalidateRequerySuggested(); } }

        private bool _isEmailChecked;
        public bool IsEmailChecked { get => _isEmailChecked; private set { SetProperty(ref _isEmailChecked, value); CommandManager.InvalidateRequerySuggested(); } }

        private string _emailCheckMessage = "";
        public string EmailCheckMessage { get => _emailCheckMessage; private set => SetProperty(ref _emailCheckMessage, value); }

        /// <summary>
        /// Checks in order: empty input clears the result, then length must be 8 to 16, then the
        /// password must contain at least one letter, one digit and one listed special character.
        /// Example: "abc12@" fails on length, while "abcd1234" passes length but fails for lacking
        /// a special character.
        /// </summary>
        internal void ValidatePassword()
        {
            if (string.IsNullOrEmpty(Password))
            {
                IsPwChecked = false;
                PwFormatMessage = "";
                return;
            }

            // 검증 순서 (8~16자 -> 영문,숫자,특수문자)
            if (Password.Length < 8 || Password.Length > 16)
            {
                IsPwValid = false;
                PwFormatMessage = "비밀번호는 8 ~ 16자 이내로 입력해 주세요.";
                IsPwChecked = true;
                return;
            }

            // Each pattern only tests that such a character is present, so characters outside
            // these sets are not rejected.
            bool hasEn = Regex.IsMatch(Password, "[a-zA-Z]");
            bool hasNum = Regex.IsMatch(Password, "[0-9]");
            // The accepted special characters are @ ! # $ % ^ & * _ and an escaped hyphen.
            bool hasSpec = Regex.IsMatch(Password, "[@!#$%^&*_\\-]");

            if (!hasEn || !hasNum || !hasSpec)
            {
                IsPwValid = false;
                PwFormatMessage = "영문, 숫자, 특수문자를 모두 포함해야 합니다.";
                IsPwChecked = true;
                return;
            }

            IsPwValid = true;
            PwFormatMessage = "사용 가능한 비밀번호입니다.";
            IsPwChecked = true;
        }

        /// <summary>
        /// An empty local part clears the result. The local part may hold only ASCII letters,
        /// digits, dot, underscore and hyphen. A domain from the list is accepted as is, while a
        /// typed domain must be non-empty and end in a dot and at least two letters:
        /// "mail.example.co" passes, "example" fails.
        /// </summary>
        internal void ValidateEmail()
        {
            string local = EmailLocal?.Trim() ?? "";
            string domain = IsCustomDomain ? (EmailDomainCustom?.Trim() ?? "") : SelectedEmailDomain;

            if (string.IsNullOrEmpty(local))
            {
                IsEmailChecked = false;
                EmailCheckMessage = "";
                return;
            }

            if (!Regex.IsMatch(local, @"^[a-zA-Z0-9._\-]+$"))
            {
                IsEmailValid = false;
                EmailCheckMessage = "이메일에 사용할 수 없는 문자가 포함되어 있습니다.";
                IsEmailChecked = true;
                return;
            }

            if (IsCustomDomain)
            {
                if (string.IsNullOrEmpty(domain))
                {
                    IsEmailValid = false;
                    EmailCheckMessage = "도메인을 입력해 주세요.";
                    IsEmailChecked = true;
                    return;
                }
                if (!Regex.IsMatch(domain, @"^[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}$"))
                {
                    IsEmailValid = false;
                    EmailCheckMessage = "올바른 도메인 형식을 입력해 주세요.  예) example.com";
                    IsEmailChecked = true;
                    return;
                }
            }

            IsEmailValid = true;
            // The success message shows the assembled address so the user can see exactly what
            // will be sent.
            EmailCheckMessage = $"이메일 주소:  {local}@{domain}";
            IsEmailChecked = true;
        }

        // -------------------------
        // 계정 이관(기존 계정 조회)
        // -------------------------
        private string _legacyUserId = "";
        /// <summary>
        /// The legacy id feeds LegacyMigrateCommand's CanExecute, so each change requeries the
        /// commands.
        /// </summary>
        public string LegacyUserId
        {
            get => _legacyUserId;
            set
            {
                SetProperty(ref _legacyUserId, value);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        internal string LegacyPassword { get; private set; } = "";
        /// <summary>
        /// As with Password, the legacy password is set through a method, and each change requeries
        /// the commands.
        /// </summary>
        internal void SetLegacyPassword(string v) { LegacyPassword = v; CommandManager.InvalidateRequerySuggested(); }

        private string _legacyStatus = "";
        public string LegacyStatus { get => _legacyStatus; set => SetProperty(ref _legacyStatus, value); }

        private bool _legacyIsTermsAgreed;
        public bool LegacyIsTermsAgreed { get => _legacyIsTermsAgreed; set { SetProperty(ref _legacyIsTermsAgreed, value); CommandManager.InvalidateRequerySuggested(); } }

        private bool _legacyIsMarketingAgreed;
        public bool LegacyIsMarketingAgreed { get => _legacyIsMarketingAgreed; set => SetProperty(ref _legacyIsMarketingAgreed, value); }

        // -------------------------
        // Commands
        // -------------------------
        public ICommand VerifyCommand { get; }
        public ICommand CheckIdCommand { get; }
        public ICommand SubmitCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand LegacyMigrateCommand { get; }

        // -------------------------
        // UI 전환 이벤트
        // -------------------------
        public event Action? ShowWebViewRequested;
        public event Action? VerificationCompleted;
        public event Action? CloseRequested;
        public event Action? RegisterCompleted;
        public event Action<BossUserEntity>? LegacyMigrateCompleted;

        public RegisterViewModel()
        {
            // This command only raises ShowWebViewRequested. The verification result is delivered
            // separately, through CompleteVerification.
            VerifyCommand = new RelayCommand(_ => ShowWebViewRequested?.Invoke(), _ => !IsBusy);
            // The duplicate check can start only when the id is not blank. Length and character
            // rules are applied inside CheckIdAsync.
            CheckIdCommand = new RelayCommand(async _ => await CheckIdAsync(), _ => !IsBusy && !string.IsNullOrWhiteSpace(UserId));
            SubmitCommand = new RelayCommand(async _ => await SubmitAsync(), _ => CanSubmit);
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke());
            // Migration needs a legacy id, a legacy password and agreement to the terms. Marketing
            // consent is optional.
            LegacyMigrateCommand = new RelayCommand(async _ => await LegacyMigrateAsync(),
                _ => !IsBusy
                    && !string.IsNullOrWhiteSpace(LegacyUserId)
                    && !string.IsNullOrWhiteSpace(LegacyPassword)
                    && LegacyIsTermsAgreed);
        }


        /// <summary>
        /// Requires the id to be checked and available, the password to be checked, valid and equal
        /// to its confirmation, the email to be checked and valid, a typed domain when custom is
        /// selected, and agreement to the terms. Marketing consent is not required.
        /// </summary>
        private bool CanSubmit =>
            !IsBusy && IsIdChecked && IdAvailable && !string.IsNullOrWhiteSpace(UserId) && IsPwChecked && IsPwValid && !string.IsNullOrWhiteSpace(Password) && !string.IsNullOrWhiteSpace(PasswordConfirm) && Password == PasswordConfirm && IsEmailChecked && IsEmailValid && !string.IsNullOrWhiteSpace(EmailLocal) && (!IsCustomDomain || !string.IsNullOrWhiteSpace(EmailDomainCustom)) && IsTermsAgreed;

        // 본인인증 결과 (회원가입 request에 같이 보낼용)
        public CertResult? CertData { get; private set; }

        /// <summary>
        /// The raw verification JSON, stored even when parsing it returns null.
        /// </summary>
        public string CertJson { get; private set; } = "";

        // -------------------------
        // 본인인증 결과 수신
        // -------------------------
        public void CompleteVerification(string certJson)
        {
            // If FromJson returns null, the Cert fields stay empty but the step still advances.
            // SubmitAsync then sends empty strings for every verification field.
            CertJson = certJson;
            CertData = CertResult.FromJson(certJson);

            if (CertData is not null)
            {
                CertName = CertData.Name;
                CertBirthday = CertData.Birthday;
                   CertPhone = FormatPhone(CertData.Phone);
            }
            CurrentStep = 1;
            VerificationCompleted?.Invoke();
        }
        /// <summary>
        /// An 11-digit "01011112222" becomes "010-1111-2222". A 10-digit "0211112222" becomes
        /// "021-111-2222". Any other length is returned unchanged.
        /// </summary>
        private static string FormatPhone(string phone) =>
            phone.Length == 10 ? $"{phone[..3]}-{phone[3..6]}-{phone[6..]}"
            : phone.Length == 11 ? $"{phone[..3]}-{phone[3..7]}-{phone[7..]}"
            : phone;

        // -------------------------
        // ID 중복확인
        // -------------------------
        private async Task CheckIdAsync()
        {
            // Busy is set before the local checks, so the command is disabled for the whole check,
            // including early returns.
            IsBusy = true;
            IdCheckMessage = "";
            try
            {
                // 클라이언트 검증 (틀리면 중복 검사로 넘어가지 않음)
                if (UserId.Length < 2 || UserId.Length > 12)
                {
                    IdAvailable = false;
                    IdCheckMessage = "아이디는 2 ~ 12자 이내로 입력해 주세요.";
                    IsIdChecked = true;
                    return;
                }

                // Allows only precomposed Hangul syllables, ASCII letters and digits. Spaces and
                // symbols fail here, and the server is never asked.
                if (!Regex.IsMatch(UserId, "^[가-힣a-zA-Z0-9]+$"))
                {
                    IdAvailable = false;
                    IdCheckMessage = "한글, 영문, 숫자만 사용 가능합니다.";
                    IsIdChecked = true;
                    return;
                }

                // The server is asked only after both local rules pass.
                GTSessionService.CheckIdResult result = await GTSessionService.CheckUserIdAsync(UserId);

                // An error message from the service takes priority over Exists and marks the id as
                // unavailable.
                if (result.ErrorMessage != null)
                {
                    IdAvailable = false;
                    IdCheckMessage = result.ErrorMessage;
                }
                else if (result.Exists)
                {
                    IdAvailable = false;
                    IdCheckMessage = "이미 사용 중인 아이디입니다.";
                }
                else
                {
                    IdAvailable = true;
                    IdCheckMessage = "사용 가능한 아이디입니다.";
                }
                // IsIdChecked is set in all three server outcomes, as it is in the local failures,
                // so the message shown always matches IdAvailable.
                IsIdChecked = true;
            }
            finally
            {
                // The finally block re-enables the commands whether the check returned early,
                // finished or threw.
                IsBusy = false;
            }
        }

        // -------------------------
        // 계정 이관 (기존 BOSS 계정 조회 → verified 계정으로 등록)
        // -------------------------
        private async Task LegacyMigrateAsync()
        {
            IsBusy = true;
            LegacyStatus = "기존 계정 확인 중입니다...";
            try
            {
                // 1. 레거시 서버에서 계정 조회 (비밀번호 검증 포함)
                var loginResult = await GTSessionService.LegacyLoginAsync(LegacyUserId, LegacyPassword);
                // A failed login clears the status and shows a blocking error box on the UI
                // dispatcher, and nothing is registered.
                if (!loginResult.Success)
                {
                    LegacyStatus = "";
                    Application.Current.Dispatcher.Invoke(() =>
                        CustomMessageBox.ShowError(loginResult.ErrorMessage ?? "이관 처리 중 오류가 발생했습니다.", "[알림]"));
                    return;
                }

                // 2. 이관 데이터 확인 (기존 비밀번호 그대로 사용)
                var boss = loginResult.User!;

                // 3. 서버에 verified 계정으로 등록
                LegacyStatus = "계정 정보 이관 중입니다...";
                // 이관 시 비밀번호는 해시로 변환 후 전송
                var registerResult = await GTSessionService.RegisterUserAsync(new RegisterRequest
                {
                    SystemCode = "SYS001",
                    UserId = boss.Username,
                    Password = GTSessionService.HashPassword(LegacyPassword),
                    Name = boss.Name,
                    Email = boss.Email ?? "",
                    Phone = boss.PhoneNumber,
                    Birthday = boss.BirthDay.ToString("yyyy-MM-dd"),
                    Gender = boss.Gender,
                    Foreigner = false,
                    Memo = boss.Memo ?? "",
                    Admin = boss.IsAdmin,
                    AllowTerms = LegacyIsTermsAgreed,
                    AllowMarketing = LegacyIsMarketingAgreed,
                    // 이관 계정은 본인인증 정보 없음
                    IdentityVerificationId = null,
                    ImpUid = null,
                    Carrier = null,
                    VerifiedAt = null,
                    Ci = null,
                    Di = null,
                });

                // The request above reuses the legacy account's username and profile rather than
                // the typed id. It hashes the entered legacy password with the same HashPassword
                // call SubmitAsync uses, and leaves every verification field null.
                if (!registerResult.Success)
                {
                    LegacyStatus = "";
                    Application.Current.Dispatcher.Invoke(() =>
                        CustomMessageBox.ShowError(registerResult.ErrorMessage ?? "계정 등록 중 오류가 발생했습니다.", "[알림]"));
                    return;
                }

                LegacyStatus = "";
                // On success the legacy user record is passed to LegacyMigrateCompleted listeners.
                // Both failure paths and success clear LegacyStatus first.
                LegacyMigrateCompleted?.Invoke(boss);
            }
            finally
            {
                IsBusy = false;
            }
        }

        // -------------------------
        // 회원가입 (본인인증 정보 포함)
        // -------------------------
        private async Task SubmitAsync()
        {
            // The progress text is not cleared on success. On failure it is replaced by the error,
            // shown inline rather than in a message box.
            IsBusy = true;
            Step1Status = "회원가입 처리 중입니다...";

            try
            {
                // CertifiedAt을 한국 표준시(+09:00) ISO 8601 형식으로 변환
                string? verifiedAtKst = CertData is null ? ""
               : CertData.CertifiedAtUtc.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-ddTHH:mm:sszzz");

                // VerifiedAt is the verification time moved to a +09:00 offset, so a UTC time of
                // 03:00:00 is written with hour 12 and suffix +09:00. Without verification data it
                // is an empty string.
                var registerResult = await GTSessionService.RegisterUserAsync(new RegisterRequest
                {
                    SystemCode = "SYS001",
                    UserId = UserId,
                    Password = GTSessionService.HashPassword(Password),
                    Name = CertData?.Name ?? "",
                    Email = Email,
                    Phone = CertData?.Phone ?? "",
                    Birthday = CertData?.Birthday ?? "",
                    Gender = CertData?.Gender ?? "",
                    Foreigner = CertData?.Foreigner ?? false,
                    Memo = "",
                    Admin = false,
                    AllowTerms = IsTermsAgreed,
                    AllowMarketing = IsMarketingAgreed,
                    IdentityVerificationId = CertData?.MerchantUid ?? "",
                    ImpUid = CertData?.ImpUid ?? "",
                    Carrier = CertData?.Carrier ?? "",
                    VerifiedAt = verifiedAtKst,
                    Ci = CertData?.Ci ?? "",
                    Di = CertData?.Di ?? "",
                });

                if (!registerResult.Success)
                {
                    Step1Status = registerResult.ErrorMessage ?? "회원가입 중 오류가 발생했습니다.";
                    return;
                }

                // RegisterCompleted is raised only after the service reports success. Busy is
                // cleared in finally in every case.
                RegisterCompleted?.Invoke();
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
