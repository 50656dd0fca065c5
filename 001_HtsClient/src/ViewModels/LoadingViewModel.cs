/*
 * Runs the startup loading sequence, calling YuantaService one step at a time for stock lists, the
 * logged-in account's balances, open and filled orders, and order-notification registration. Each
 * step updates StatusMessage and Progress, calls its function synchronously, then pauses 500 ms;
 * step results are not checked, so every step runs in order. Afterwards saved portfolio settings
 * are loaded into PortfolioContext, Progress is set to 100 and DataLoadingCompleted is raised.
 */
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Services;
using HtsClient.Views;

namespace HtsClient.ViewModels
{
    public class LoadingViewModel : ObservableObject
    {
        private double _progress;
        private string _statusMessage = "초기 환경을 확인하고 있습니다...";

        // 로딩 완료 시 MainWindow에서 메인 화면으로 전환 트리거
        public event EventHandler? DataLoadingCompleted;

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public readonly YuantaService _yuantaService;

        public LoadingViewModel(YuantaService yuantaService)
        {
            _yuantaService = yuantaService;
        }

        // 실제 데이터를 불러오는 비동기 작업 수행
        public async Task RunLoadingAsync()
        {
            // The last entry has no action and only shows its message, still adding a progress
            // increment and a 500 ms delay.
            var steps = new (string Message, Func<bool>? Action)[] {
                ("국내 주식 종목을 불러오는 중 입니다.", LoadingYuantaKoreaStock),
                ("미국 주식 종목을 불러오는 중 입니다.", LoadingYuantaUSAStock),
                ("계좌 정보를 조회하고 있습니다.", LoadingYuantaAccountBalance),
                ("미 체결 정보를 조회하고 있습니다.", LoadingYuantaAccountNotChegyol),
                ("체결 내역 정보를 조회하고 있습니다.", LoadingYuantaAccountChegyol),
                ("실시간 체결통보를 등록하고 있습니다." , RegisterOrderNotification),
                ("메인 HTS 화면으로 이동합니다...", null)
            };

            foreach (var step in steps)
            {
                StatusMessage = step.Message;
                // This is integer division: with 7 steps, 100 / 7 = 14, so progress reaches 98 and
                // the assignment after the loop sets the final 100.
                Progress += 100 / steps.Count();

                // 실제 로직 실행
                step.Action?.Invoke();
                // Seven steps at 500 ms each add at least 3.5 s to startup, however fast the
                // service calls return.
                await Task.Delay(500);
            }

            // 포트폴리오 설정 파일 로드
            var portfolioSettings = StrategyStorageService.LoadPortfolioSettings();
            // A null settings result skips PortfolioContext loading; Progress and completion are
            // still reported.
            if (portfolioSettings != null) PortfolioContext.LoadFromSettings(portfolioSettings);

            Progress = 100;
            DataLoadingCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows an info alert, then finds the first logged-in account and returns the first
        /// element of the subscription check for its number; with no logged-in account it returns
        /// false.
        /// </summary>
        private bool AccountValidation()
        {
            AlertDialog.Show("메세지 확인", "알림", AlertType.Info);

            var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (account == null) return false;

            // 유안타 시세 구독 VTS 대체서비스 이용 약정 체결 체크
            return _yuantaService.IsSubscribeContents(account.AccountNumber).Item1;
        }

        private bool LoadingYuantaKoreaStock()
        {
            return _yuantaService.GetStockList(YuantaService.MARKET_TYPE_INTERNAL);
        }

        private bool LoadingYuantaUSAStock()
        {
            return _yuantaService.GetStockList(YuantaService.MARKET_TYPE_GLOBAL_STOCK);
        }

        private bool LoadingYuantaAccountBalance()
        {
            var accountInfo = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (accountInfo == null) return false;

            // Each account step targets the first account with IsLogin set and returns false when
            // none exists; the overseas load's result is discarded and only the domestic call's
            // first tuple element is returned.
            _yuantaService.LoadOverseasBalance(accountInfo);
            return _yuantaService.LoadAccountBalance(accountInfo, -1).Item1;
        }

        private bool LoadingYuantaAccountNotChegyol()
        {
            var accountInfo = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (accountInfo == null) return false;

            _yuantaService.LoadOverseasNotChegyol(accountInfo, -1);
            return _yuantaService.LoadAccountNotChegyol(accountInfo, -1).Item1;
        }

        private bool LoadingYuantaAccountChegyol()
        {
            var accountInfo = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (accountInfo == null) return false;

            _yuantaService.LoadOverseasChegyol(accountInfo, -1);
            return _yuantaService.LoadAccountTodayChegyol(accountInfo, -1).Item1;
        }

        private bool RegisterOrderNotification()
        {
            return _yuantaService.RegisterOrderNotification().Item1;
        }
    }
}
