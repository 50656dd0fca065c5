/*
 * Adds and removes watchlist stock codes for mobile commands. Each call rejects an empty code on
 * the calling thread. It then changes WatchlistContext and writes the full code list on the UI
 * thread through ExecuteOnUi, which returns the lambda's result.
 */
using HtsClient.Globals;
using HtsClient.Services;

namespace HtsClient.Operations
{
    /// <summary>
    /// 관심종목 추가/삭제. WatchlistContext 변경은 UI 스레드에서 하고 StrategyStorageService로 저장한다.
    /// </summary>
    public class WatchlistOperations : OperationServiceBase, IWatchlistOperations
    {
        public OperationResult Add(string stockCode)
        {
            // The empty-code check runs before any UI-thread work is queued.
            if (string.IsNullOrEmpty(stockCode)) return OperationResult.Fail("종목코드 없음");
            return ExecuteOnUi(() =>
            {
                // 중복이거나 10개가 차 있으면 false
                if (!WatchlistContext.Add(stockCode)) return OperationResult.Fail("추가 실패 (중복 또는 10개 초과)");
                StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
                return OperationResult.Ok($"관심종목 추가: {stockCode}");
            });
        }

        public OperationResult Remove(string stockCode)
        {
            if (string.IsNullOrEmpty(stockCode)) return OperationResult.Fail("종목코드 없음");
            return ExecuteOnUi(() =>
            {
                // Remove's result is not checked, so removing an absent code still saves the list
                // and reports success.
                WatchlistContext.Remove(stockCode);
                StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
                return OperationResult.Ok($"관심종목 삭제: {stockCode}");
            });
        }
    }
}
