using System.Windows.Media;

namespace HtsClient.Models.Stock
{
    /// <summary>
    /// 툴팁의 이동평균 한 줄 (라벨, 값, 선 색)
    /// </summary>
    public class SmaTooltipItem
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public Brush StrokeBrush { get; set; } = null!;
        /// <summary>기간만큼 봉이 모이지 않아 값이 없으면 false ("-" 표시)</summary>
        public bool HasValue { get; set; }
    }
}
