/*
 * Holds one saved watchlist entry: its stock code, when it was added, and a recorded buy price and
 * quantity.
 */
namespace HtsClient.Models.Watchlist
{
    /// <summary>관심종목 한 건 (파일에 저장)</summary>
    public class WatchlistCode
    {
        public string Code { get; set; } = string.Empty;
        public DateTime AddedAt { get; set; }
        public double BuyPrice { get; set; }
        public long BuyQty { get; set; }
    }
}
