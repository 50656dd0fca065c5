/*
 * Tooltip contents for one chart candle, kept as ready-made strings so the view only displays
 * them.
 */
namespace HtsClient.Models.Stock
{
    /// <summary>
    /// 차트 마우스오버 툴팁 내용 (봉 하나의 표시용 문자열)
    /// </summary>
    public class ChartHoverTooltipData
    {
        public string Header { get; set; } = string.Empty;
        public string DateTime { get; set; } = string.Empty;
        public string Open { get; set; } = string.Empty;
        public string High { get; set; } = string.Empty;
        public string Low { get; set; } = string.Empty;
        public string Close { get; set; } = string.Empty;
        public string Volume { get; set; } = string.Empty;
        public string Money { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty array, so a candle without moving averages needs no null check.
        /// </summary>
        public SmaTooltipItem[] SmaValues { get; set; } = [];
    }
}
