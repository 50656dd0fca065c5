using HtsClient.Models;

namespace HtsClient.Globals
{
    /// <summary>종목 마스터 (국내 + 해외)</summary>
    public static class StockContext
    {
        public static List<StockItem> StockItems { get; } = new();
    }
}
