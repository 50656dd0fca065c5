/*
 * Manages stored strategies in StrategyContext.AllStrategies and their executions. Each call first
 * checks the shared lists on the calling thread. Any step that touches the engine then goes
 * through ExecuteOnUi, and Save writes the whole list back after a change. Executing copies a
 * StrategyItem's price slots into a new StrategyExecution, choosing buy or sell slot sets from
 * BidAsk. Pending server versions are settled by moving version counters only forward. Subscribing
 * clones a broadcast strategy to the front of the list and demotes other subscriptions on the same
 * stock.
 */
using HtsClient.Globals;
using HtsClient.Models.Strategy;
using HtsClient.Services;
using RenlaTix.Shared.Contracts;

namespace HtsClient.Operations
{
    /// <summary>
    /// 전략 생성·실행·편집·중지·삭제와 시스템 전략 구독. 목록 검증은 호출 스레드에서,
    /// 엔진 호출은 ExecuteOnUi로 UI 스레드에서 실행한다. 변경은 StrategyStorageService로 저장한다.
    /// </summary>
    public class StrategyOperations : OperationServiceBase, IStrategyOperations
    {
        /// <summary>
        /// The engine is fetched through the factory on every use, so each call gets whatever
        /// instance the factory returns at that moment.
        /// </summary>
        private readonly Func<StrategyExecutionEngine> _getEngine;
        public StrategyOperations(Func<StrategyExecutionEngine> getEngine) { _getEngine = getEngine; }
        private StrategyExecutionEngine Engine => _getEngine();

        /// <summary>
        /// Saves the entire strategy list rather than the changed item, so any other pending edits
        /// in the list are written too.
        /// </summary>
        private static void Save() => StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);

        /// <summary>
        /// Returns the first strategy in list order for the code. A subscribed copy is inserted at
        /// index 0, so it wins over older entries with the same code.
        /// </summary>
        private static StrategyItem? FindByCode(string stockCode) =>
            StrategyContext.AllStrategies.FirstOrDefault(s => s.StockCode == stockCode);

        /// <summary>자가전략 생성 (매수 → 손절/익절). Value = strategyId</summary>
        public OperationResult<string> CreateSelfStrategy(SelfStrategyCreateRequest request)
        {
            // Stop-loss and take-profit specs may be empty; only the stock code and at least one
            // buy slot are required.
            if (string.IsNullOrEmpty(request.StockCode)) return new(false, "종목코드가 필요합니다");
            if (request.BuySlots.Count == 0) return new(false, "매수가 설정이 필요합니다");

            // NewAsk makes ExecuteStrategy treat this as a buy strategy. Expiry is measured from
            // now in UTC, so ExpiryMinutes 30 at 09:00 UTC gives 09:30 UTC. A missing name falls
            // back to the code.
            var item = new StrategyItem
            {
                StrategyId = Guid.NewGuid().ToString(),
                StockCode = request.StockCode,
                StockName = string.IsNullOrEmpty(request.StockName) ? request.StockCode : request.StockName,
                StrategyItemKind = StrategyKind.Self,
                Market = (MarketType)request.Market,
                BidAsk = StrategyBidAsk.NewAsk,
                ExpiryAt = DateTime.UtcNow.AddMinutes(request.ExpiryMinutes),
                CreatedAt = DateTime.UtcNow,
                Reason = request.Reason ?? string.Empty
            };
            // Only Index, Price and IsMarket are copied from each spec; every other PriceSlot
            // property keeps its default.
            AddSlots(item.BuySlots, request.BuySlots);
            AddSlots(item.StopLossSlots, request.StopLossSlots);
            AddSlots(item.TakeProfitSlots, request.TakeProfitSlots);

            // Appended to the end and saved before returning. The returned Value is the id that
            // ExecuteStrategy looks up.
            StrategyContext.AllStrategies.Add(item);
            Save();
            return new(true, $"{item.StockName} 전략 생성", item.StrategyId);
        }

        private static void AddSlots(ICollection<PriceSlot> target, IEnumerable<SlotSpec> specs)
        {
            foreach (var s in specs)
                target.Add(new PriceSlot { Index = s.Index, Price = s.Price, IsMarket = s.IsMarket });
        }

