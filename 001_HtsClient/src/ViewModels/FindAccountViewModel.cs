/*
 * Drives an account-recovery screen through phone identity verification, account ID lookup and
 * password reset. VerifyCommand only raises ShowWebViewRequested; the verification JSON then
 * arrives through CompleteVerification, which parses it and starts the ID lookup. A successful
 * lookup sets IsResultVisible, which turns off VerifyCommand and turns on ChangePasswordCommand;
 * that shows the password form, whose entries come in through SetPassword and SetPasswordConfirm.
 * SubmitCommand stays disabled until ValidatePassword has passed and both entries match, and it
 * then sends FoundUserSn with the new password to GTSessionService.
 */
using HtsClient.Helpers;
using HtsClient.Models.Auth;
using HtsClient.Services;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace HtsClient.ViewModels
{
    /// <summary>
    /// 아이디 찾기 / 비밀번호 재설정 화면의 ViewModel (MVVM)
    ///
    /// 흐름: 본인인증(휴대폰) → UserSn 자동 조회 → 아이디 표시
    ///       → 비밀번호 변경(별도 화면) → 완료
    ///
    /// 비밀번호 타당성:
    ///   - 영문 + 숫자 + 특수문자 필수
    ///   - 8~16자 이내
    /// </summary>
    public class FindAccountViewModel : ObservableObject
    {
        // ── 상태 프로퍼티 ────────────────────────────────────────────────────

        private bool _isBusy = false;
        public bool IsBusy
        {
            get => _isBusy;
            // Setting IsBusy re-queries command state because VerifyCommand and SubmitCommand both
            // check it; without this, their buttons could stay enabled during a lookup or reset.
            set { SetProperty(ref _isBusy, value); CommandManager.InvalidateRequerySuggested(); }
        }

        private string _statusMessage = "본인인증을 통해 아이디 확인 및 비밀번호를 변경할 수 있습니다.";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private bool _isError = false;
        public bool IsError
        {
            get => _isError;
            private set => SetProperty(ref _isError, value);
        }

        private bool _isResultVisible = false;
        public bool IsResultVisible
        {
            get => _isResultVisible;
            set => SetProperty(ref _isResultVisible, value);
        }

        private string _foundUserSn = "";
        public string FoundUserSn
        {
            get => _foundUserSn;
            private set => SetProperty(ref _foundUserSn, value);
        }

        private string _foundUserId = "";
        public string FoundUserId
        {
            get => _foundUserId;
            private set => SetProperty(ref _foundUserId, value);
        }

        private string _certName = "";
        public string CertName
        {
            get => _certName;
            private set => SetProperty(ref _certName, value);
        }

        // 비밀번호 폼
        private bool _isPasswordFormVisible = false;
        public bool IsPasswordFormVisible
        {
            get => _isPasswordFormVisible;
            set => SetProperty(ref _isPasswordFormVisible, value);
        }

        private bool _isResetDone = false;
        public bool IsResetDone
        {
            get => _isResetDone;
            set => SetProperty(ref _isResetDone, value);
        }

        // ── 비밀번호 유효성 ─────────────────────────────────────────────────

        private bool _isPwValid = false;
        public bool IsPwValid
        {
            get => _isPwValid;
            private set { SetProperty(ref _isPwValid, value); CommandManager.InvalidateRequerySuggested(); }
        }

        private bool _isPwChecked = false;
        public bool IsPwChecked
        {
            get => _isPwChecked;
            private set { SetProperty(ref _isPwChecked, value); CommandManager.InvalidateRequerySuggested(); }
        }

        private string _pwStatusMessage = "";
        public string PwStatusMessage
        {
            get => _pwStatusMessage;
            private set => SetProperty(ref _pwStatusMessage, value);
        }

        // Command Parameter 대체 — 뷰(PasswordBox)에서 직접 주입
        internal string Password { get; private set; } = "";
        internal string PasswordConfirm { get; private set; } = "";

        // View에서 호출하는 헬퍼 — 커맨드 재평가 트리거
        internal void SetPassword(string v)
        {
            // Clearing IsPwChecked forces ValidatePassword to run again before SubmitCommand can
            // enable; IsPwValid keeps its old value, but CanSubmit needs both flags.
            Password = v;
            IsPwChecked = false; // 비밀번호 변경 시 검사 상태 초기화
            PwStatusMessage = "";
            CommandManager.InvalidateRequerySuggested();
        }

        internal void SetPasswordConfirm(string v)
        {
            PasswordConfirm = v;
            CommandManager.InvalidateRequerySuggested();
        }

        // 뷰에서 호출하는 유효성 검사
        internal void ValidatePassword()
        {
            // An empty password clears the message and marks it unchecked without touching
            // IsPwValid, which still blocks submission through IsPwChecked.
            if (string.IsNullOrEmpty(Password))
            {
                IsPwChecked = false;
                PwStatusMessage = "";
                return;
            }

            // Length counts UTF-16 characters, so exactly 8 or 16 passes; for example "ab1!" (4
            // characters) is rejected here before the character-class checks run.
            if (Password.Length < 8 || Password.Length > 16)
            {
                IsPwValid = false;
                PwStatusMessage = "비밀번호는 8 ~ 16자 이내로 입력해 주세요.";
                IsPwChecked = true;
                return;
            }

            bool hasLetter = Regex.IsMatch(Password, @"[a-zA-Z]");
            bool hasDigit = Regex.IsMatch(Password, @"[0-9]");
            // Only these ten characters count as special; "abc1234." has a letter and digits but
            // fails, while "abc1234!" passes all three checks.
            bool hasSpecial = Regex.IsMatch(Password, @"[@!#$%^&*_\-]");

            if (!hasLetter || !hasDigit || !hasSpecial)
            {
                IsPwValid = false;
                PwStatusMessage = "영문, 숫자, 특수문자를 모두 포함해야 합니다.";
                IsPwChecked = true;
                return;
            }

            IsPwValid = true;
            PwStatusMessage = "사용 가능한 비밀번호입니다.";
            IsPwChecked = true;
        }

        /// <summary>
        /// Combines busy state, form visibility, a passing validation and matching entries; editing
        /// the password resets IsPwChecked, so a changed password must be revalidated before submit
        /// re-enables.
        /// </summary>
        private bool CanSubmit =>
            !IsBusy
            && IsPasswordFormVisible
            && IsPwChecked
            && IsPwValid
            && !string.IsNullOrWhiteSpace(Password)
            && !string.IsNullOrWhiteSpace(PasswordConfirm)
            && Password == PasswordConfirm;

        private CertResult? _certData;
        public CertResult? CertData => _certData;
        public event Action? ShowWebViewRequested;
        public event Action? CloseRequested;
        public event Action? PasswordFormRequested;

        public string CertJson { get; private set; } = "";

        // ── 커맨드 ────────────────────────────────────────────────────────────

        /// <summary>본인인증 시작 (WebView 표시)</summary>
        public ICommand VerifyCommand { get; }
        public ICommand ChangePasswordCommand { get; }
        public ICommand SubmitCommand { get; }
        public ICommand CloseCommand { get; }

        public FindAccountViewModel()
        {
            // Only raises an event for the view to show the WebView; it is disabled while busy and
            // once an ID has been found.
            VerifyCommand = new RelayCommand(_ => ShowWebViewRequested?.Invoke(),
                _ => !IsBusy && !IsResultVisible);

            // Usable once, after a successful lookup: showing the form sets IsPasswordFormVisible,
            // which disables this command.
            ChangePasswordCommand = new RelayCommand(
                _ => ShowPasswordForm(),
                _ => IsResultVisible && !IsPasswordFormVisible);

            SubmitCommand = new RelayCommand(
                async _ => await ResetPasswordAsync(),
                _ => CanSubmit);

            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke());
        }

        // ── 본인인증 완료 → 아이디 자동 조회 ────────────────────────────────

        public void CompleteVerification(string certJson)
        {
            CertJson = certJson;
            _certData = CertResult.FromJson(certJson);
            if (_certData != null) CertName = _certData.Name;
            // The lookup is started without awaiting, so this method returns while the request is
            // in flight; IsBusy is already true by then because FindIdAsync sets it before its
            // first await.
            _ = FindIdAsync();
        }

        private async Task FindIdAsync()
        {
            IsBusy = true;
            StatusMessage = "아이디를 조회 중입니다...";
            // The finally block clears IsBusy even if the service call throws, so commands
            // re-enable after a failure.
            try
            {
                var result = await GTSessionService.FindIdAsync(_certData);
                if (result.Success)
                {
                    FoundUserSn = result.UserSn ?? "";
                    FoundUserId = result.UserId ?? "";
                    IsResultVisible = true;
                    IsError = false;
                }
                else
                {
                    StatusMessage = result.ErrorMessage ?? "아이디 조회 중 오류가 발생했습니다.";
                    IsError = true;
                }
            }
            finally { IsBusy = false; }
        }

        private void ShowPasswordForm()
        {
            // The flag is set before raising PasswordFormRequested so handlers see the form as
            // visible; the re-query then disables ChangePasswordCommand and lets CanSubmit be
            // evaluated.
            IsPasswordFormVisible = true;
            PasswordFormRequested?.Invoke();
            CommandManager.InvalidateRequerySuggested();
        }
        private async Task ResetPasswordAsync()
        {
            IsBusy = true;
            StatusMessage = "비밀번호를 변경 중입니다...";
            try
            {
                // The reset targets the serial number from the earlier lookup and the Password
                // value; CanSubmit has already ensured it equals PasswordConfirm.
                var result = await GTSessionService.ResetPasswordAsync(FoundUserSn, Password);
                if (result.Success)
                {
                    // IsResetDone is the only signal of success here; failure shows the service
                    // message or a default text and sets IsError.
                    IsResetDone = true;
                    IsError = false;
                }
                else
                {
                    StatusMessage = result.ErrorMessage ?? "비밀번호 변경 중 오류가 발생했습니다.";
                    IsError = true;
                }
            }
            finally { IsBusy = false; }
        }
    }
}
