namespace HtsClient.Models
{
    /// <summary>종목 마스터 한 건</summary>
    public class StockItem
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>시장 구분: 1 = KOSPI, 87 = NYSE, 88 = NASDAQ, 89 = AMEX</summary>
        public int JangType { get; set; }
        public bool IsOverseas { get; set; }
        public bool IsKosdaq { get; set; }
        public bool IsKoreaEtf { get; set; }
    }
}
