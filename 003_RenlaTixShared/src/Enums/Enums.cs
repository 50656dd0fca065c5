namespace RenlaTix.Shared.Enums;

/// <summary>
/// Members carry no explicit values, so each one's number is its position; inserting or reordering
/// changes what a serialized value means.
/// </summary>
public enum CommandType
{
    StopStrategy,
    ForceStopStrategy,
    Liquidate,
    StartStrategy,
    ManualBuy,
    ManualSell,
    CancelOrder,
    SubscribePrice,
    UnsubscribePrice,
    RefreshState,
    CreateSelfStrategy,
    EditStrategy,
    CorrectOrder,
    SearchStock,
    RequestChart,
    SubscribeHoga,
    UnsubscribeHoga,
    SetWatchAlert,
    RemoveWatchAlert,
    DeleteStrategy,
    ApplyPendingUpdate,
    RejectPendingUpdate,
    GetPublishedStrategies,
    SubscribeStrategy,
    UnsubscribeStrategy,
    GetStockList,
    RequestQuote,
    RequestAccount,
    RequestHoldings,
    RequestStrategies,
    RequestOrders,
    RequestWatchlist,
    AddWatchlistItem,
    RemoveWatchlistItem
}

/// <summary>
/// Declared in rising order, so comparing the numeric values ranks priorities.
/// </summary>
public enum EventPriority
{
    Low,
    Normal,
    High,
    Critical
}

/// <summary>
/// Implicit numbering like CommandType: add new members only at the end to keep existing values
/// stable.
/// </summary>
public enum EventType
{
    OrderFill,
    OrderCancel,
    StrategyState,
    StopLossTriggered,
    TakeProfitTriggered,
    WatchAlert,
    StrategyExpired,
    PriceTick,
    StateSnapshot,
    DesktopOnline,
    DesktopOffline,
    CommandResult,
    SelfStrategyCreated,
    StrategyEdited,
    OrderCorrected,
    OrderReceived,
    ChartData,
    HogaTick,
    StockSearchResult,
    PublishedStrategiesList,
    AccountData,
    HoldingsData,
    StrategiesData,
    OrdersData,
    WatchlistData,
    SessionKicked,
    StrategyNew,
    StrategyUpdated,
    StrategyWithdrawn,
}

public enum MarketType
{
    Domestic,
    Overseas
}

public enum StrategyBidAsk
{
    None,
    // 신규매수 기준단가이상
    NewAsk,
    // 정정매수 기준단가초과
    ModAsk,
    // 신규매도 기준단가이하
    NewBid,
    // 정정매도 기준단가미만,
    ModBid,
}

public enum StrategyKind
{
    System,   // 시스템 관리 전략
    Self,     // 자력 투자 전략 (사용자 수동 진입/청산)
    None      // 전략 없음 (빈 카드, 미지정 실행)
}

/// <summary>
/// Values are explicit and 2 is unassigned; casting 2 or 0 yields an undefined member.
/// </summary>
public enum StrategyMethod
{
    RealTime = 1,
    PriceWatch = 3,
}

/// <summary>
/// Values are grouped by range: 0-3 admin and subscription states, 10-12 system entry lifecycle, 99
/// common; keep new states inside their group's range.
/// </summary>
public enum StrategyStatus
{
    // Admin 전용
    Draft = 0,
    Published = 1,
    // Desktop 구독 상태
    Subscribed = 2,
    AlertFired = 3,
    // 시스템 진입 전략 생명주기 (Subscribed 이후)
    Pending = 10,
    Running = 11,
    Completed = 12,
    // 공통
    Expired = 99
}

/// <summary>
/// Numbers are explicit with gaps (6, 9-76, 78-98 unused), so they are stored values rather than a
/// sequence.
/// </summary>
public enum StrategyStep
{
    None = 0,
    WaitBuy = 1,
    Buying = 2,
    BuyEnd = 3,
    Selling = 4,
    SellEnd = 5,
    Stop = 7,
    Profit = 8,
    /// <summary>
    /// 자력 투자 전략(StrategyKind.Self) 전용: 사용자가 수동매수/매도 후 청산 완료된 상태.
    /// 시스템 투자 전략은 Step=99(End)로만 종결되며, Cancel은 Self 전용.
    /// </summary>
    Cancel = 77,
    End = 99,
}

/// <summary>
/// Waiting through Filled is ordered as a split's progress; Cancelled is a separate outcome.
/// </summary>
public enum SplitStatus
{
    Waiting = 0,
    Watching = 1,
    Ordered = 2,
    Filled = 3,
    Cancelled = 4
}

public enum SplitType
{
    None = 0,
    Stop = 1,
    Profit = 2,
    BuySplit = 3,
    SellUpSplit = 4,
    SellDnSplit = 5
}
