/*
 * Runs automated split-buy and split-sell stock strategies for each stock code. It reacts to
 * real-time price ticks and to broker order and fill notifications. StartStrategy checks budget,
 * port limits and slots, then registers the execution in StrategyContext.ActiveExecutions and
 * subscribes to prices. Each tick is passed to the UI dispatcher, and ProcessTick moves the
 * strategy forward by its Step, turning triggered slots into market orders through SubmitOrder,
 * which allows five order actions per five seconds and queues the rest. Fills are settled by
 * OnOrderFillNotified or, as a fallback, by balance-polling timers, and state changes are
 * persisted through SaveState and announced through StrategyStateChanged.
 */
using System.Collections.ObjectModel;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Models.Order;
using HtsClient.Models.Strategy;

namespace HtsClient.Services;

/// <summary>
/// Keeps no strategy data of its own beyond subscriptions, order throttling and fill-confirmation
/// bookkeeping. Executions live in StrategyContext, and holdings are read from AccountContext each
/// time they are needed. A slot normally moves from Waiting to Watching to Ordered to Filled, or to
/// Cancelled.
/// </summary>
public class StrategyExecutionEngine
{
    /// <summary>
    /// Broker service used to place buy, sell and cancel orders, to register real-time price
    /// callbacks, and to supply the domestic route for market-hour checks.
    /// </summary>
    private readonly YuantaService _yuanta;
    /// <summary>
    /// Created in the constructor with a 60-second interval, started at once, and stopped by
    /// Shutdown.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _expiryTimer;
    /// <summary>
    /// Runs only while deferred order actions are waiting. SubmitOrder starts it when the window is
    /// full, and DrainTimer_Tick stops it once the queue is empty.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _drainTimer;
    /// <summary>
    /// Together with MaxOrdersPerWindow, this sets the order throttle: no more than five order
    /// actions may start within any five-second span. For example, if five orders start between 0s
    /// and 1s, a sixth order at 2s is queued until the oldest timestamp is more than five seconds
    /// old.
    /// </summary>
    private static readonly TimeSpan OrderWindow = TimeSpan.FromSeconds(5);
    private const int MaxOrdersPerWindow = 5;
    /// <summary>
    /// Queued orders are retried twice a second, so a deferred order waits at most about half a
    /// second past the moment the window frees up.
    /// </summary>
    private static readonly TimeSpan DrainInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Set only by Shutdown and never cleared. After it is set, SubmitOrder drops new actions and
    /// drain ticks do nothing.
    /// </summary>
    private bool _isShuttingDown;
    private int _priceTickLogCount;
    /// <summary>
    /// Number of 3-second balance checks ScheduleFillConfirmation may book for one code. The call
    /// after the fifth check takes the force-settle path for Ordered buy slots instead of booking
    /// another timer.
    /// </summary>
    private const int MaxConfirmRetries = 5;

    // 하위 호환용 인스턴스 이벤트
    public event System.Action<string, StrategyStep, StrategyExecution>? StrategyStateChanged;

    /// <summary>
    /// Used from inside order actions, which may run later from the drain timer. It refreshes bound
    /// progress, raises the state event and persists, so the UI reflects a status change made after
    /// the original tick has finished.
    /// </summary>
    private void RefreshStrategyUI(StrategyExecution exec)
    {
        exec.NotifyProgress();
        StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
        SaveState();
    }

    /// <summary>
    /// Start times of recent order actions, oldest first, so PurgeExpiredTimestamps can drop
    /// expired entries from the head. The count of remaining entries is the number of orders still
    /// inside the window.
    /// </summary>
    private readonly Queue<DateTime> _orderTimestamps = new();
    /// <summary>
    /// FIFO of order actions deferred by the throttle. They run in submission order, and Shutdown
    /// discards any that have not run.
    /// </summary>
    private readonly Queue<Action> _pendingOrders = new();
    /// <summary>
    /// Codes whose real-time subscription succeeded. UnsubscribePrice unregisters only codes found
    /// here, so a code whose subscription failed twice is never unregistered.
    /// </summary>
    private readonly HashSet<string> _subscribedCodes = [];
    /// <summary>
    /// Codes that have a 3-second confirmation timer in flight. ScheduleFillConfirmation returns
    /// early for these codes, which stops timers from stacking when ticks, orders and confirmations
    /// all ask for a check.
    /// </summary>
    private readonly HashSet<string> _pendingConfirmCodes = [];
    /// <summary>
    /// Per-code count of confirmation timers booked since the last reset. A fill or a force-settle
    /// removes the entry, so counting starts again from zero for the next order.
    /// </summary>
    private readonly Dictionary<string, int> _confirmRetryCount = new();

    /// <summary>
    /// DispatcherTimer ticks on the dispatcher of the thread that builds the engine, so both
    /// timers' handlers run there. The drain timer is only wired here and not started.
    /// </summary>
    public StrategyExecutionEngine(YuantaService yuantaService)
    {
        _yuanta = yuantaService;

        _drainTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = DrainInterval
        };
        _drainTimer.Tick += DrainTimer_Tick;

