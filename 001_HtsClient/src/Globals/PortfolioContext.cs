/*
 * Works out how much cash each new stock purchase gets, from the portfolio settings, the account's
 * D+2 deposit and the running executions in StrategyContext. LoadFromSettings copies the settings
 * into static properties. The counts and amounts are recomputed on every read, so they follow
 * changes in ActiveExecutions and the balance without any refresh call. Domestic sums are in won
 * (long) and overseas ones in dollars (double).
 */
using HtsClient.Models.Strategy;

namespace HtsClient.Globals
{
    /// <summary>
    /// 포트 설정(시장별 최대 종목수, 현금비중, 수동 매수금액)과 잔고·실행 중 전략에서 계산한 금액.
    /// 현금비중은 비율(0.2 = 20%)로 둔다.
    /// </summary>
    public static class PortfolioContext
    {
        public static int DomesticPortMaxCount { get; set; } = 5;
        public static double DomesticCashRatio { get; set; } = 0.2;
        public static bool DomesticIsManualAmount { get; set; }
        public static long DomesticManualAmount { get; set; }

        public static int OverseasPortMaxCount { get; set; } = 5;
        public static double OverseasCashRatio { get; set; } = 0.2;
        public static bool OverseasIsManualAmount { get; set; }
        public static double OverseasManualAmount { get; set; }

        /// <summary>
        /// Copies every field of both market blocks. Until this runs, the defaults above apply: 5
        /// ports, a 0.2 cash ratio and an automatic amount.
        /// </summary>
        public static void LoadFromSettings(PortfolioSettings settings)
        {
            DomesticPortMaxCount = settings.Domestic.PortMaxCount;
            DomesticCashRatio = settings.Domestic.CashRatio;
            DomesticIsManualAmount = settings.Domestic.IsManualAmount;
            DomesticManualAmount = settings.Domestic.ManualAmount;
            OverseasPortMaxCount = settings.Overseas.PortMaxCount;
            OverseasCashRatio = settings.Overseas.CashRatio;
            OverseasIsManualAmount = settings.Overseas.IsManualAmount;
            OverseasManualAmount = settings.Overseas.ManualAmount;
        }

        /// <summary>
        /// An execution counts as overseas only when its Market is MarketType.Overseas; every other
        /// market value falls into the domestic group.
        /// </summary>
        private static IEnumerable<StrategyExecution> Running(bool overseas) =>
            StrategyContext.ActiveExecutions.Where(e => e.IsRunning && (e.Market == MarketType.Overseas) == overseas);

        public static int DomesticUsedPortCount => Running(false).Count();
        public static int OverseasUsedPortCount => Running(true).Count();

        /// <summary>대기자금: 실행 중 전략에 배정됐지만 아직 매수에 쓰지 않은 금액 (원)</summary>
        public static long PendingMoney => Running(false).Sum(e => Math.Max(0, e.AllocatedMoneyKrw - e.UsedMoneyKrw));
        /// <summary>
        /// Each running execution adds whatever remains of its allocation. Math.Max turns an
        /// overspent execution into 0, so it cannot lower the total.
        /// </summary>
        public static double UsdPendingMoney => Running(true).Sum(e => Math.Max(0, e.AllocatedMoneyUsd - e.UsedMoneyUsd));

        /// <summary>매수가능: 예수금(D+2)에서 대기자금을 뺀 금액</summary>
        public static long AvailableMoney => (long)AccountContext.MyAccountBalance.d2_dpo - PendingMoney;
        /// <summary>
        /// This is not clamped, so it goes negative when pending money exceeds the cash; the
        /// per-stock amounts below then return 0.
        /// </summary>
        public static double UsdAvailableMoney => AccountContext.MyAccountBalance.UsdCashBalance - UsdPendingMoney;

        /// <summary>종목당 금액: 수동이면 입력 금액, 아니면 매수가능 × (1 - 현금비중) ÷ 남은 포트 (원 단위 절사)</summary>
        public static long DomesticPerStockAmount
        {
            get
            {
                if (DomesticIsManualAmount) return DomesticManualAmount;
                // Free ports, e.g. max 5 with 2 running gives 3. With 10,000,000 won available and
                // a ratio of 0.2, the cast gives 8,000,000, and integer division by 3 yields
                // 2,666,666 won.
                int ports = DomesticPortMaxCount - DomesticUsedPortCount;
                long available = AvailableMoney;
                // No free port or no money returns 0 instead of a negative amount or a division by
                // zero.
                if (ports <= 0 || available <= 0) return 0;
                return (long)(available * (1.0 - DomesticCashRatio)) / ports;
            }
        }

        public static double OverseasPerStockAmount
        {
            get
            {
                // Uses the same formula as the domestic amount but without truncation, so
                // fractions of a dollar remain.
                if (OverseasIsManualAmount) return OverseasManualAmount;
                int ports = OverseasPortMaxCount - OverseasUsedPortCount;
                double available = UsdAvailableMoney;
                if (ports <= 0 || available <= 0) return 0;
                return available * (1.0 - OverseasCashRatio) / ports;
            }
        }
    }
}
