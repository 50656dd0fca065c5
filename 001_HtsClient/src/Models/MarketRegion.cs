namespace HtsClient.Models
{
    /// <summary>화면의 시장 (국내/미국)</summary>
    public enum MarketRegion
    {
        Korea,
        USA
    }
}