        /// <summary>전략 항목으로 실행을 만들어 엔진에서 시작 (매수 전략: 매수/익절, 매도 전략: 상단/하단 매도, 공통: 손절)</summary>
        public OperationResult ExecuteStrategy(string strategyId)
        {
            // The strategy is found by id, but the running check is by stock code, so only one
            // execution per stock can run at a time.
            var item = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            if (item == null) return OperationResult.Fail("전략을 찾을 수 없습니다");
            if (StrategyContext.IsRunning(item.StockCode)) return OperationResult.Fail($"{item.StockName} 전략이 이미 실행 중입니다");

            // Only NewBid and ModBid count as sell; every other BidAsk value, including NewAsk
            // from CreateSelfStrategy, takes the buy path.
            bool isSell = item.BidAsk is StrategyBidAsk.NewBid or StrategyBidAsk.ModBid;
            // One market slot on the active side switches the whole execution to RealTime. For
            // example, three buy slots with one marked market give RealTime. Stop-loss and
            // take-profit flags are not consulted.
            bool isMarketMode = isSell
                ? item.SellUpSlots.Concat(item.SellDnSlots).Any(s => s.IsMarket)
                : item.BuySlots.Any(s => s.IsMarket);
            // A zero or negative stored price is passed to the engine as 0.
            var exec = new StrategyExecution
            {
                StrategyId = item.StrategyId,
                StockCode = item.StockCode,
                StockName = item.StockName,
                Kind = item.StrategyItemKind,
                Method = isMarketMode ? StrategyMethod.RealTime : StrategyMethod.PriceWatch,
                BidAsk = item.BidAsk,
                ExpiryAt = item.ExpiryAt,
                Description = item.Reason,
                Market = item.Market,
                CurrentPrice = item.CurrentPrice > 0 ? item.CurrentPrice : 0d
            };
            // A sell execution gets upper and lower sell slots; a buy execution gets buy and
            // take-profit slots.
            if (isSell)
            {
                foreach (var s in item.SellUpSlots) exec.SellUpSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.SellUpSplit));
                foreach (var s in item.SellDnSlots) exec.SellDnSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.SellDnSplit));
            }
            else
            {
                foreach (var s in item.BuySlots) exec.BuySlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.BuySplit));
                foreach (var s in item.TakeProfitSlots) exec.TakeProfitSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.Profit));
            }
            // Stop-loss slots are copied for both sides.
            foreach (var s in item.StopLossSlots) exec.StopLossSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.Stop));

            // The list is saved only when the engine reports success; on failure the engine's
            // message is returned unchanged.
            var (ok, msg) = ExecuteOnUi(() => Engine.StartStrategy(exec, exec.CurrentPrice));
            if (ok) Save();
            return new OperationResult(ok, msg);
        }

        /// <summary>실행 중 전략의 첫 손절/익절 가격과 만료 시각 수정 (아직 대기 중인 슬롯만)</summary>
        public OperationResult EditStrategy(StrategyEditRequest request)
        {
            // Looks up the execution by stock code rather than strategy id.
            var exec = StrategyContext.GetExecution(request.StockCode);
            if (exec == null) return OperationResult.Fail("해당 전략을 찾을 수 없습니다");
            if (!exec.IsRunning) return OperationResult.Fail("실행 중인 전략만 수정할 수 있습니다");

            // Both slot edits and the expiry change run together on the UI thread. A null field in
            // the request leaves that value as it was.
            ExecuteOnUi(() =>
            {
                EditFirstSlot(exec.StopLossSlots, SplitType.Stop, request.StopLossPrice);
                EditFirstSlot(exec.TakeProfitSlots, SplitType.Profit, request.TakeProfitPrice);
                // The new expiry counts from the moment of editing, not from the original start.
                if (request.ExpiryMinutes != null) exec.ExpiryAt = DateTime.UtcNow.AddMinutes(request.ExpiryMinutes.Value);
            });
            return OperationResult.Ok($"{request.StockCode} 전략이 수정되었습니다");
        }

        /// <summary>
        /// Null price: nothing changes. Empty list: a Waiting slot at index 0 is added. First slot
        /// still Waiting: its price is replaced. First slot in any other status: it is left alone.
        /// For example, StopLossPrice 9500 against a first stop slot that is no longer Waiting
        /// changes nothing, and EditStrategy still reports success.
        /// </summary>
        private static void EditFirstSlot(ICollection<ExecutionSlot> slots, SplitType type, double? price)
        {
            if (price == null) return;
            var first = slots.FirstOrDefault();
            if (first == null)
                slots.Add(new ExecutionSlot { Index = 0, SplitType = type, Price = price.Value, Status = SplitStatus.Waiting });
            else if (first.Status == SplitStatus.Waiting)
                first.Price = price.Value;
        }

        /// <summary>
        /// Only checks that an execution exists for the code, not that it is running, before asking
        /// the engine to stop it.
        /// </summary>
        public OperationResult StopStrategy(string stockCode)
        {
            if (StrategyContext.GetExecution(stockCode) == null) return OperationResult.Fail($"{stockCode} 전략을 찾을 수 없습니다");
            ExecuteOnUi(() => Engine.StopStrategy(stockCode));
            return OperationResult.Ok($"{stockCode} 전략 중지");
        }

        /// <summary>
        /// Same existence check as StopStrategy, but calls the engine's ForceStopSelfStrategy
        /// instead.
        /// </summary>
        public OperationResult ForceStopStrategy(string stockCode)
        {
            if (StrategyContext.GetExecution(stockCode) == null) return OperationResult.Fail($"{stockCode} 전략을 찾을 수 없습니다");
            ExecuteOnUi(() => Engine.ForceStopSelfStrategy(stockCode));
            return OperationResult.Ok($"{stockCode} 전략 강제 중지");
        }

        /// <summary>전략 삭제 (실행 중이면 중지 후 실행 목록에서도 제거)</summary>
        public OperationResult DeleteStrategy(string strategyIdOrStockCode)
        {
            // The argument is matched against both id and stock code, and each list gets its own
            // first match independently.
            var execution = StrategyContext.ActiveExecutions.FirstOrDefault(e =>
                e.StrategyId == strategyIdOrStockCode || e.StockCode == strategyIdOrStockCode);
            var item = StrategyContext.AllStrategies.FirstOrDefault(s =>
                s.StrategyId == strategyIdOrStockCode || s.StockCode == strategyIdOrStockCode);
            // Succeeds if either list had a match, so an item that exists only as an execution or
            // only as a stored strategy can still be removed.
            if (execution == null && item == null) return OperationResult.Fail("해당 종목의 전략을 찾을 수 없습니다");

            if (execution != null)
            {
                // The engine is stopped before the execution leaves ActiveExecutions; one that is
                // not running is simply removed.
                if (execution.IsRunning) ExecuteOnUi(() => Engine.StopStrategy(execution.StockCode));
                StrategyContext.ActiveExecutions.Remove(execution);
            }
            // Save runs only when the stored list changed, since it persists AllStrategies and not
            // ActiveExecutions.
            if (item != null)
            {
                StrategyContext.AllStrategies.Remove(item);
                Save();
            }
            return OperationResult.Ok("전략이 삭제되었습니다");
        }

        /// <summary>보류 중인 서버 버전을 받아들인다 (버전은 앞으로만 이동)</summary>
        public Task<OperationResult> ApplyPendingUpdateAsync(string stockCode)
        {
            // Completes synchronously through Task.FromResult. Either pending flag allows the
            // call, but only HasPendingUpdate is cleared.
            var item = FindByCode(stockCode);
            if (item == null) return Task.FromResult(OperationResult.Fail("해당 종목의 전략을 찾을 수 없습니다"));
            if (!item.HasPendingUpdate && !item.HasVersionUpdate) return Task.FromResult(OperationResult.Fail("보류 중인 업데이트가 없습니다"));

            // Versions only move forward. With Accepted 3 and Server 5, Version, AcceptedVersion
            // and LatestSeenVersion all become 5. With Server 3, nothing changes, but the pending
            // flag is still cleared.
            if (item.ServerVersion > item.AcceptedVersion)
            {
                item.Version = item.ServerVersion;
                item.AcceptedVersion = item.ServerVersion;
                item.LatestSeenVersion = item.ServerVersion;
            }
            item.HasPendingUpdate = false;
            Save();
            return Task.FromResult(OperationResult.Ok($"{item.StockName} v{item.ServerVersion} 업데이트를 적용했습니다"));
        }

        /// <summary>보류 중인 서버 버전을 거절한다 (본 버전으로 기록, 수락 버전은 유지)</summary>
        public OperationResult RejectPendingUpdate(string stockCode)
        {
            // Needs no pending flag to succeed.
            var item = FindByCode(stockCode);
            if (item == null) return OperationResult.Fail("해당 종목의 전략을 찾을 수 없습니다");
            // Records the server version as seen without accepting it. With Accepted 3 and Server
            // 5, LatestSeenVersion becomes 5 and AcceptedVersion stays 3.
            if (item.ServerVersion > item.AcceptedVersion) item.LatestSeenVersion = item.ServerVersion;
            item.HasPendingUpdate = false;
            Save();
            return OperationResult.Ok($"{item.StockName} v{item.ServerVersion} 업데이트를 거절했습니다");
        }

        /// <summary>배포 전략 구독: 사본을 만들어 감시를 시작 (같은 종목의 다른 구독은 해제 상태로)</summary>
        public Task<OperationResult> SubscribeSystemStrategyAsync(string strategyId)
        {
            // The source must be in the broadcast list; an earlier copy with the same id may
            // already be in AllStrategies.
            var source = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            if (source == null) return Task.FromResult(OperationResult.Fail("전략을 찾을 수 없습니다"));
            var existing = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            // Already subscribed is reported as success with no changes.
            if (existing?.Status == StrategyStatus.Subscribed) return Task.FromResult(OperationResult.Ok("이미 구독 중입니다"));

            // The sequence is turned into a list first, so status changes made in the loop do not
            // affect the sequence being enumerated.
            foreach (var other in StrategyContext.SubscribedStrategies
                         .Where(s => s.StockCode == source.StockCode && s.StrategyId != strategyId).ToList())
            {
                other.Status = StrategyStatus.Published;
                other.SubscribedAt = null;
            }

            // The subscribed entry is a clone, so later changes to it do not touch the broadcast
            // source object.
            var item = StrategyStorageService.CloneStrategy(source);
            item.Status = StrategyStatus.Subscribed;
            item.SubscribedAt = DateTime.Now;
            // Accepted and seen versions start at the source version, so a fresh subscription
            // shows no pending update.
            item.AcceptedVersion = source.Version;
            item.LatestSeenVersion = source.Version;
            item.IsNew = false;
            item.StrategyItemKind = StrategyKind.System;
            // Clearing AlertFiredAt on all five slot lists lets watch alerts fire again for the
            // new copy.
            foreach (var slot in item.BuySlots.Concat(item.StopLossSlots).Concat(item.TakeProfitSlots)
                         .Concat(item.SellUpSlots).Concat(item.SellDnSlots))
                slot.AlertFiredAt = null;

            // Any older copy with this id is replaced, and the new one goes to index 0, where
            // FindByCode sees it first.
            if (existing != null) StrategyContext.AllStrategies.Remove(existing);
            StrategyContext.AllStrategies.Insert(0, item);
            Save();
            // The alert service is only told when an instance exists; otherwise the subscription
            // is saved without starting a watch.
            StrategyWatchAlertService.Current?.OnStrategySubscribed(item);
            return Task.FromResult(OperationResult.Ok($"{source.StockName} 전략 구독 완료"));
        }

        public OperationResult UnsubscribeSystemStrategy(string strategyId)
        {
            // Looked up by id only, so the entry's current status does not matter.
            var item = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            if (item == null) return OperationResult.Fail("구독 중인 전략을 찾을 수 없습니다");

            // The alert service is notified while the item is still in the list, before it is
            // removed.
            StrategyWatchAlertService.Current?.OnStrategyUnsubscribed(item);
            StrategyContext.AllStrategies.Remove(item);
            var broadcast = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            // Resets the matching broadcast entry to Published with no pending update, so it can
            // be subscribed again.
            if (broadcast != null)
            {
                broadcast.Status = StrategyStatus.Published;
                broadcast.SubscribedAt = null;
                broadcast.HasPendingUpdate = false;
            }
            Save();
            return OperationResult.Ok($"{item.StockName} 전략 구독 해제");
        }
    }
}
