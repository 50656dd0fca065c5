/*
 * Carries one chart bar or tick (OHLC prices, limit prices, volumes, change, rate and previous
 * close) as plain properties without change notification; Clone makes a memberwise copy, and since
 * every field is a value type the copy shares nothing with its source.
 */
namespace HtsClient.Models.Chart
{
    public class StockPriceTickItem
    {
        public DateTime DateTime { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double HighLimit { get; set; }
        public double Low { get; set; }
        public double LowLimit { get; set; }
        public double Close { get; set; }
        public double Volume { get; set; }
        public double NowVol { get; set; }
        public double Money { get; set; }
        public double Diff { get; set; }
        public double Rate { get; set; }
        public double PreviousClose { get; set; }

        /// <summary>같은 값의 새 항목 — 패널마다 자기 봉을 고치도록 복사해 둔다</summary>
        public StockPriceTickItem Clone() => (StockPriceTickItem)MemberwiseClone();
    }
}
