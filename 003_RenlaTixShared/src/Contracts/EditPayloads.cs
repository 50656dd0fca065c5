using RenlaTix.Shared.Enums;

namespace RenlaTix.Shared.Contracts;

/// <summary>
/// 청산 요청 페이로드.
/// </summary>
public record LiquidateRequest
{
    /// <summary>
    /// The empty-string default means an omitted field deserializes as "" rather than null.
    /// </summary>
    public string StockCode { get; init; } = "";
}

/// <summary>
/// 미체결 주문 정정 요청 페이로드.
/// </summary>
public record CorrectOrderRequest
{
    public string StockCode { get; init; } = "";
    public string OrderNo   { get; init; } = "";
    public double NewPrice  { get; init; }
    public int    NewQuantity { get; init; }
}

/// <summary>
/// 신규 전략 생성 요청 (자가 전략).
/// </summary>
public record SelfStrategyCreateRequest
{
    public string StockCode          { get; init; } = "";
    public string StockName          { get; init; } = "";
    public int    Market             { get; init; }
    public long   AllocatedMoneyKrw  { get; init; }
    /// <summary>
    /// When the JSON omits this field, the initializer value applies: 360 minutes, i.e. 6 hours.
    /// </summary>
    public int    ExpiryMinutes      { get; init; } = 360;
    public int    Method             { get; init; } = (int)StrategyMethod.PriceWatch;

    public IReadOnlyList<SlotSpec> BuySlots       { get; init; } = [];
    public IReadOnlyList<SlotSpec> StopLossSlots  { get; init; } = [];
    public IReadOnlyList<SlotSpec> TakeProfitSlots { get; init; } = [];
    public string? Reason { get; init; }
}

/// <summary>
/// 전략 슬롯 단순화 표현.
/// </summary>
public record SlotSpec(int Index, double Price, bool IsMarket = false);

/// <summary>
/// 전략 슬롯 수정 페이로드.
/// </summary>
public record StrategyEditRequest
{
    public string StrategyId { get; init; } = "";
    public string StockCode  { get; init; } = "";

    /// <summary>
    /// Nullable, unlike the create request's lists, so an omitted slot group (null) can be told
    /// apart from an empty list sent explicitly.
    /// </summary>
    public IReadOnlyList<SlotSpec>? BuySlots       { get; init; }
    public IReadOnlyList<SlotSpec>? StopLossSlots  { get; init; }
    public IReadOnlyList<SlotSpec>? TakeProfitSlots { get; init; }

    public long? AllocatedMoneyKrw { get; init; }
    public int?  ExpiryMinutes     { get; init; }
    public double? StopLossPrice    { get; init; }
    public double? TakeProfitPrice  { get; init; }
}

/// <summary>
/// 수동 매수/매도 주문 요청 페이로드.
/// </summary>
public record ManualOrderRequest
{
    public string StockCode { get; init; } = "";
    public bool   IsMarket  { get; init; }
    public double Price     { get; init; }
    public int    Quantity  { get; init; }
    public bool   IsBuy     { get; init; }
}

/// <summary>
/// 미체결 주문 취소 요청 페이로드.
/// </summary>
public record CancelOrderRequest
{
    public string StockCode { get; init; } = "";
    public string OrderNo   { get; init; } = "";
    public int    Quantity  { get; init; }
}
