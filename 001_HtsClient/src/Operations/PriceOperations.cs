using HtsClient.Services;
using RenlaTix.Shared.Contracts;

namespace HtsClient.Operations
{
    /// <summary>
    /// 시세 구독 bridge. MobilePriceManager.HandlePriceRequest 로 위임.
    /// </summary>
    internal class PriceOperations : OperationServiceBase, IPriceOperations
    {
        private readonly System.Func<MobilePriceManager> _getPriceManager;

        /// <summary>
        /// 시세 구독 관리자 조회 함수를 주입하고 생성.
        /// </summary>
        public PriceOperations(System.Func<MobilePriceManager> getPriceManager)
        {
            _getPriceManager = getPriceManager;
        }

        /// <summary>
        /// 종목 시세 구독/해제를 수행.
        /// </summary>
        public OperationResult SubscribePrice(string stockCode, bool subscribe)
        {
            if (string.IsNullOrEmpty(stockCode)) return OperationResult.Fail("stockCode required");
            // The manager is resolved on each call and may still be null before initialisation.
            var pm = _getPriceManager();
            if (pm == null) return OperationResult.Fail("PriceManager 미초기화");
            // The subscription runs on the caller's thread and not through ExecuteOnUi, unlike the
            // order calls.
            pm.HandlePriceRequest(stockCode, subscribe);
            // Ok is returned once HandlePriceRequest returns. Nothing here confirms that the
            // subscription took effect.
            return OperationResult.Ok(subscribe ? $"{stockCode} 시세 구독" : $"{stockCode} 시세 해제");
        }

        // ── 호가 / 워치 알림 ──
        // MobilePriceManager 직접 경로를 사용하므로 처리 없이 성공으로 통과.
        /// <summary>
        /// 호가 스트림 구독/해제 - 처리 없이 통과.
        /// </summary>
        public OperationResult SubscribeHoga(string stockCode, bool subscribe)
            => OperationResult.Ok("SubscribeHoga: MobilePriceManager 직접 경로 사용");

        /// <summary>
        /// 워치 알림 설정 - 처리 없이 통과.
        /// </summary>
        public OperationResult SetWatchAlert(string stockCode, double targetPrice, string direction)
            => OperationResult.Ok("SetWatchAlert: MobilePriceManager 직접 경로 사용");

        /// <summary>
        /// 워치 알림 제거 - 처리 없이 통과.
        /// </summary>
        public OperationResult RemoveWatchAlert(string stockCode)
            => OperationResult.Ok("RemoveWatchAlert: MobilePriceManager 직접 경로 사용");
    }
}
