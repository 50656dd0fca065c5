/*
 * Declares the strategy actions that both desktop and mobile callers use: creating, running,
 * editing, stopping and deleting strategies, settling a pending server version, and subscribing to
 * system strategies. CreateSelfStrategy hands back the new id. Exactly two members, applying an
 * update and subscribing, return tasks.
 */
using RenlaTix.Shared.Contracts;

namespace HtsClient.Operations
{
    /// <summary>
    /// 전략 operation 계약 (데스크톱 전략 화면과 모바일 명령이 함께 사용).
    /// </summary>
    public interface IStrategyOperations
    {
        OperationResult<string> CreateSelfStrategy(SelfStrategyCreateRequest request);
        OperationResult ExecuteStrategy(string strategyId);
        OperationResult EditStrategy(StrategyEditRequest request);
        OperationResult StopStrategy(string stockCode);
        OperationResult ForceStopStrategy(string stockCode);
        OperationResult DeleteStrategy(string strategyIdOrStockCode);
        Task<OperationResult> ApplyPendingUpdateAsync(string stockCode);
        OperationResult RejectPendingUpdate(string stockCode);
        Task<OperationResult> SubscribeSystemStrategyAsync(string strategyId);
        OperationResult UnsubscribeSystemStrategy(string strategyId);
    }
}
