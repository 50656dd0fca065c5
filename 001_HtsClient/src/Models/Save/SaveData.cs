/*
 * Holds persisted login and preference settings; defaults are a "Light" theme, a "D" chart time
 * frame and empty saved credentials and stock code.
 */
namespace HtsClient.Models.Save
{
    public class SaveData
    {
        public string SavedUserId { get; set; } = string.Empty;
        public string SavedPassword { get; set; } = string.Empty;
        public bool RememberId { get; set; }
        public bool IsAutoLogin { get; set; }
        public string Theme { get; set; } = "Light";
        public string LastChartTimeFrame { get; set; } = "D";
        public string LastStockCode { get; set; } = string.Empty;
    }
}
