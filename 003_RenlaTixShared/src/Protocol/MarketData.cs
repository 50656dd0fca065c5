namespace RenlaTix.Shared.Protocol;

/// <summary>
/// 현재가 1건 (데스크톱 → 모바일).
/// </summary>
public class PriceTick
{
    public string  StockCode { get; set; } = "";
    public decimal Price     { get; set; }
    public decimal Diff      { get; set; }
    public decimal Rate      { get; set; }
    public long    Volume    { get; set; }
}

/// <summary>
/// 종목 검색 결과 1건. Market은 "KOSPI" 또는 "KOSDAQ".
/// </summary>
public class StockSearchItem
{
    public string Code   { get; set; } = "";
    public string Name   { get; set; } = "";
    public string Market { get; set; } = "";
}

/// <summary>
/// 종목 검색 결과 (데스크톱 → 모바일).
/// </summary>
public class StockSearchResult
{
    public List<StockSearchItem> Results { get; set; } = [];
}