        _expiryTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60)
        };
        _expiryTimer.Tick += OnExpiryTimerTick;
        _expiryTimer.Start();
    }

    /// <summary>
    /// Returns (false, message) at the first failed check, in this order: system strategy, login,
    /// port limit, split feasibility, sell-without-holding, zero budget, already running, missing
    /// slots. On success it sets slot statuses and Step, registers the execution, subscribes to
    /// prices and persists. currentPrice 0 keeps the execution's existing CurrentPrice.
    /// </summary>
    public (bool Success, string Message) StartStrategy(StrategyExecution exec, double currentPrice = 0)
    {
        // System strategies only send alerts and never place orders.
        if (exec.Kind == StrategyKind.System)
            return (false, "시스템 전략은 알림 전용입니다.\n자가전략을 생성하여 실행해주세요.");

        // At least one account in AccountContext must be logged in, whichever account it is.
        bool hasAnyLoggedIn = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin) != null;
        if (!hasAnyLoggedIn) return (false, "계좌 로그인이 필요합니다.\n유안타증권 로그인 후 다시 시도해주세요.");

        // 포트 제한 체크 - 해당 시장의 사용중/최대 갯수 비교
        bool isOverseasPort = exec.Market == MarketType.Overseas;
        // Used and maximum port counts are read separately for the overseas and domestic markets.
        // For example, 10 used out of a maximum of 10 domestic ports refuses a new domestic
        // strategy.
        int currentUsed = isOverseasPort ? PortfolioContext.OverseasUsedPortCount : PortfolioContext.DomesticUsedPortCount;
        int portMax = isOverseasPort ? PortfolioContext.OverseasPortMaxCount : PortfolioContext.DomesticPortMaxCount;
        if (currentUsed >= portMax)
            return (false, $"포트 한도에 도달했습니다. (최대 {portMax}종목)\n포트설정에서 종목수를 늘리거나, 기존 전략을 종료해주세요.");

        // 종목당 예산
        long totalBudget = exec.Market == MarketType.Overseas
            ? (long)PortfolioContext.OverseasPerStockAmount
            : PortfolioContext.DomesticPerStockAmount;

        // 분할수 실행 가능성 사전 검증 (기존 보유 종목이 있으면 해당 보유금액에 대한 분할수 기준으로 검증)
        (bool isSplitValid, string splitValidMsg) = ValidateSplitFeasibility(exec, currentPrice, totalBudget);
        // Runs before the holding sync below, so for a fresh execution no buy slot is filled yet,
        // and a current holding limits the split count.
        if (!isSplitValid) return (isSplitValid, splitValidMsg);

        // 신규매수: 기존 보유 잔고가 있으면 1차 슬롯을 체결 처리하고 예산, 평단가 동기화
        if (exec.BidAsk == StrategyBidAsk.NewAsk && exec.BuySlots.Count > 0)
        {
            // For a new-buy strategy on a stock already held, the holding counts as the first
            // split. Example: 10 shares held at an average of 50,000 give holdingAmt 500,000. Slot
            // 1 becomes Filled with quantity 10, UsedMoney becomes 500,000, and a 300,000 budget
            // is raised to 500,000.
            var existingBalance = AccountContext.MyAccountBalance.MyBalances
                .FirstOrDefault(b => b.code == exec.StockCode && b.hasCount > 0);
            if (existingBalance != null)
            {
                // The cast truncates, so a fractional overseas amount such as 1,234.56 becomes
                // 1,234.
                long holdingAmt = (long)(existingBalance.hasCount * existingBalance.avgPrice);
                var firstSlot = exec.BuySlots[0];
                firstSlot.Status = SplitStatus.Filled;
                firstSlot.Quantity = (int)existingBalance.hasCount;
                firstSlot.FilledPrice = existingBalance.avgPrice;
                firstSlot.FilledAt = DateTime.Now;
                exec.UsedMoney = holdingAmt;
                exec.AvgBuyPrice = existingBalance.avgPrice;
                // 보유금액이 예산(AllocatedMoney)보다 크면 예산을 보유금액에 맞게 업그레이드
                if (exec.AllocatedMoney < holdingAmt)
                    exec.AllocatedMoney = holdingAmt;
            }
        }

        // 매도 전략: 보유 종목 체크
        if (exec.IsSellStrategy)
        {
            // Only a positive holding qualifies. A zero-quantity balance row counts as not held.
            var sellBalance = AccountContext.MyAccountBalance.MyBalances
                .FirstOrDefault(b => b.code == exec.StockCode && b.hasCount > 0);
            if (sellBalance == null)
                return (false, $"{exec.StockName}은(는) 보유하지 않은 종목입니다.\n매도 전략은 보유 종목에만 적용할 수 있습니다.");
        }

        bool isOverseas = exec.Market == MarketType.Overseas;
        // Sell strategies pass this check with no budget, because they only sell existing shares.
        bool hasBudget = isOverseas ? PortfolioContext.OverseasPerStockAmount > 0 : PortfolioContext.DomesticPerStockAmount > 0;
        // 매수 전략에서는 0원 예산이면 주문이 불가하므로 차단
        if (!exec.IsSellStrategy && !hasBudget)
        {
            string currencyUnit = isOverseas ? "USD" : "원";
            // A manual amount set to zero in the market being started gets its own message. Any
            // other zero budget is reported as a shortage.
            string noBudgetMsg = isOverseas && PortfolioContext.OverseasIsManualAmount && PortfolioContext.OverseasManualAmount <= 0
                ? $"수동 매수금액이 0{currencyUnit}입니다. 포트설정에서 금액을 입력해주세요."
                : (!isOverseas && PortfolioContext.DomesticIsManualAmount && PortfolioContext.DomesticManualAmount <= 0
                    ? $"수동 매수금액이 0{currencyUnit}입니다. 포트설정에서 금액을 입력해주세요."
                    : $"매수 가능 금액이 부족합니다. ({currencyUnit} 잔고 부족 또는 포트 한도 초과)");
            return (false, noBudgetMsg);
        }

        // Only one running strategy per stock code is allowed. The existing one's display status
        // is shown so the user knows what to stop.
        if (StrategyContext.IsRunning(exec.StockCode))
        {
            var existingExec = StrategyContext.GetExecution(exec.StockCode);
            string currentStatus = existingExec?.DisplayStatus ?? "실행중";
            return (false, $"{exec.StockName}({exec.StockCode})은 이미 실행 중인 전략이 있습니다.\n\n"
                + $"현재 상태: {currentStatus}\n\n"
                + $"해당 전략을 종료한 후 실행해주세요.");
        }

        // 슬롯 필수 검증
        if (exec.IsSellStrategy)
        {
            // At least one take-profit-side or stop-side sell split is required for a sell
            // strategy.
            if (exec.SellUpSlots.Count == 0 && exec.SellDnSlots.Count == 0)
                return (false, "매도 슬롯이 없습니다.");
            // Market-type slots trigger at the current price, so only non-market slots need a
            // positive price.
            if (exec.SellUpSlots.Concat(exec.SellDnSlots)
                .Any(s => s.ValueType != SplitValueType.Market && s.Price <= 0))
                return (false, "매도 슬롯 중 가격이 설정되지 않은 항목이 있습니다.");
        }
        else
        {
            if (exec.BuySlots.Count == 0)
                return (false, "매수 슬롯이 없습니다.");
            if (exec.BuySlots.Any(s => s.ValueType != SplitValueType.Market && s.Price <= 0))
                return (false, "매수 슬롯 중 가격이 설정되지 않은 항목이 있습니다.");
        }

        // Stores the caller's price so percent triggers and the real-time first order have a
        // reference before the first tick arrives.
        if (currentPrice > 0)
            exec.CurrentPrice = currentPrice;

        // The sell path copies the holding's average price and quantity. AvgBuyPrice lets percent
        // sell slots compute targets, and InitialHoldingQty becomes the base for balance-based
        // sell confirmation when no buy slots are filled.
        if (exec.IsSellStrategy)
        {
            // 보유 잔고로 평단가/보유수량 설정
            var sellBalance = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == exec.StockCode);
            if (sellBalance != null)
            {
                exec.AvgBuyPrice = sellBalance.avgPrice;
                exec.InitialHoldingQty = (int)sellBalance.hasCount; // 보유수량 직접 설정
            }

            // 첫 슬롯부터 Watching으로 배정
            AdvanceNextSlot(exec.SellUpSlots);
            AdvanceNextSlot(exec.SellDnSlots);
            AdvanceNextSlot(exec.StopLossSlots);

            // Step is set before registration so the saved state and the event already show
            // Selling.
            exec.Step = StrategyStep.Selling;
            ReplaceOrInsertExecution(exec);
            SubscribePrice(exec.StockCode);
            SaveState();
            StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
            AppLogger.Strategy($"[전략실행] {exec.StockName}({exec.StockCode}) 매도전략 시작, SellUp={exec.SellUpSlots.Count}분할, SellDn={exec.SellDnSlots.Count}분할");
            return (true, exec.StockName + " 매도 전략 실행을 시작합니다.");
        }

        // 종목당 예산 할당
        if (exec.Market == MarketType.Overseas)
        {
            exec.AllocatedMoneyUsd = PortfolioContext.OverseasPerStockAmount;
        }
        else
        {
            exec.AllocatedMoneyKrw = PortfolioContext.DomesticPerStockAmount;
        }
        // Keeps the budget at least as large as the holding synced above, so the remaining money
        // used by CalculateSlotQuantity starts from the raised amount.
        if (exec.AllocatedMoney < exec.UsedMoney) exec.AllocatedMoney = exec.UsedMoney; // 보유금액 동기화분 유지

        // 첫 번째 슬롯부터 검토 시작
        if (exec.BuySlots.Count > 0 && exec.BuySlots[0].IsFilled)
        {
            // With a single slot already filled from the holding, buying is complete, so the first
            // stop-loss and take-profit slots start watching and Step jumps to BuyEnd.
            if (exec.BuySlots.Count == 1)
            {
                AdvanceNextSlot(exec.StopLossSlots);
                AdvanceNextSlot(exec.TakeProfitSlots);
                exec.Step = StrategyStep.BuyEnd;
            }
            else
            {
                // Slot 1 is filled from the holding, so watching starts at the second split.
                exec.BuySlots[1].Status = SplitStatus.Watching;
                exec.Step = StrategyStep.Buying;
            }
        }
        else
        {
            // Nothing is held yet, so the first split is the only slot watching.
            exec.Step = StrategyStep.WaitBuy;
            if (exec.BuySlots.Count > 0)
                exec.BuySlots[0].Status = SplitStatus.Watching;
        }

        // May leave an existing entry in place. See ReplaceOrInsertExecution for when the new
        // execution is not inserted.
        ReplaceOrInsertExecution(exec);
        SubscribePrice(exec.StockCode);

        // 실시간 자동거래: 시작 시 현재가 기준으로 1차 슬롯 시장가 주문 즉시 실행
        if (exec.Method == StrategyMethod.RealTime && exec.CurrentPrice > 0)
        {
            // Real-time strategies fire the first Watching market slot right away instead of
            // waiting for a tick. The quantity comes from the whole buy collection. Example:
            // budget 1,000,000 with 4 open slots at price 20,000 gives min(250,000, 1,000,000) /
            // 20,000 = 12 shares.
            var firstSlot = exec.BuySlots.FirstOrDefault(s => s.ValueType == SplitValueType.Market && s.Status == SplitStatus.Watching);
            if (firstSlot != null)
            {
                int calcQty = CalculateSlotQuantity(exec, true, exec.BuySlots, exec.CurrentPrice);
                if (calcQty > 0)
                    SubmitSlotOrder(exec, firstSlot, true, exec.CurrentPrice, calcQty);
                // Step becomes Buying even when the quantity is zero and no order is placed.
                exec.Step = StrategyStep.Buying;
            }
        }

        // Persists the final Step after the optional immediate order, and before the caller sees
        // success.
        SaveState();
        StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
        AppLogger.Strategy($"[전략실행] {exec.StockName}({exec.StockCode}) 매수전략 시작, {exec.TotalBuyCount}분할, Step={exec.Step}");
        return (true, exec.StockName + " 전략 실행을 시작합니다.");
    }

    /// <summary>
    /// Only stops price delivery. Step, slots and the ActiveExecutions entry are left as they are.
    /// </summary>
    public void StopStrategy(string stockCode)
    {
        UnsubscribePrice(stockCode);
    }

    /// <summary>
    /// Touches only the price subscription, Step and the ActiveExecutions entry. Slot statuses are
    /// not changed and no broker order is cancelled here.
    /// </summary>
    public void ForceStopSelfStrategy(string stockCode)
    {
        var exec = StrategyContext.GetExecution(stockCode);
        if (exec == null) return;

        UnsubscribePrice(stockCode);
        exec.Step = StrategyStep.Cancel;
        // SaveState runs while the execution is still in ActiveExecutions, so the saved list holds
        // it marked Cancel. The later removal is not saved until the next SaveState.
        SaveState();
        StrategyStateChanged?.Invoke(stockCode, exec.Step, exec);
        StrategyContext.ActiveExecutions.Remove(exec);
        AppLogger.Strategy($"[전략중지] {exec.StockName}({stockCode}) 강제 중지 (Cancel)");
    }

    /// <summary>
    /// Price callbacks may arrive on a non-UI thread. Every slot and context change happens in
    /// ProcessTick on the dispatcher, so this method either runs it directly or blocks the caller
    /// with Dispatcher.Invoke until it finishes.
    /// </summary>
    private void OnPriceTick(string code, StockPriceTickItem tick)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no current WPF Application, such as during shutdown, the tick is dropped.
        if (dispatcher == null) return;

        if (dispatcher.CheckAccess())
        {
            ProcessTick(code, tick);
            return;
        }

        dispatcher.Invoke(() => ProcessTick(code, tick));
    }

    /// <summary>
    /// Each tick updates CurrentPrice, ends strategies whose holding is gone, and then handles
    /// slots according to Step. At most one stop-loss or take-profit order is placed per tick,
    /// while several SellUp or SellDn splits may fire on the same tick.
    /// </summary>
    private void ProcessTick(string code, StockPriceTickItem tick)
    {
        var exec = StrategyContext.GetExecution(code);
        // Stopped or finished executions ignore ticks, even if their subscription is still
        // registered.
        if (exec == null || !exec.IsRunning) return;

        double currentPrice = tick.Close;
        exec.CurrentPrice = currentPrice;

        // 보유종목 없을 때 자동 종료
        if (exec.Step >= StrategyStep.BuyEnd && !exec.HasPendingSellOrder)
        {
            // The comparison relies on StrategyStep ordering BuyEnd and the later steps after the
            // buying steps. A strategy ends here only when there is no holding and no sell slot is
            // still Waiting, Watching or Ordered, so a sell order waiting for confirmation is
            // never cut short.
            var bal = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == exec.StockCode);
            if (bal == null || bal.hasCount <= 0)
            {
                if (!exec.StopLossSlots.Concat(exec.TakeProfitSlots).Concat(exec.SellUpSlots).Concat(exec.SellDnSlots).Any(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching || s.Status == SplitStatus.Ordered))
                {
                    exec.Step = StrategyStep.SellEnd;
                    FinalizeStrategy(exec, "보유종목 없음 — 자동 종료");
                    StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
                    StrategyContext.ActiveExecutions.Remove(exec);
                    return;
                }
            }
        }

        // Steps not listed here, such as None or finished steps, do nothing on a tick.
        switch (exec.Step)
        {
            case StrategyStep.WaitBuy:
            case StrategyStep.Buying:
                // The AvgBuyPrice check matters: a percent Down slot with no average price gets a
                // target of 0, which ProcessSellSlots treats as an immediate trigger. Stop-loss
                // during buying is also held back while any buy order is outstanding.
                CheckBuySlots(exec, currentPrice);
                // 평단가 있고 미체결 주문 없으면 손절 검토
                if (exec.Step == StrategyStep.Buying && exec.AvgBuyPrice > 0 && exec.OrderedBuyCount == 0)
                    ProcessSellSlots(exec, exec.StopLossSlots, currentPrice, PriceDirection.Down, StrategyStep.Stop);
                break;

            case StrategyStep.BuyEnd:
                // The HasPendingSellOrder guard means no new sell order is placed while one is
                // awaiting confirmation.
                if (!exec.HasPendingSellOrder)
                {
                    // Stop-loss runs first and take-profit second, and each breaks out once it
                    // places an order, so one tick never fires a stop and another sell together.
                    ProcessSellSlots(exec, exec.StopLossSlots, currentPrice, PriceDirection.Down, StrategyStep.Stop);
                    if (exec.HasPendingSellOrder) break;
                    ProcessSellSlots(exec, exec.TakeProfitSlots, currentPrice, PriceDirection.Up, StrategyStep.Profit);
                    if (exec.HasPendingSellOrder) break;
                    // SellUp and SellDn use singleTrigger false and pass no completionStep, so
                    // several splits can order on one tick without changing Step here.
                    // CheckSellSlotsCompletion decides the ending afterwards.
                    ProcessSellSlots(exec, exec.SellUpSlots, currentPrice, PriceDirection.Up, singleTrigger: false);
                    ProcessSellSlots(exec, exec.SellDnSlots, currentPrice, PriceDirection.Down, singleTrigger: false);
                    CheckSellSlotsCompletion(exec); // 매도 슬롯 전량 완료 확인
                }
                break;

            case StrategyStep.Selling:
                // 보류 중인 매도 주문(체결통보 대기)이 없을 때만 매도 슬롯 처리
                if (!exec.HasPendingSellOrder)
                {
                    // Same reason as in the buying branch: without an average price, a percent
                    // stop-loss target would be 0 and would fire at once.
                    if (exec.AvgBuyPrice > 0)
                    {
                        ProcessSellSlots(exec, exec.StopLossSlots, currentPrice, PriceDirection.Down, StrategyStep.Stop);
                        if (exec.HasPendingSellOrder) break;
                    }
                    ProcessSellSlots(exec, exec.SellUpSlots, currentPrice, PriceDirection.Up, singleTrigger: false);
                    ProcessSellSlots(exec, exec.SellDnSlots, currentPrice, PriceDirection.Down, singleTrigger: false);
                    CheckSellSlotsCompletion(exec);
                }
                break;

            // After a stop or take-profit order is placed, each tick asks for a confirmation
            // check. The pending-code guard and the retry cap keep this from booking more than one
            // timer at a time.
            case StrategyStep.Stop:
            case StrategyStep.Profit:
                if (exec.HasPendingSellOrder)
                    ScheduleFillConfirmation(exec.StockCode);
                break;
        }
    }

    /// <summary>
    /// Buy slots trigger on the tick price: Market slots at once, Price slots when the price is at
    /// or below the slot price. Example: a slot at 48,000 fires on a 47,900 tick. Percent slots
    /// never fire here.
    /// </summary>
    private void CheckBuySlots(StrategyExecution exec, double currentPrice)
    {
        foreach (var slot in exec.BuySlots.Where(s => s.Status == SplitStatus.Watching))
        {
            bool isTriggered = slot.ValueType switch
            {
                SplitValueType.Market => true,  // 즉시 체결
                SplitValueType.Price => currentPrice <= slot.Price,
                _ => false,  // Percent는 BuySlots에서 사용하지 않음
            };

            if (isTriggered)
            {
                // 첫 트리거 시 Buying으로 전환 (체결완료(Filled) 처리는 OnOrderFillNotified/ScheduleFillConfirmation 담당)
                if (exec.Step == StrategyStep.WaitBuy)
                    exec.Step = StrategyStep.Buying;

                // The quantity comes from the whole collection's remaining slots, not from the
                // slot itself. SubmitSlotOrder marks the slot Ordered at once, so the next tick
                // will not fire it again.
                int calcQty = CalculateSlotQuantity(exec, true, exec.BuySlots, currentPrice);
                if (calcQty > 0)
                    SubmitSlotOrder(exec, slot, true, currentPrice, calcQty);
                // Watching → Ordered (체결확인 대기) → Filled (체결통보) 순
            }
        }

        // 매수 슬롯이 모두 체결/취소되고 체결된 슬롯이 있으면 BuyEnd로 전환
        if (exec.Step < StrategyStep.BuyEnd)
        {
            bool allBuysSettled = exec.BuySlots.All(s => s.IsFilled || s.Status == SplitStatus.Cancelled);
            // All slots must be Filled or Cancelled, with at least one Filled. A strategy whose
            // buy slots were all cancelled stays before BuyEnd.
            if (allBuysSettled && exec.BuySlots.Any(s => s.IsFilled))
            {
                exec.Step = StrategyStep.BuyEnd;
                RecalcAvgBuyPrice(exec);
                ActivateStopProfitSlots(exec);
                SaveState();
                StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
            }
        }
    }

    /// <summary>
    /// Checks Watching slots against their targets and places market sell orders. Returns true only
    /// in single-trigger mode when an order was placed. When completionStep is given and the last
    /// open slot in this collection is ordered, Step moves to that value and the strategy is
    /// finalized.
    /// </summary>
    private bool ProcessSellSlots(StrategyExecution exec, ObservableCollection<ExecutionSlot> slots, double currentPrice, PriceDirection direction, StrategyStep? completionStep = null, bool singleTrigger = true)
    {
        // An empty collection never triggers, so optional stop-loss or take-profit lists can be
        // passed freely.
        if (slots.Count == 0) return false;

        // SellUp/SellDn은 여러 분할이 동시 트리거 가능, Stop/Profit은 한 번에 하나만
        var targetSlots = singleTrigger
            ? slots.Where(s => s.Status == SplitStatus.Watching)
            : slots.Where(s => s.Status == SplitStatus.Watching).ToList();

        // In multi-trigger mode the Watching slots are copied to a list before any order, so slots
        // that start watching during the loop wait for the next tick.
        foreach (var slot in targetSlots)
        {
            // Price slots use their own price. Percent slots use the buy average: with an average
            // of 10,000, a 5% Up target is 10,500 and a 3% Down target is 9,700. Without an
            // average, Up targets can never be reached, while Down falls to 0. Market and other
            // types give 0.
            double priceToCheck = slot.ValueType switch
            {
                SplitValueType.Price => slot.Price,
                SplitValueType.Percent => exec.AvgBuyPrice > 0
                    ? direction == PriceDirection.Up
                        ? exec.AvgBuyPrice * (1 + slot.Price / 100)
                        : exec.AvgBuyPrice * (1 - slot.Price / 100)
                    : (direction == PriceDirection.Up ? double.MaxValue : 0),
                _ => 0,
            };

            // A target of 0 means sell at once. This covers Market slots and Down-percent slots
            // with no average price.
            bool isTriggered = priceToCheck == 0
                ? true
                : direction == PriceDirection.Up
                    ? currentPrice >= priceToCheck
                    : currentPrice <= priceToCheck;

            if (isTriggered)
            {
                // Held shares are read fresh for each triggered slot. Only fills reduce them, so
                // several splits ordered on one tick get their shares from the same holding
                // figure.
                int calcQty = CalculateSlotQuantity(exec, false, slots, currentPrice);
                // A zero quantity, such as when nothing is held, skips the slot in multi-trigger
                // mode and ends single-trigger processing with false. The slot stays Watching.
                if (calcQty <= 0) { if (!singleTrigger) continue; else return false; }
                SubmitSlotOrder(exec, slot, false, currentPrice, calcQty);

                // Ordered counts as settled here, so Step switches to Stop or Profit as soon as
                // the last slot's order is placed, before any fill. Example: a single stop-loss
                // slot moves to Stop on its first trigger, and FinalizeStrategy then drops the
                // price subscription.
                if (completionStep.HasValue && slots.All(s => s.IsFilled || s.Status == SplitStatus.Ordered || s.Status == SplitStatus.Cancelled))
                {
                    string completionReason = completionStep.Value switch
                    {
                        StrategyStep.Stop => "손절 완료",
                        StrategyStep.Profit => "익절 완료",
                        _ => "매도 완료"
                    };
                    exec.Step = completionStep.Value;
                    FinalizeStrategy(exec, completionReason);
                    StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
                }
                else if (completionStep.HasValue)
                {
                    // 주문 제출 상태 통지
                    StrategyStateChanged?.Invoke(exec.StockCode, completionStep.Value, exec);
                }

                // Single-trigger mode stops after the first order, which keeps a stop-loss and a
                // take-profit from both firing on the same tick.
                if (singleTrigger)
                    return true;
            }
        }

        // Also reached when no Watching slot met its target.
        return false;
    }

    /// <summary>
    /// 다음 대기 슬롯을 감시 상태로 전환. 성공 시 true, 슬롯 없으면 false.
    /// </summary>
    private static bool AdvanceNextSlot(System.Collections.ObjectModel.ObservableCollection<ExecutionSlot> slots)
    {
        // 이미 감시 중인 슬롯이 있으면 추가 전환 안 함
        if (slots.Any(s => s.Status == SplitStatus.Watching))
            return false;

        // Slots are taken in collection order, not by Index. Keeping at most one Watching slot per
        // collection means split N+1 starts watching only after split N leaves Watching.
        var nextWaiting = slots.FirstOrDefault(s => s.Status == SplitStatus.Waiting);
        if (nextWaiting == null) return false;

        nextWaiting.Status = SplitStatus.Watching;
        return true;
    }

    /// <summary>
    /// Called when buying ends. Besides stop-loss and take-profit, it also starts the first SellUp
    /// and SellDn splits, and collections that already have a Watching slot are left as they are.
    /// </summary>
    private static void ActivateStopProfitSlots(StrategyExecution exec)
    {
        AdvanceNextSlot(exec.StopLossSlots);
        AdvanceNextSlot(exec.TakeProfitSlots);
        AdvanceNextSlot(exec.SellUpSlots);
        AdvanceNextSlot(exec.SellDnSlots);
    }

    /// <summary>
    /// Two checks. First, a holding with no filled buy slot limits the split count. Example: 10 ×
    /// 50,000 held is 500,000; a 1,500,000 budget leaves 1,000,000, and 1,000,000 / 350,000 (70% of
    /// the holding) gives 2 more splits, so 4 slots fail with a maximum of 3. Second, each slot's
    /// equal share of the budget must buy at least one share.
    /// </summary>
    private static (bool Valid, string Message) ValidateSplitFeasibility(StrategyExecution exec, double currentPrice, long allocatedAmt)
    {
        // Sell strategies, empty buy lists and zero budgets skip both checks. The zero-budget case
        // is refused elsewhere with its own message.
        if (exec.IsSellStrategy || exec.BuySlots.Count == 0 || allocatedAmt <= 0)
            return (true, string.Empty);

        // 기존 보유 종목이 있으면 해당 보유금액을 기준으로 분할수 검증
        var existingBalance = AccountContext.MyAccountBalance.MyBalances
            .FirstOrDefault(b => b.code == exec.StockCode && b.hasCount > 0);
        if (existingBalance != null && !exec.BuySlots.Any(s => s.IsFilled))
        {
            long holdingAmt = (long)(existingBalance.hasCount * existingBalance.avgPrice);
            long remainingBudget = allocatedAmt - holdingAmt;
            long perSplitBudget = (long)(holdingAmt * 0.7);
            // When the budget does not exceed the holding, no extra split fits, and only a
            // single-slot strategy passes.
            int additionalSplits = (perSplitBudget > 0 && remainingBudget > 0) ? (int)(remainingBudget / perSplitBudget) : 0;
            int maxFeasibleSplit = 1 + additionalSplits;
            if (exec.BuySlots.Count > maxFeasibleSplit)
            {
                string unit = exec.Market == MarketType.Overseas ? "$" : "원";
                return (false,
                    $"{exec.StockName} 전략 실행 불가\n\n" +
                    $"현재 보유 금액({holdingAmt:#,0}{unit}) 기준\n" +
                    $"최대 {maxFeasibleSplit}분할까지 가능합니다.\n\n" +
                    $"전략의 분할 횟수({exec.BuySlots.Count}분할)가 초과되었습니다.");
            }
        }

        // 슬롯당 예산으로 1주도 살 수 없는 슬롯이 있으면 실행하지 못하도록 방어
        double budgetPerSplit = (double)allocatedAmt / exec.BuySlots.Count;
        // Example: a 1,000,000 budget over 4 slots is 250,000 per split, so a slot priced at
        // 300,000 buys 0 shares and is refused.
        foreach (var slot in exec.BuySlots)
        {
            double priceToUse = slot.ValueType == SplitValueType.Market
                ? (currentPrice > 0 ? currentPrice : exec.CurrentPrice)
                : slot.Price;

            // Slots with no usable price, such as a market slot before any price is known, are
            // skipped rather than refused.
            if (priceToUse <= 0) continue;

            long feasibleQty = (long)(budgetPerSplit / priceToUse);
            if (feasibleQty < 1)
            {
                bool isOverseas = exec.Market == MarketType.Overseas;
                return (false,
                    $"{exec.StockName} 전략 실행 불가\n\n" +
                    $"{slot.Index + 1}차 슬롯({MarketHelper.FormatPriceWithSymbol(priceToUse, isOverseas)}) 기준\n" +
                    $"슬롯당 예산 {MarketHelper.FormatPriceWithSymbol(budgetPerSplit, isOverseas)}으로 최소 1주를 살 수 없습니다.");
            }
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Unsubscribes only for the end steps listed. The ActiveExecutions entry is left alone, so
    /// callers that want it gone remove it themselves.
    /// </summary>
    private void FinalizeStrategy(StrategyExecution exec, string reason)
    {
        if (exec.Step == StrategyStep.Stop
            || exec.Step == StrategyStep.Profit
            || exec.Step == StrategyStep.SellEnd
            || exec.Step == StrategyStep.End)
        {
            StopStrategy(exec.StockCode);
        }
        // Refreshes bound progress before the save so listeners and storage see the same final
        // state.
        exec.NotifyProgress();
        SaveState();
        AppLogger.Strategy($"[전략종료] {exec.StockName}({exec.StockCode}) {exec.Step} — {reason}");
    }

    /// <summary>
    /// Computes a share count for the next split of the given collection. remainingSlots counts
    /// Waiting and Watching slots, including the slot being triggered, so a count of 1 means the
    /// final split.
    /// </summary>
    private int CalculateSlotQuantity(StrategyExecution exec, bool isBuy, ObservableCollection<ExecutionSlot> slots, double price)
    {
        int totalSlotsCount = slots.Count;
        if (totalSlotsCount <= 0) return 0;
        int remainingSlots = slots.Count(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching);

        if (isBuy)
        {
            // A zero price falls back to the last tick price. If neither is known, the result is 0
            // and no order is placed.
            double buyPrice = price > 0 ? price : exec.CurrentPrice;
            if (buyPrice <= 0) return 0;

            // Clamped at zero, so overspending from fills above the trigger price gives 0 shares
            // instead of a negative count.
            long remainingMoney = Math.Max(0, exec.AllocatedMoney - exec.UsedMoney);
            long totalBudget = exec.AllocatedMoney;

            // Final split example: budget 1,000,000 with 760,000 used leaves 240,000, which at
            // 30,000 gives 8 shares. The long-by-double division truncates toward zero.
            if (remainingSlots <= 1)
            {
                // 잔여 슬롯이 0 이하이거나 1(마지막 분할): 잔여 금액 전부 사용
                return (int)(remainingMoney / buyPrice);
            }
            else
            {
                // 전체 예산 기준 1차 예산(= 총예산 / 전체 슬롯수) — 재시작 시 잔여금 기반 변동 방지
                long splitAmount = Math.Min(totalBudget / totalSlotsCount, remainingMoney);
                // Earlier splits use an equal share of the whole budget, capped by what is left.
                // Example: 1,000,000 over 4 slots is 250,000, which at 20,000 gives 12 shares even
                // if less money than planned has been spent.
                return (int)(splitAmount / buyPrice);
            }
        }
        else
        {
            // The sell path ignores the price and works from the share count currently held.
            var balance = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == exec.StockCode);
            int totalHeld = balance != null ? (int)balance.hasCount : 0;
            if (totalHeld <= 0) return 0;

            // 현재 보유수량에 이미 체결된 매도 수량을 더해 기준 수량 산출
            int expectedTotalQty = totalHeld + exec.StopLossSlots.Concat(exec.TakeProfitSlots)
                .Concat(exec.SellUpSlots).Concat(exec.SellDnSlots)
                .Where(s => s.IsFilled)
                .Sum(s => s.Quantity);

            // Example: 30 shares held and nothing sold yet over 3 SellUp slots gives 30/3 = 10
            // shares per split. The last open slot sells whatever is still held, which takes in
            // any remainder from integer division.
            if (remainingSlots <= 1)
                return totalHeld; // 마지막 분할에서는 잔존 보유수량을 모두 매도

            // A base under one share, such as 2 held over 3 slots, sells the whole holding at
            // once.
            int splitBase = expectedTotalQty / totalSlotsCount;
            if (splitBase <= 0) return totalHeld;
            // min으로 초과 매도 방지
            return Math.Min(splitBase, totalHeld);
        }
    }

    /// <summary>
    /// Quantity-weighted average of filled buy slots. Example: 10 at 50,000 plus 20 at 47,000 gives
    /// 1,440,000 / 30 = 48,000. With no filled slots, AvgBuyPrice keeps its previous value, such as
    /// one synced from the holding.
    /// </summary>
    private static void RecalcAvgBuyPrice(StrategyExecution exec)
    {
        var filled = exec.BuySlots.Where(s => s.IsFilled && s.Quantity > 0).ToList();
        if (filled.Count == 0) return;
        double totalCost = filled.Sum(s => s.FilledPrice * s.Quantity);
        int totalQty = filled.Sum(s => s.Quantity);
        exec.AvgBuyPrice = totalQty > 0 ? totalCost / totalQty : 0;
    }

    /// <summary>
    /// Covers all five collections. Ordered slots with a known order number get a throttled broker
    /// cancel. Every open slot becomes Cancelled at once, without waiting for the broker's reply.
    /// </summary>
    private void CancelAllPendingSlots(StrategyExecution exec)
    {
        foreach (var slots in new[] { exec.BuySlots, exec.SellUpSlots, exec.SellDnSlots, exec.StopLossSlots, exec.TakeProfitSlots })
        {
            foreach (var slot in slots.Where(s => s.Status == SplitStatus.Ordered || s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching))
            {
                // An Ordered slot with no order number yet, because no acceptance notice has
                // arrived, is only cancelled locally.
                if (slot.Status == SplitStatus.Ordered && !string.IsNullOrEmpty(slot.OrderNo))
                {
                    // The values are copied into locals so a cancel that runs later from the drain
                    // queue uses this moment's order number, even if the slot is reset afterwards.
                    // The price sent is the trigger price recorded by SubmitSlotOrder.
                    string orderNo = slot.OrderNo, code = exec.StockCode;
                    double price = slot.FilledPrice;
                    int qty = slot.Quantity;
                    SubmitOrder(() => _yuanta.CancelOrder(code, orderNo, price, qty));
                }
                // Setting Cancelled also makes any still-queued SubmitSlotOrder action for this
                // slot return without placing an order.
                slot.Status = SplitStatus.Cancelled;
            }
        }
    }

    /// <summary>
    /// Ends buying early. Open buy slots are cancelled, and working orders get a broker cancel. The
    /// budget is shrunk, the average is recomputed, the sell-side slots start watching, and Step
    /// becomes BuyEnd, even when no buy slot has filled.
    /// </summary>
    public void DoBuyEnd(string stockCode)
    {
        var exec = StrategyContext.GetExecution(stockCode);
        if (exec == null) return;

        // 대기/주문완료 슬롯만 주문 취소 후 Cancelled로 전환
        foreach (var slot in exec.BuySlots.Where(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching || s.Status == SplitStatus.Ordered))
        {
            // Same order-number rule as CancelAllPendingSlots: a working order is cancelled at the
            // broker only once its number is known.
            if (slot.Status == SplitStatus.Ordered && !string.IsNullOrEmpty(slot.OrderNo))
            {
                string orderNo = slot.OrderNo;
                string code = stockCode;
                double price = slot.FilledPrice;
                int qty = slot.Quantity;
                SubmitOrder(() => _yuanta.CancelOrder(code, orderNo, price, qty));
            }
            slot.Status = SplitStatus.Cancelled;
        }

        // 부분 매수 시 예산 축소: 실제 투자금(UsedMoney)과 비례 배분 금액 중 큰 값
        if (exec.TotalBuyCount > 0 && exec.FilledBuyCount < exec.TotalBuyCount)
        {
            // Multiplying before dividing keeps the integer result from truncating to zero.
            // Example: a 1,000,000 budget with 1 of 4 splits filled gives 250,000. If 260,000 has
            // actually been spent, the new budget is 260,000.
            long proportional = exec.TotalBuyCount > 0
                ? exec.AllocatedMoney * exec.FilledBuyCount / exec.TotalBuyCount
                : exec.UsedMoney;
            exec.AllocatedMoney = Math.Max(0, Math.Max(proportional, exec.UsedMoney));
        }

        // Set after the slots are cancelled so ActivateStopProfitSlots and the saved state see the
        // final buy picture.
        exec.Step = StrategyStep.BuyEnd;
        RecalcAvgBuyPrice(exec);
        ActivateStopProfitSlots(exec);
        exec.NotifyProgress();
        SaveState();
        AppLogger.Strategy($"[매수종료] {exec.StockName}({stockCode}) 체결={exec.FilledBuyCount}/{exec.TotalBuyCount}분할, 평단가={exec.AvgBuyPrice:#,0}");
        StrategyStateChanged?.Invoke(stockCode, exec.Step, exec);
    }

    /// <summary>
    /// Cancels all open slots, queues one market sell for the whole position, and ends the strategy
    /// as End whether or not the sell succeeds. The entry stays in ActiveExecutions.
    /// </summary>
    public void DoAllSell(string stockCode)
    {
        var exec = StrategyContext.GetExecution(stockCode);
        if (exec == null) return;

        // 미체결 슬롯 주문을 먼저 취소해야 묶인 수량까지 전량 매도할 수 있다
        CancelAllPendingSlots(exec);

        var bal = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == stockCode);
        // Uses the broker holding when positive. Otherwise the estimate is filled buys minus
        // filled sells, floored at zero. Example: 30 bought and 10 sold gives 20.
        int totalQty = (bal != null && bal.hasCount > 0)
                ? (int)bal.hasCount
                : Math.Max(0, exec.BuySlots.Where(s => s.IsFilled).Sum(s => s.Quantity)
                    - exec.StopLossSlots.Concat(exec.TakeProfitSlots)
                    .Concat(exec.SellUpSlots).Concat(exec.SellDnSlots)
                    .Where(s => s.IsFilled).Sum(s => s.Quantity));
        if (totalQty > 0)
        {
            SubmitOrder(() =>
            {
                // Checked when the action runs, which may be after a throttle delay. If the market
                // is closed, nothing is sent and no retry is booked.
                if (!IsMarketOpen(exec.Market)) return;
                var (ok, _) = _yuanta.SellStock(stockCode, true, 0, totalQty);
                if (ok) { AppendLog(exec, false, true, exec.CurrentPrice, totalQty, "전량 청산 매도"); }
            });
        }

        // FinalizeStrategy drops the price subscription because End is one of its end steps.
        exec.Step = StrategyStep.End;
        FinalizeStrategy(exec, "전량 청산");
        StrategyStateChanged?.Invoke(stockCode, exec.Step, exec);
    }

    /// <summary>
    /// Returns the strategy to a clean, unregistered state.
    /// </summary>
    public void InitializeCurrent(string stockCode)
    {
        var exec = StrategyContext.GetExecution(stockCode);
        if (exec == null) return;
        // Price delivery stops first so no tick can trigger a slot while it is being reset.
        StopStrategy(stockCode);
        // Must run before ResetSlots, which clears OrderNo. The cancel actions have already copied
        // their order numbers.
        CancelAllPendingSlots(exec); // 미체결 주문은 브로커에서 취소한 뒤 초기화
        exec.Step = StrategyStep.None;
        exec.AllocatedMoney = 0;
        exec.UsedMoney = 0;
        // Waiting status also turns any still-queued order action for these slots into a no-op.
        ResetSlots(exec.BuySlots);
        ResetSlots(exec.SellUpSlots);
        ResetSlots(exec.SellDnSlots);
        ResetSlots(exec.StopLossSlots);
        ResetSlots(exec.TakeProfitSlots);
        StrategyStateChanged?.Invoke(stockCode, StrategyStep.None, exec);
        // Removal happens before the save, so the cleared execution is not written to storage.
        StrategyContext.ActiveExecutions.Remove(exec);
        SaveState();
    }

    /// <summary>
    /// 실행 중 StrategyItem의 슬롯이 변경되었을 때 StrategyExecution에 반영
    /// </summary>
    public (bool success, string message) ApplySlotEdits(StrategyItem strategyItem)
    {
        // Executions are matched by strategy id, not by stock code. Stopped or finished ones
        // reject edits.
        var exec = StrategyContext.GetExecutionById(strategyItem.StrategyId);
        if (exec == null || !exec.IsRunning) return (false, "실행 중인 전략 없음");

        // UI 슬롯 수정 시 분할수 실행 가능성 검증 (수정 후 매수 슬롯 기준)
        var edited = new StrategyExecution
        {
            StockCode = exec.StockCode, StockName = exec.StockName, Market = exec.Market, BidAsk = exec.BidAsk,
            BuySlots = new(exec.BuySlots)
        };
        // The edit is tried on a copy of the buy collection first. The copy shares slot objects,
        // but syncing only removes and adds in the copy's list, so the live execution is untouched
        // if validation fails.
        SyncBuySlotCollection(edited.BuySlots, strategyItem.BuySlots);
        // Uses the live budget and last price, so a split that could not buy one share at the
        // current budget is refused.
        var (isValid, validMsg) = ValidateSplitFeasibility(edited, exec.CurrentPrice, exec.AllocatedMoney);
        if (!isValid) return (false, validMsg);

        // A sell strategy's stop-loss slots get the default activation, so the first new one
        // starts watching at once.
        if (exec.IsSellStrategy)
        {
            SyncSellSlotCollection(exec.SellUpSlots, strategyItem.SellUpSlots, SplitType.SellUpSplit);
            SyncSellSlotCollection(exec.SellDnSlots, strategyItem.SellDnSlots, SplitType.SellDnSplit);
            SyncStopLossCollection(exec.StopLossSlots, strategyItem.StopLossSlots);
        }
        else
        {
            // For buy strategies, new stop-loss and take-profit slots start watching only once
            // buying has ended. Before that, ActivateStopProfitSlots starts them at BuyEnd.
            bool activateWatching = exec.Step >= StrategyStep.BuyEnd;
            SyncStopLossCollection(exec.StopLossSlots, strategyItem.StopLossSlots, activateWatching);
            SyncTakeProfitCollection(exec.TakeProfitSlots, strategyItem.TakeProfitSlots, activateWatching);
            SyncBuySlotCollection(exec.BuySlots, strategyItem.BuySlots);
        }

        exec.NotifyProgress();
        SaveState();
        StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
        return (true, "슬롯 수정 반영 완료");

    }

    /// <summary>
    /// Rebuilds the open part of a live collection from edited price slots. Waiting, Watching and
    /// Cancelled slots are dropped, Filled and Ordered slots are kept, and one new Stop-type slot
    /// is added for each edited position that has a price or is market and is not already kept.
    /// </summary>
    private static void SyncStopLossCollection(
        ObservableCollection<ExecutionSlot> execSlots,
        ObservableCollection<PriceSlot> priceSlots,
        bool activateWatching = true)
    {
        foreach (var watching in execSlots.Where(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching || s.Status == SplitStatus.Cancelled).ToList())
            execSlots.Remove(watching);

        bool firstAdded = false;
        // Edited slots are processed in Index order, so the first one added is the lowest open
        // position.
        foreach (var ps in priceSlots.Where(p => p.Price > 0 || p.IsMarket).OrderBy(p => p.Index))
        {
            // Price-slot indexes are one higher than execution-slot indexes. Edited index 2 maps
            // to execution index 1.
            int esIndex = ps.Index - 1;
            // Example: edits at 1, 2 and 3 with execution slot 0 already Filled give new slots at
            // 1 and 2. The kept filled slot is not duplicated.
            if (!execSlots.Any(e => e.Index == esIndex && (e.IsFilled || e.Status == SplitStatus.Ordered)))
            {
                var newSlot = ExecutionSlot.FromPriceSlot(ps, SplitType.Stop);
                newSlot.Index = esIndex;
                // Only the first new slot can start watching, and only when activation is
                // requested. The rest wait.
                newSlot.Status = activateWatching && !firstAdded ? SplitStatus.Watching : SplitStatus.Waiting;
                firstAdded = true;
                execSlots.Add(newSlot);
            }
        }
    }

    /// <summary>
    /// Same rebuild as the stop-loss sync, with the given split type, for the SellUp or SellDn
    /// collection.
    /// </summary>
    private static void SyncSellSlotCollection(
        ObservableCollection<ExecutionSlot> execSlots,
        ObservableCollection<PriceSlot> priceSlots,
        SplitType splitType)
    {
        foreach (var watching in execSlots.Where(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching || s.Status == SplitStatus.Cancelled).ToList())
            execSlots.Remove(watching);

        bool firstAdded = false;
        foreach (var ps in priceSlots.Where(p => p.Price > 0 || p.IsMarket).OrderBy(p => p.Index))
        {
            int esIndex = ps.Index - 1;
            if (!execSlots.Any(e => e.Index == esIndex && (e.IsFilled || e.Status == SplitStatus.Ordered)))
            {
                var newSlot = ExecutionSlot.FromPriceSlot(ps, splitType);
                newSlot.Index = esIndex;
                // Unlike the stop-loss and take-profit syncs, the first new sell split always
                // starts watching.
                newSlot.Status = firstAdded ? SplitStatus.Waiting : SplitStatus.Watching;
                firstAdded = true;
                execSlots.Add(newSlot);
            }
        }
    }

    /// <summary>
    /// Same rebuild for buy slots. Filled and Ordered buys are kept so spent money and working
    /// orders stay tracked.
    /// </summary>
    private static void SyncBuySlotCollection(
        ObservableCollection<ExecutionSlot> execSlots,
        ObservableCollection<PriceSlot> priceSlots)
    {
        foreach (var watching in execSlots.Where(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching || s.Status == SplitStatus.Cancelled).ToList())
            execSlots.Remove(watching);

        bool firstAdded = false;
        foreach (var ps in priceSlots.Where(p => p.Price > 0 || p.IsMarket).OrderBy(p => p.Index))
        {
            int esIndex = ps.Index - 1;
            if (!execSlots.Any(e => e.Index == esIndex && (e.IsFilled || e.Status == SplitStatus.Ordered)))
            {
                var newSlot = ExecutionSlot.FromPriceSlot(ps, SplitType.BuySplit);
                newSlot.Index = esIndex;
                // The first new buy slot starts watching at once, so buying resumes from the
                // lowest open position.
                newSlot.Status = firstAdded ? SplitStatus.Waiting : SplitStatus.Watching;
                firstAdded = true;
                execSlots.Add(newSlot);
            }
        }
    }

    /// <summary>
    /// Same rebuild for take-profit slots. New slots have the Profit type.
    /// </summary>
    private static void SyncTakeProfitCollection(
        ObservableCollection<ExecutionSlot> execSlots,
        ObservableCollection<PriceSlot> priceSlots,
        bool activateWatching = true)
    {
        foreach (var watching in execSlots.Where(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching || s.Status == SplitStatus.Cancelled).ToList())
            execSlots.Remove(watching);

        bool firstAdded = false;
        foreach (var ps in priceSlots.Where(p => p.Price > 0 || p.IsMarket).OrderBy(p => p.Index))
        {
            int esIndex = ps.Index - 1;
            if (!execSlots.Any(e => e.Index == esIndex && (e.IsFilled || e.Status == SplitStatus.Ordered)))
            {
                var newSlot = ExecutionSlot.FromPriceSlot(ps, SplitType.Profit);
                newSlot.Index = esIndex;
                // As with stop-loss, the first new slot watches only when activation is requested.
                newSlot.Status = activateWatching && !firstAdded ? SplitStatus.Watching : SplitStatus.Waiting;
                firstAdded = true;
                execSlots.Add(newSlot);
            }
        }
    }

    /// <summary>
    /// 매수완료 후 매도 전략으로 전환. 매수 슬롯/체결은 전량 폐기.
    /// </summary>
    public (bool success, string message) ConvertToSellStrategy(
        string stockCode,
        IEnumerable<ExecutionSlot> sellUpSlots,
        IEnumerable<ExecutionSlot> sellDnSlots,
        IEnumerable<ExecutionSlot>? stopLossSlots = null)
    {
        // Lookup is by stock code, and conversion requires the BuyEnd step.
        var exec = StrategyContext.GetExecution(stockCode);
        if (exec == null) return (false, "실행 중인 전략이 없습니다.");
        if (exec.Step != StrategyStep.BuyEnd) return (false, $"매도 전환은 매수완료 상태에서만 가능합니다. (현재: {exec.StepText})");

        var sellUp = sellUpSlots.ToList();
        var sellDn = sellDnSlots.ToList();
        if (sellUp.Count == 0 && sellDn.Count == 0) return (false, "매도 슬롯이 없습니다. (상단 또는 하단 매도 슬롯을 설정해주세요)");

        // Filled buy quantity is taken before the buy slots are cleared, as a fallback holding
        // figure.
        int totalBought = exec.BuySlots.Where(s => s.IsFilled).Sum(s => s.Quantity);

        // 매수 슬롯 폐기
        exec.BuySlots.Clear();
        exec.TakeProfitSlots.Clear();
        exec.StopLossSlots.Clear();

        var sellBalance = Globals.AccountContext.MyAccountBalance.MyBalances
            .FirstOrDefault(b => b.code == exec.StockCode);
        // The broker holding is preferred. This value is the base that ConfirmPendingFills uses to
        // detect sells once no filled buy slots remain.
        exec.InitialHoldingQty = (sellBalance != null && sellBalance.hasCount > 0)
            ? (int)sellBalance.hasCount
            : totalBought;

        // 매도 슬롯 교체
        exec.SellUpSlots.Clear();
        foreach (var slot in sellUp)
            exec.SellUpSlots.Add(slot);

        exec.SellDnSlots.Clear();
        foreach (var slot in sellDn)
            exec.SellDnSlots.Add(slot);

        // 손절 슬롯 (있으면 설정)
        if (stopLossSlots != null)
        {
            foreach (var slot in stopLossSlots)
                exec.StopLossSlots.Add(slot);
        }

        // 첫 번째 슬롯 활성화
        AdvanceNextSlot(exec.SellUpSlots);
        AdvanceNextSlot(exec.SellDnSlots);
        AdvanceNextSlot(exec.StopLossSlots);

        exec.BidAsk = StrategyBidAsk.ModBid;
        exec.Step = StrategyStep.Selling;
        // AvgBuyPrice is kept from the buy phase, so percent sell slots measure their targets from
        // the real buy average.
        SubscribePrice(exec.StockCode);
        exec.NotifyProgress();
        SaveState();
        StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
        return (true, $"{exec.StockName} 매도 전략으로 전환되었습니다.");
    }

    /// <summary>
    /// Loads saved order logs and executions at startup. Running executions whose holding is gone
    /// are marked Cancel. The rest are re-registered, resubscribed and checked for pending fills,
    /// and then the save is rewritten.
    /// </summary>
    public void RestoreExecutions()
    {
        // 주문 로그 복원 (최신 200건, 최신순)
        foreach (var log in StrategyStorageService.LoadOrderLogs().TakeLast(200).Reverse())
            StrategyContext.OrderLogs.Add(log);

        // Balances are read as they stand when this runs. If the balance list is still empty,
        // running sell strategies and buy strategies at or past BuyEnd are all marked Cancel.
        var saved = StrategyStorageService.LoadExecutions();
        if (saved.Count == 0) return;

        int cancelledCount = 0;

        foreach (var exec in saved)
        {
            if (exec.IsRunning)
            {
                bool hasBalance = AccountContext.MyAccountBalance.MyBalances
                    .Any(b => b.code == exec.StockCode && b.hasCount > 0);
                bool hasFilledBuy = exec.BuySlots.Any(s => s.IsFilled);

                // Strategies still buying keep running without a holding, because their first fill
                // may not have happened yet.
                if (exec.Step >= StrategyStep.BuyEnd && !hasBalance && !exec.IsSellStrategy)
                {
                    exec.Step = StrategyStep.Cancel;
                    cancelledCount++;
                }
                else if (exec.IsSellStrategy && !hasBalance)
                {
                    // 매도 전략: 잔고 없으면 Cancel
                    exec.Step = StrategyStep.Cancel;
                    cancelledCount++;
                }
            }

            // Executions that are not running, including ones cancelled just above, are not added.
            if (exec.IsRunning)
            {
                StrategyContext.ActiveExecutions.Add(exec);
                SubscribePrice(exec.StockCode);

                // 미체결 Ordered 슬롯이 있으면 잔고 기반 체결 확인 예약
                bool hasPending = exec.BuySlots.Any(s => s.Status == SplitStatus.Ordered)
                               || exec.StopLossSlots.Any(s => s.Status == SplitStatus.Ordered)
                               || exec.TakeProfitSlots.Any(s => s.Status == SplitStatus.Ordered)
                               || exec.SellUpSlots.Any(s => s.Status == SplitStatus.Ordered)
                               || exec.SellDnSlots.Any(s => s.Status == SplitStatus.Ordered);
                if (hasPending)
                    ScheduleFillConfirmation(exec.StockCode);
            }
        }

        // Only re-registered executions are written back, so finished or cancelled ones drop out
        // of storage here.
        SaveState();
    }

    /// <summary>
    /// Stops both timers and discards deferred orders. Confirmation timers already booked are
    /// separate DispatcherTimers and are not stopped here.
    /// </summary>
    public void Shutdown()
    {
        _isShuttingDown = true;
        _expiryTimer.Stop();
        _drainTimer.Stop();
        _pendingOrders.Clear();
    }

    /// <summary>
    /// Under the limit, the action runs at once and synchronously on the caller's thread, so a
    /// broker call blocks the tick or button handler that triggered it. Otherwise the action is
    /// queued in arrival order.
    /// </summary>
    private void SubmitOrder(Action orderAction)
    {
        if (_isShuttingDown) return;

        PurgeExpiredTimestamps();
        // The timestamp is taken when the action starts, not when the broker answers.
        if (_orderTimestamps.Count < MaxOrdersPerWindow)
        {
            _orderTimestamps.Enqueue(DateTime.Now);
            orderAction();
        }
        else
        {
            _pendingOrders.Enqueue(orderAction);
            if (!_drainTimer.IsEnabled)
                _drainTimer.Start();
        }
    }

    /// <summary>
    /// Starts as many queued actions as the window allows, oldest first, each taking a fresh
    /// timestamp.
    /// </summary>
    private void DrainTimer_Tick(object? sender, EventArgs e)
    {
        if (_isShuttingDown) return;

        PurgeExpiredTimestamps();
        while (_pendingOrders.Count > 0 && _orderTimestamps.Count < MaxOrdersPerWindow)
        {
            _orderTimestamps.Enqueue(DateTime.Now);
            _pendingOrders.Dequeue()();
        }

        // If the window is still full, the timer keeps running and tries again after the next
        // interval.
        if (_pendingOrders.Count == 0)
            _drainTimer.Stop();
    }

    /// <summary>
    /// Puts a new execution at the top of ActiveExecutions. An existing entry for the same code is
    /// replaced when it is not running, or when it is running with no holding and buying has ended.
    /// A running entry that is still buying or still holds shares is kept, and the new execution is
    /// then not inserted.
    /// </summary>
    private static void ReplaceOrInsertExecution(StrategyExecution exec)
    {
        var existing = StrategyContext.GetExecution(exec.StockCode);
        if (existing != null)
        {
            if (existing.IsRunning)
            {
                bool hasBalance = AccountContext.MyAccountBalance.MyBalances
                    .Any(b => b.code == existing.StockCode && b.hasCount > 0);
                bool isBuying = existing.Step < StrategyStep.BuyEnd;
                if (!hasBalance && !isBuying)
                    StrategyContext.ActiveExecutions.Remove(existing);
                else
                    return;
            }
            else
            {
                StrategyContext.ActiveExecutions.Remove(existing);
            }
        }
        StrategyContext.ActiveExecutions.Insert(0, exec);
    }

    /// <summary>
    /// Timestamps older than five seconds are dropped from the front. One taken exactly at the
    /// cutoff still counts.
    /// </summary>
    private void PurgeExpiredTimestamps()
    {
        var cutoff = DateTime.Now - OrderWindow;
        while (_orderTimestamps.Count > 0 && _orderTimestamps.Peek() < cutoff)
            _orderTimestamps.Dequeue();
    }

    /// <summary>
    /// The overseas flag and the broker's domestic route decide which trading hours apply. With no
    /// argument, domestic hours are used.
    /// </summary>
    private bool IsMarketOpen(MarketType market = MarketType.Domestic)
    {
        var route = _yuanta.DomesticRoute;
        return MarketHelper.IsMarketOpen(market == MarketType.Overseas, route);
    }

    private void OnExpiryTimerTick(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// As async void, this returns to the caller before the request finishes, so StartStrategy
    /// reports success while the subscription is still pending. A failure gets one retry after one
    /// second. If both attempts fail, the code is not tracked and no ticks arrive.
    /// </summary>
    private async void SubscribePrice(string stockCode)
    {
        var (success, _) = await _yuanta.RequestRealTimePrice(stockCode, OnPriceTick);
        if (success)
        {
            _subscribedCodes.Add(stockCode);
        }
        else
        {
            await Task.Delay(1000);
            var (retrySuccess, _) = await _yuanta.RequestRealTimePrice(stockCode, OnPriceTick);
            if (retrySuccess) 
                _subscribedCodes.Add(stockCode);
        }
    }

    /// <summary>
    /// The same callback delegate used for registration is passed here to unregister.
    /// </summary>
    private void UnsubscribePrice(string stockCode)
    {
        if (!_subscribedCodes.Remove(stockCode)) return;
        _yuanta.UnRegisterRealTimePrice(stockCode, OnPriceTick);
    }

    /// <summary>
    /// 주문 후 3초 뒤 잔고를 기준으로 체결보류(Ordered) 슬롯의 체결 여부를 확인하도록 예약합니다.
    /// 재시도 한도를 넘기면 잔고가 늘어난 경우 체결보류 매수 슬롯을 체결완료로 처리합니다.
    /// </summary>
    private void ScheduleFillConfirmation(string stockCode)
    {
        // While a timer is in flight for this code, further requests are ignored, so stacked calls
        // never shorten the 3-second wait.
        if (_pendingConfirmCodes.Contains(stockCode)) return;  // 이미 확인 대기 중이면 재진입 방지

        int retries = _confirmRetryCount.TryGetValue(stockCode, out var cnt) ? cnt : 0;
        // After five booked checks, the next call resets the counter and settles Ordered buy slots
        // from the balance alone. Ordered sell slots are not settled on this path.
        if (retries >= MaxConfirmRetries)
        {
            _confirmRetryCount.Remove(stockCode);
            var exec = StrategyContext.GetExecution(stockCode);
            if (exec != null)
            {
                var ordered = exec.BuySlots.Where(s => s.Status == SplitStatus.Ordered).ToList();
                if (ordered.Count > 0)
                {
                    var balance = AccountContext.MyAccountBalance.MyBalances
                        .FirstOrDefault(b => b.code == stockCode);
                    int filledQty = exec.BuySlots.Where(s => s.IsFilled).Sum(s => s.Quantity);

                    // Example: 10 shares filled in slots and 25 held means the holding has grown,
                    // so every Ordered buy slot becomes Filled at the broker's average price, and
                    // UsedMoney grows by the rounded price × quantity.
                    if (balance != null && (int)balance.hasCount > filledQty)
                    {
                        foreach (var slot in ordered)
                        {
                            slot.Status = SplitStatus.Filled;
                            if (balance.avgPrice > 0) slot.FilledPrice = balance.avgPrice;
                            exec.UsedMoney += (long)Math.Round(slot.FilledPrice * slot.Quantity);
                        }
                        RecalcAvgBuyPrice(exec);
                        exec.NotifyProgress();
                        SaveState();
                        StrategyStateChanged?.Invoke(stockCode, exec.Step, exec);
                    }
                }
            }
            return;
        }

        // The counter goes up before the timer starts, so the limit counts booked checks, not
        // completed ones.
        _confirmRetryCount[stockCode] = retries + 1;
        _pendingConfirmCodes.Add(stockCode);

        // 3초 후 잔고 기준 체결 확인
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // A fresh DispatcherTimer is used as a one-shot: the first tick stops it and clears the
        // in-flight mark before checking, so ConfirmPendingFills can book the next check.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _pendingConfirmCodes.Remove(stockCode);
            ConfirmPendingFills(stockCode);
        };
        timer.Start();
    }

    /// <summary>잔고 기준으로 체결보류(Ordered) 슬롯을 체결완료 처리하거나 확인을 다시 예약.</summary>
    private void ConfirmPendingFills(string stockCode)
    {
        // Stage one settles Ordered buy slots when the held quantity exceeds the filled buy
        // quantity. Stage two settles Ordered sell slots when the held quantity has fallen below
        // what was bought minus what was already sold. Each stage books another check when its
        // Ordered slots are not yet reflected in the balance.
        var exec = StrategyContext.GetExecution(stockCode);
        if (exec == null) return;

        // ── 1단계: 잔고 기반 매수 체결 확인 ──
        var balance = AccountContext.MyAccountBalance.MyBalances
            .FirstOrDefault(b => b.code == stockCode);
        // Any rise in the held quantity settles all Ordered buy slots together, at the broker's
        // average price. Example: 10 filled and 22 held with one Ordered slot of 12 gives that
        // slot Filled.
        var pending = exec.BuySlots.Where(s => s.Status == SplitStatus.Ordered).ToList();
        int filledQty = exec.BuySlots.Where(s => s.IsFilled).Sum(s => s.Quantity);
        int actualQty = balance != null ? (int)balance.hasCount : 0;

        // When this is true, balance is present, because a count above a sum of quantities needs a
        // balance row. That is why balance is used with ! below.
        if (pending.Count > 0 && actualQty > filledQty)
        {
            // 체결 처리
            _confirmRetryCount.Remove(stockCode);
            foreach (var slot in pending)
            {
                slot.Status = SplitStatus.Filled;
                if (balance!.avgPrice > 0) slot.FilledPrice = balance.avgPrice;
                exec.UsedMoney += (long)Math.Round(slot.FilledPrice * slot.Quantity);
                AppendLog(exec, true, slot.ValueType == SplitValueType.Market, slot.FilledPrice, slot.Quantity,
                    $"매수 체결확인 [{slot.Index + 1}]분할");
            }
            RecalcAvgBuyPrice(exec);
            exec.NotifyProgress();
            SaveState();
            StrategyStateChanged?.Invoke(stockCode, exec.Step, exec);

            // ── 다음 슬롯 Watching 전환 및 전략 완료 확인 ──
            AdvanceNextSlot(exec.BuySlots);

            // Matches the BuyEnd transition in CheckBuySlots and the fill notice, so reaching
            // BuyEnd does not depend on which path settled the last buy.
            if (exec.Step < StrategyStep.BuyEnd)
            {
                bool allBuysSettled = exec.BuySlots.All(s => s.IsFilled || s.Status == SplitStatus.Cancelled);
                if (allBuysSettled && exec.BuySlots.Any(s => s.IsFilled))
                {
                    exec.Step = StrategyStep.BuyEnd;
                    RecalcAvgBuyPrice(exec);
                    ActivateStopProfitSlots(exec);
                    SaveState();
                    StrategyStateChanged?.Invoke(stockCode, exec.Step, exec);
                }
            }
        }
        else if (pending.Count > 0 && actualQty <= filledQty)
        {
            // 잔고가 아직 반영 안 됨 → 다시 예약
            ScheduleFillConfirmation(stockCode);
        }

        // ── 2단계: 잔고 감소분 기준 매도 체결 확인 ──
        var pendingSellOrders = exec.StopLossSlots.Concat(exec.TakeProfitSlots)
            .Concat(exec.SellUpSlots).Concat(exec.SellDnSlots)
            .Where(s => s.Status == SplitStatus.Ordered)
            .ToList();

        // If stage one already booked a check, a second call from this stage returns at the
        // in-flight guard, so one pass books at most one timer.
        if (pendingSellOrders.Count > 0)
        {
            // 이미 체결 처리된 매도 수량
            int soldQty = exec.SellUpSlots.Concat(exec.SellDnSlots)
                .Concat(exec.StopLossSlots).Concat(exec.TakeProfitSlots)
                .Where(s => s.IsFilled)
                .Sum(s => s.Quantity);
            // 기준 수량: 매수 체결 수량, 없으면 최초 보유수량
            int baseQty = exec.BuySlots.Any(s => s.IsFilled)
                ? exec.BuySlots.Where(s => s.IsFilled).Sum(s => s.Quantity)
                : exec.InitialHoldingQty;

            // Example: 30 bought, 10 already sold and 10 now held gives 30 - 10 - 10 = 10 > 0, so
            // every Ordered sell slot becomes Filled. The slots keep their trigger price as
            // FilledPrice, because the balance gives no sell price.
            if (baseQty - actualQty - soldQty > 0)
            {
                _confirmRetryCount.Remove(stockCode);
                foreach (var slot in pendingSellOrders)
                {
                    slot.Status = SplitStatus.Filled;
                    string label = slot.SplitType switch {
                        SplitType.Stop => "손절 매도 확인",
                        SplitType.Profit => "익절 매도 확인",
                        SplitType.SellUpSplit => $"상단매도 [{slot.Index + 1}]분할 확인",
                        SplitType.SellDnSplit => $"하단매도 [{slot.Index + 1}]분할 확인",
                        _ => "매도 체결 확인"
                    };
                    AppendLog(exec, false, true, slot.FilledPrice, slot.Quantity, label);
                    var collection = slot.SplitType switch {
                        SplitType.SellUpSplit => exec.SellUpSlots,
                        SplitType.SellDnSplit => exec.SellDnSlots,
                        SplitType.Stop => exec.StopLossSlots,
                        SplitType.Profit => exec.TakeProfitSlots,
                        _ => null
                    };
                    if (collection != null)
                        AdvanceNextSlot(collection);
                }
                // Decides from slot statuses and the holding whether the strategy ends.
                CompleteSellAndFinalize(exec);
                SaveState();
            }
            else
            {
                ScheduleFillConfirmation(stockCode);
            }
        }
    }

    /// <summary>
    /// Only SellUp and SellDn splits are considered. An Ordered split keeps the strategy running,
    /// and so does a set that is all cancelled with no fill.
    /// </summary>
    private void CheckSellSlotsCompletion(StrategyExecution exec)
    {
        var allSells = exec.SellUpSlots.Concat(exec.SellDnSlots);

        // 매도 슬롯이 없으면 대기
        if (!allSells.Any()) return;

        // 모든 매도 슬롯이 완료(체결/취소) 상태인지 확인
        bool allSettled = allSells.All(s => s.IsFilled || s.Status == SplitStatus.Cancelled);
        // FinalizeStrategy unsubscribes because SellEnd is an end step. The entry stays in
        // ActiveExecutions.
        if (allSettled && allSells.Any(s => s.IsFilled))
        {
            exec.Step = StrategyStep.SellEnd;
            FinalizeStrategy(exec, "매도 완료");
            StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
        }
    }

    /// <summary>
    /// Marks the slot Ordered with the trigger price and quantity at once, then queues the broker
    /// call through the throttle. Orders always go out as market orders with price 0. The price
    /// passed in is only recorded and logged.
    /// </summary>
    private void SubmitSlotOrder(StrategyExecution exec, ExecutionSlot slot, bool isBuy, double price, int quantity)
    {
        if (quantity <= 0) return;

        // price가 0이면 exec.CurrentPrice 사용
        double effectivePrice = price > 0 ? price : exec.CurrentPrice;

        // 주문은 시장가로 제출
        bool isMarket = true;
        double orderPrice = 0;

        // Status changes before the order is queued, so a tick arriving while the order waits in
        // the queue does not fire the slot again.
        slot.Status = SplitStatus.Ordered;
        slot.Quantity = quantity;
        slot.FilledPrice = effectivePrice; // 트리거 시점 가격 기록
        slot.FilledAt = DateTime.Now;

        // May run later from the drain timer, so the slot's status is checked again when the
        // action runs.
        SubmitOrder(() =>
        {
            // 대기열에 있는 동안 취소(Cancelled)되거나 초기화(Waiting)된 슬롯은 주문하지 않음
            if (slot.Status is SplitStatus.Cancelled or SplitStatus.Waiting) return;
            // With the market closed, the slot goes back to Watching and fires again on a later
            // tick.
            if (!IsMarketOpen(exec.Market))
            {
                slot.Status = SplitStatus.Watching;
                RefreshStrategyUI(exec);
                return;
            }

            bool ok;
            string message;
            if (!isBuy)
                (ok, message) = _yuanta.SellStock(exec.StockCode, isMarket, orderPrice, quantity);
            else
                (ok, message) = _yuanta.BuyStock(exec.StockCode, isMarket, orderPrice, quantity);

            if (ok)
            {
                AppLogger.Order($"[주문] {(isBuy ? "매수" : "매도")} {exec.StockName}({exec.StockCode}) {slot.Index + 1}차 {effectivePrice:#,0} × {quantity}주{(isMarket ? " (시장가)" : "")}");
                RefreshStrategyUI(exec);
                // 체결통보 누락에 대비해 잔고 기반 체결 확인 예약
                ScheduleFillConfirmation(exec.StockCode);
            }
            else
            {
                // On failure the slot is reset to Watching so a later tick can retry it. Buy slots
                // also lose their quantity, while sell slots keep theirs.
                slot.Status = SplitStatus.Watching;
                slot.FilledPrice = 0;
                slot.FilledAt = null;
                if (isBuy) slot.Quantity = 0;
                AppLogger.Order($"[주문실패] {(isBuy ? "매수" : "매도")} {exec.StockName}({exec.StockCode}) {slot.Index + 1}차 실패: {message}");
                // UI 갱신 통지
                RefreshStrategyUI(exec);
            }
        });
    }

    // ────────────────────────────────────────────
    // 체결통보 처리
    // ────────────────────────────────────────────

    public void OnOrderFillNotified(OrderNotification noti)
    {
        // 체결 아닌 주문접수 통보: OrderNo만 할당 (매수 취소 시 OrderNo 누락 방지)
        if (!noti.IsFill)
        {
            // Order-accepted notices only attach the broker order number to the first Ordered slot
            // that does not have one yet. Buys look in the buy slots; sells look in stop-loss,
            // take-profit, SellUp and SellDn, in that order. Matching is by arrival order, not by
            // quantity.
            var ex = StrategyContext.GetExecution(noti.StockCode);
            if (ex != null && noti.OrderNo > 0)
            {
                var unassigned = noti.IsBuy
                    ? ex.BuySlots.AsEnumerable()
                    : ex.StopLossSlots.Concat(ex.TakeProfitSlots).Concat(ex.SellUpSlots).Concat(ex.SellDnSlots);
                var target = unassigned.FirstOrDefault(s => s.Status == SplitStatus.Ordered && string.IsNullOrEmpty(s.OrderNo));
                if (target != null) target.OrderNo = noti.OrderNo.ToString();
            }
            return;
        }

        // Fill notices are matched to the first Ordered slot on the matching side, not by order
        // number.
        var exec = StrategyContext.GetExecution(noti.StockCode);
        if (exec == null) return;

        if (noti.IsBuy)
        {
            var buySlot = exec.BuySlots.FirstOrDefault(s => s.Status == SplitStatus.Ordered);
            if (buySlot == null)
            {
                // Ordered 슬롯이 없으면 마지막 체결 슬롯의 누적체결수량 갱신
                var filledSlot = exec.BuySlots.LastOrDefault(s => s.IsFilled);
                // A later cumulative fill for an order whose slot is already Filled replaces that
                // slot's cost. Example: 10 at 50,000, then a cumulative 15 at 49,800, takes
                // UsedMoney from 500,000 to 747,000.
                if (filledSlot != null && noti.CheSumQty > filledSlot.Quantity)
                {
                    int oldQty = filledSlot.Quantity;
                    double oldPrice = filledSlot.FilledPrice;
                    filledSlot.Quantity = (int)noti.CheSumQty;
                    if (noti.ChePrice > 0) filledSlot.FilledPrice = noti.ChePrice;
                    exec.UsedMoney -= (long)Math.Round(oldPrice * oldQty);
                    exec.UsedMoney += (long)Math.Round(filledSlot.FilledPrice * filledSlot.Quantity);
                    // Floors UsedMoney at zero in case it was already below the old cost.
                    if (exec.UsedMoney < 0) exec.UsedMoney = 0;
                    RecalcAvgBuyPrice(exec);
                    exec.NotifyProgress();
                    SaveState();
                    StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
                }
                return;
            }

            // 슬롯 속성 갱신
            if (noti.ChePrice > 0) buySlot.FilledPrice = noti.ChePrice;
            buySlot.FilledAt = DateTime.Now;
            buySlot.OrderNo = noti.OrderNo.ToString(); // 체결 시 OrderNo 갱신

            // CheSumQty(누적체결수량)으로 수량 산출: 전량체결 = CheSumQty == OrderQty, 부분체결 = CheSumQty < OrderQty
            if (noti.CheSumQty <= 0 || noti.OrderQty <= 0 || noti.CheSumQty >= noti.OrderQty)
            {
                // 전량 체결
                if (noti.CheSumQty > 0)
                    buySlot.Quantity = (int)noti.CheSumQty;
                // Counts as full when the cumulative quantity reaches the order quantity, or when
                // either figure is missing (non-positive). A partial fill only updates price, time
                // and order number, and the slot stays Ordered.
                buySlot.Status = SplitStatus.Filled;
                // Example: 12 shares at 49,950 add 599,400 to UsedMoney. The rounding keeps
                // overseas fractions from being truncated.
                exec.UsedMoney += (long)Math.Round(buySlot.FilledPrice * buySlot.Quantity);
                RecalcAvgBuyPrice(exec);
                exec.NotifyProgress();

                _confirmRetryCount.Remove(noti.StockCode);

                AppendLog(exec, true, buySlot.ValueType == SplitValueType.Market, buySlot.FilledPrice, buySlot.Quantity,
                    $"매수 체결 [{buySlot.Index + 1}]분할 (체결통보)");
                AppLogger.Order($"[체결] 매수 {exec.StockName}({noti.StockCode}) {buySlot.Index + 1}차 {buySlot.FilledPrice:#,0} × {buySlot.Quantity}주");

                // Starts the next buy split before checking whether all splits are done.
                AdvanceNextSlot(exec.BuySlots);
                // 전략 완료 확인 (전분할 체결 → BuyEnd)
                if (exec.Step < StrategyStep.BuyEnd)
                {
                    bool allBuysSettled = exec.BuySlots.All(s => s.IsFilled || s.Status == SplitStatus.Cancelled);
                    if (allBuysSettled && exec.BuySlots.Any(s => s.IsFilled))
                    {
                        exec.Step = StrategyStep.BuyEnd;
                        RecalcAvgBuyPrice(exec);
                        ActivateStopProfitSlots(exec);
                        AppLogger.Strategy($"[상태변경] {exec.StockName}({noti.StockCode}) → BuyEnd (매수 전분할 체결완료)");
                    }
                }
            }
            // 부분체결은 여기서 Filled 처리하지 않음 → 나머지 수량 체결 대기 (CheSumQty < OrderQty)
            SaveState();
            StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
        }
        else
        {
            // 매도(손절/익절/상단/하단) 체결통보
            var collections = new[] { exec.StopLossSlots, exec.TakeProfitSlots, exec.SellUpSlots, exec.SellDnSlots };
            // The first Ordered slot is taken from stop-loss, then take-profit, SellUp and SellDn,
            // so a stop-loss order is matched ahead of others.
            var ordSlot = collections.SelectMany(c => c).FirstOrDefault(s => s.Status == SplitStatus.Ordered);
            if (ordSlot == null) return;

            // The broker fill price replaces the trigger price, so AppendLog's profit figures use
            // the real sell price.
            if (noti.ChePrice > 0) ordSlot.FilledPrice = noti.ChePrice;
            ordSlot.OrderNo = noti.OrderNo.ToString();

            // 매도 체결 완료 판단
            if (noti.CheSumQty <= 0 || noti.OrderQty <= 0 || noti.CheSumQty >= noti.OrderQty)
            {
                // 전량 체결
                if (noti.CheSumQty > 0)
                    ordSlot.Quantity = (int)noti.CheSumQty;
                // Full fills use the same test as buys. Partial fills leave the slot Ordered and
                // fall through to the save below.
                ordSlot.Status = SplitStatus.Filled;

                _confirmRetryCount.Remove(noti.StockCode);
                string label = ordSlot.SplitType switch
                {
                    SplitType.Stop => "손절 매도 (체결통보)",
                    SplitType.Profit => "익절 매도 (체결통보)",
                    SplitType.SellUpSplit => $"상단매도 [{ordSlot.Index + 1}]분할 (체결통보)",
                    SplitType.SellDnSplit => $"하단매도 [{ordSlot.Index + 1}]분할 (체결통보)",
                    _ => "매도 체결 (체결통보)"
                };
                AppendLog(exec, false, true, ordSlot.FilledPrice, ordSlot.Quantity, label);
                AppLogger.Order($"[체결] 매도 {exec.StockName}({noti.StockCode}) {label} {ordSlot.FilledPrice:#,0} × {ordSlot.Quantity}주");

                var collection = ordSlot.SplitType switch
                {
                    SplitType.SellUpSplit => exec.SellUpSlots,
                    SplitType.SellDnSplit => exec.SellDnSlots,
                    SplitType.Stop => exec.StopLossSlots,
                    SplitType.Profit => exec.TakeProfitSlots,
                    _ => null
                };
                if (collection != null) AdvanceNextSlot(collection);

                // Decides whether the strategy ends after this fill.
                CompleteSellAndFinalize(exec);
            }
            // 부분체결은 여기서 Filled 처리하지 않음 → 나머지 수량 체결 대기 (CheSumQty < OrderQty)
            else
            {
                // 부분체결 중간 상태 통지
                SaveState();
                StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
            }
        }
    }

    /// <summary>
    /// Ends a sell phase once no sell slot is Ordered. An empty holding with at least one filled
    /// sell always ends it. Otherwise the collection matching Step must be fully Filled or
    /// Cancelled with a fill: stop-loss for Stop, take-profit for Profit, else SellUp plus SellDn.
    /// </summary>
    private void CompleteSellAndFinalize(StrategyExecution exec)
    {
        exec.NotifyProgress();

        var allRelevantSlots = exec.StopLossSlots.Concat(exec.TakeProfitSlots)
            .Concat(exec.SellUpSlots).Concat(exec.SellDnSlots);

        // 아직 체결확인 대기 중인 슬롯이 있으면 대기
        if (allRelevantSlots.Any(s => s.Status == SplitStatus.Ordered))
        {
            SaveState();
            StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
            return;
        }

        // 잔고 0이고 체결된 매도 슬롯이 있으면 전략 종료
        var bal = AccountContext.MyAccountBalance.MyBalances
            .FirstOrDefault(b => b.code == exec.StockCode);
        // A missing balance row counts as an empty holding.
        bool balanceEmpty = bal == null || bal.hasCount <= 0;
        bool anyFilled = allRelevantSlots.Any(s => s.IsFilled);

        if (balanceEmpty && anyFilled)
        {
            // 미체결 매도 슬롯(Waiting/Watching)도 Cancelled로 전환 (잔고 없는 슬롯 정리)
            foreach (var slot in allRelevantSlots.Where(s => s.Status == SplitStatus.Waiting || s.Status == SplitStatus.Watching))
                slot.Status = SplitStatus.Cancelled;

            // 손절/익절 발동 시 Step 보존, 그 외 SellEnd
            if (exec.Step != StrategyStep.Stop && exec.Step != StrategyStep.Profit)
                exec.Step = StrategyStep.SellEnd;

            StopStrategy(exec.StockCode);
            SaveState();
            StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
            StrategyContext.ActiveExecutions.Remove(exec);
            return;
        }

        // 현재 타입의 슬롯이 모두 완료 + 실제 체결 있으면 전략 종료
        var relevant = exec.Step == StrategyStep.Stop ? exec.StopLossSlots
            : exec.Step == StrategyStep.Profit ? exec.TakeProfitSlots
            : exec.SellUpSlots.Concat(exec.SellDnSlots);

        // For Selling or BuyEnd, ending requires every SellUp and SellDn split to be Filled or
        // Cancelled. Example: SellUp all filled and SellDn all cancelled gives SellEnd.
        bool allSettled = relevant.All(s => s.IsFilled || s.Status == SplitStatus.Cancelled);
        bool anyReallyFilled = relevant.Any(s => s.IsFilled);

        if (allSettled && anyReallyFilled)
        {
            // Stop and Profit keep their own step so the end reason stays visible.
            if (exec.Step == StrategyStep.Selling || exec.Step == StrategyStep.BuyEnd)
                exec.Step = StrategyStep.SellEnd;

            StopStrategy(exec.StockCode);
            SaveState();
            StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
            StrategyContext.ActiveExecutions.Remove(exec);
        }
        else
        {
            SaveState();
            StrategyStateChanged?.Invoke(exec.StockCode, exec.Step, exec);
        }
    }

    /// <summary>
    /// Returns slots to a fresh Waiting state with no quantity, price, time or order number. Order
    /// actions still queued for these slots then return without sending.
    /// </summary>
    private static void ResetSlots(ObservableCollection<ExecutionSlot> slots)
    {
        foreach (var slot in slots)
        {
            slot.Status = SplitStatus.Waiting;
            slot.Quantity = 0;
            slot.FilledPrice = 0;
            slot.FilledAt = null;
            slot.OrderNo = string.Empty;
        }
    }

    /// <summary>
    /// Builds a strategy order log entry, keeps the newest 200 in memory newest-first, and appends
    /// the entry to storage.
    /// </summary>
    private static void AppendLog(StrategyExecution exec, bool isBuy, bool isMarket, double price, int quantity, string description)
    {
        var log = new StrategyOrderLog
        {
            Time = DateTime.Now,
            StockCode = exec.StockCode,
            StockName = exec.StockName,
            IsBuy = isBuy,
            IsMarket = isMarket,
            Price = price,
            Quantity = quantity,
            ByStrategy = true,
            Description = description
        };

        // Profit is calculated only for sells with a known average and a positive price. Example:
        // 10 shares sold at 55,000 against an average of 50,000 gives a profit of 50,000 and a
        // rate of 10%.
        if (!isBuy && exec.AvgBuyPrice > 0 && price > 0)
        {
            log.Profit = (price - exec.AvgBuyPrice) * quantity;
            log.ProfitRate = (price - exec.AvgBuyPrice) / exec.AvgBuyPrice * 100;
        }

        // Inserting at the front matches the newest-first order that RestoreExecutions builds when
        // loading.
        StrategyContext.OrderLogs.Insert(0, log);
        while (StrategyContext.OrderLogs.Count > 200)
            StrategyContext.OrderLogs.RemoveAt(StrategyContext.OrderLogs.Count - 1);

        StrategyStorageService.AppendOrderLog(log);
    }

    /// <summary>
    /// Writes the current ActiveExecutions list. An execution removed before this call is left out
    /// of the saved list.
    /// </summary>
    private static void SaveState()
    {
        StrategyStorageService.SaveExecutions(StrategyContext.ActiveExecutions);
        StrategyStorageService.SaveAllSelfStrategies();
    }

    /// <summary>
    /// Up triggers when the price is at or above the target; Down triggers when it is at or below.
    /// </summary>
    private enum PriceDirection { Up, Down }
}
