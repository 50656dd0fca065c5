/*
 * Holds portfolio sizing options in separate domestic and overseas sides, each defaulting to no
 * manual amount, five positions and a 0.2 cash ratio.
 */
namespace HtsClient.Models.Strategy
{
    public class PortfolioSettings
    {
        public DomesticPortSettings Domestic { get; set; } = new();
        public OverseasPortSettings Overseas { get; set; } = new();
    }

    public class DomesticPortSettings
    {
        public bool IsManualAmount { get; set; }
        public long ManualAmount { get; set; } = 0;       // 원
        public int PortMaxCount { get; set; } = 5;
        public double CashRatio { get; set; } = 0.2;
    }

    public class OverseasPortSettings
    {
        public bool IsManualAmount { get; set; }
        /// <summary>
        /// This is a double, unlike the domestic long, so cents fit.
        /// </summary>
        public double ManualAmount { get; set; } = 0;     // USD
        public int PortMaxCount { get; set; } = 5;
        public double CashRatio { get; set; } = 0.2;
    }
}
