/*
 * Shared static collections of strategies, their executions and order logs, with filtered views
 * and lookups over them. The filtered properties are recomputed from AllStrategies or
 * ActiveExecutions on every read. Initialize empties every collection before a fresh load.
 */
using System.Collections.ObjectModel;
using HtsClient.Models.Strategy;

namespace HtsClient.Globals
{
    /// <summary>전략 목록, 실행 중 전략, 주문 로그</summary>
    public static class StrategyContext
    {
        /// <summary>화면에 보이는 모든 전략 (시스템 + 자체)</summary>
        public static ObservableCollection<StrategyItem> AllStrategies { get; } = new();
        /// <summary>서버에서 배포된 시스템 전략</summary>
        public static ObservableCollection<StrategyItem> BroadcastStrategies { get; } = new();
        public static ObservableCollection<StrategyItem> DomesticSelfStrategies { get; } = new();
        public static ObservableCollection<StrategyItem> OverseasSelfStrategies { get; } = new();

        /// <summary>저장 파일에서 읽은 실행 내역 (시장별)</summary>
        public static ObservableCollection<StrategyExecution> DomesticExecutions { get; } = new();
        public static ObservableCollection<StrategyExecution> OverseasExecutions { get; } = new();
        /// <summary>엔진이 관리하는 실행</summary>
        public static ObservableCollection<StrategyExecution> ActiveExecutions { get; } = new();
        public static ObservableCollection<StrategyOrderLog> OrderLogs { get; } = new();

        public static IEnumerable<StrategyItem> SelfStrategies =>
            AllStrategies.Where(s => s.StrategyItemKind == StrategyKind.Self);

        /// <summary>
        /// SubscribedStrategies below builds on this view. It compares Status by its underlying
        /// enum value, so it counts every status whose value is at least Subscribed's, except
        /// Expired.
        /// </summary>
        public static IEnumerable<StrategyItem> SystemStrategies =>
            AllStrategies.Where(s => s.StrategyItemKind == StrategyKind.System);

        /// <summary>구독한 시스템 전략 (구독 이후 모든 상태, 만료 제외)</summary>
        public static IEnumerable<StrategyItem> SubscribedStrategies =>
            SystemStrategies.Where(s => s.Status >= StrategyStatus.Subscribed && s.Status != StrategyStatus.Expired);

        /// <summary>로그인할 때마다 목록을 비우고 다시 채운다.</summary>
        public static void Initialize()
        {
            // Clears both the source lists and the execution and log lists, so nothing from a
            // previous login remains; each Clear sends bound views a Reset notification.
            AllStrategies.Clear();
            BroadcastStrategies.Clear();
            DomesticSelfStrategies.Clear();
            OverseasSelfStrategies.Clear();
            DomesticExecutions.Clear();
            OverseasExecutions.Clear();
            ActiveExecutions.Clear();
            OrderLogs.Clear();
        }

        /// <summary>
        /// Returns the first active execution for the code, whether running or not, and null when
        /// none match; later duplicates for the same code are never returned.
        /// </summary>
        public static StrategyExecution? GetExecution(string stockCode) =>
            ActiveExecutions.FirstOrDefault(e => e.StockCode == stockCode);

        public static StrategyExecution? GetExecutionById(string strategyId) =>
            ActiveExecutions.FirstOrDefault(e => e.StrategyId == strategyId);

        /// <summary>
        /// Unlike GetExecution, this counts only executions whose IsRunning is true.
        /// </summary>
        public static bool IsRunning(string stockCode) =>
            ActiveExecutions.Any(e => e.StockCode == stockCode && e.IsRunning);
    }
}
