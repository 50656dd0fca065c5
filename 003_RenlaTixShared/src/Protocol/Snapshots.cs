/*
 * Plain data classes with no logic of their own, holding snapshots of the account summary, the
 * holdings, the running strategies, the unfilled orders and the watchlist. A running strategy's
 * kind, step, method and bid/ask side use the shared strategy enums, and it carries three lists of
 * price slots for buying, stop-loss and take-profit.
 */
using RenlaTix.Shared.Enums;

namespace RenlaTix.Shared.Protocol;

/// <summary>
/// 계좌 요약 (데스크톱 → 모바일). USD 값은 없으면 null.
/// </summary>
public class AccountSummary
{
    public decimal  Deposit        { get; set; }
    public decimal  TotalEval      { get; set; }
    public decimal  TotalProfit    { get; set; }
    public decimal  ProfitRate     { get; set; }
    /// <summary>
    /// Unlike the nullable USD fields below, UsdCash cannot be null and reads as 0 when it is not
    /// set.
    /// </summary>
    public decimal  UsdCash        { get; set; }
    public decimal? UsdTotalEval   { get; set; }
    public decimal? UsdTotalProfit { get; set; }
    public decimal? UsdProfitRate  { get; set; }
    public decimal? UsdToKrwRate   { get; set; }
}

/// <summary>
/// 보유종목 1건. Market은 "domestic" 또는 "overseas", StrategyStep은 실행 중인 전략이 없으면 null.
/// </summary>
public class HoldingItem
{
    public string  Code         { get; set; } = "";
    public string  Name         { get; set; } = "";
    public int     Qty          { get; set; }
    public decimal AvgPrice     { get; set; }
    public decimal CurrentPrice { get; set; }
    public decimal PrevClose    { get; set; }
    public decimal Profit       { get; set; }
    public decimal ProfitRate   { get; set; }
    public bool    ByStrategy   { get; set; }
    /// <summary>
    /// Market strings differ between types: holdings use "domestic" or "overseas", while search
    /// items use "KOSPI" or "KOSDAQ", so compare against the values of the type at hand.
    /// </summary>
    public string  Market       { get; set; } = "";
    public StrategyStep? StrategyStep { get; set; }
}

/// <summary>
/// 전략 슬롯 (가격, 시장가 여부): 모바일이 보내는 매수 슬롯과 실행 중 전략의 슬롯.
/// </summary>
public class SlotDefinition
{
    /// <summary>
    /// Price is a double here, while the other prices in these snapshots are decimal, so moving a
    /// value between them needs an explicit cast.
    /// </summary>
    public double Price    { get; set; }
    public bool   IsMarket { get; set; }
}

/// <summary>
/// 실행 중인 전략 1건.
/// </summary>
public class ActiveStrategy
{
    public string          StockCode      { get; set; } = "";
    public string          StockName      { get; set; } = "";
    public string          Market         { get; set; } = "";
    public StrategyKind    Kind           { get; set; }
    public StrategyStep    Step           { get; set; }
    public StrategyMethod  Method         { get; set; }
    public StrategyBidAsk  BidAsk         { get; set; }
    public string          ProgressText   { get; set; } = "";
    public decimal         AllocatedMoney { get; set; }
    public decimal         CurrentPrice   { get; set; }
    public decimal         AvgBuyPrice    { get; set; }
    public DateTime        ExpiryAt       { get; set; }
    /// <summary>
    /// The slot lists start out empty rather than null, so a strategy built without slots still
    /// gives lists that can be looped over.
    /// </summary>
    public List<SlotDefinition> BuySlots        { get; set; } = [];
    public List<SlotDefinition> StopLossSlots   { get; set; } = [];
    public List<SlotDefinition> TakeProfitSlots { get; set; } = [];
}

/// <summary>
/// 미체결 주문 1건.
/// </summary>
public class PendingOrder
{
    public string  OrderNo     { get; set; } = "";
    public string  Code        { get; set; } = "";
    public string  Name        { get; set; } = "";
    public bool    IsBuy       { get; set; }
    public decimal Price       { get; set; }
    public int     Qty         { get; set; }
    public int     UnfilledQty { get; set; }
}

/// <summary>
/// 관심종목 1건.
/// </summary>
public class WatchlistItem
{
    public string Code   { get; set; } = "";
    public string Name   { get; set; } = "";
    public string Market { get; set; } = "";
}
