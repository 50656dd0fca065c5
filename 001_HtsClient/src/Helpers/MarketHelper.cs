/*
 * Static market helpers: they tell domestic from overseas by code, round prices to tick units,
 * format prices, and test trading hours in Seoul or New York local time. The time zones are looked
 * up once by IANA id. The internal overloads take the UTC time as a parameter, so a fixed moment
 * can be passed in.
 */
using HtsClient.Enums;

namespace HtsClient.Helpers
{
    /// <summary>시장 구분, 장 운영 시간, 호가 단위, 가격 표시</summary>
    public static class MarketHelper
    {
        private static readonly TimeZoneInfo KoreaZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Seoul");
        private static readonly TimeZoneInfo NewYorkZone = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

        /// <summary>코드에 영문자가 있으면 해외 종목</summary>
        public static bool IsOverseas(string stockCode) => stockCode.Any(char.IsLetter);

        public static int GetDecimalPlaces(bool isUsa) => isUsa ? 2 : 0;

        /// <summary>국내는 호가 단위(1~1,000원)로, 미국은 센트로 반올림 (0 미만은 0)</summary>
        public static double RoundToHogaUnit(double price, bool isUSA)
        {
            if (isUSA) return Math.Max(0, Math.Round(price, 2));
            // Tick unit by price band. For example, 12,345 falls in the 10,000 to 50,000 band, so
            // with unit 50 it gives 246.9, which rounds to 247, and 247 × 50 = 12,350.
            double unit = Math.Abs(price) switch
            {
                < 1_000 => 1,
                < 5_000 => 5,
                < 10_000 => 10,
                < 50_000 => 50,
                < 100_000 => 100,
                < 500_000 => 500,
                _ => 1_000
            };
            // Math.Round sends midpoints to the even number, so 1,002.5 with unit 5 gives 200.5,
            // which becomes 200 and then 1,000.
            return Math.Max(0, Math.Round(price / unit) * unit);
        }

        public static string FormatPriceWithSymbol(double price, bool isOverseas) =>
            isOverseas ? $"${price:N2}" : $"{price:N0}원";

        /// <summary>해당 시장 현지 기준 오늘 날짜</summary>
        public static DateTime GetMarketToday(bool isOverseas) => GetMarketToday(isOverseas, DateTime.UtcNow);

        /// <summary>
        /// Takes the date after converting the UTC moment to the market's local time, so the same
        /// instant can give different dates for the two markets.
        /// </summary>
        internal static DateTime GetMarketToday(bool isOverseas, DateTime utcNow) =>
            TimeZoneInfo.ConvertTimeFromUtc(utcNow, isOverseas ? NewYorkZone : KoreaZone).Date;

        public static bool IsMarketOpen(bool isOverseas, MarketRoute route) => !IsMarketClosed(isOverseas, route);

        public static bool IsMarketClosed(bool isUSA, MarketRoute route) => IsMarketClosed(isUSA, route, DateTime.UtcNow);

        /// <summary>
        /// 정규장 기준 (공휴일 제외, 주말 휴장): 미국 09:30~16:00(뉴욕), KRX 09:00~15:30, NXT/SOR 08:00~20:00(한국).
        /// </summary>
        internal static bool IsMarketClosed(bool isUSA, MarketRoute route, DateTime utcNow)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(utcNow, isUSA ? NewYorkZone : KoreaZone);
            // Saturday and Sunday are judged in the market's own time zone, not the machine's.
            if (local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return true;

            var (open, close) = isUSA
                ? (new TimeSpan(9, 30, 0), new TimeSpan(16, 0, 0))
                : route == MarketRoute.KRX
                    ? (new TimeSpan(9, 0, 0), new TimeSpan(15, 30, 0))
                    : (new TimeSpan(8, 0, 0), new TimeSpan(20, 0, 0));
            // Open is inclusive and close exclusive: KRX is open at exactly 09:00:00 but already
            // closed at exactly 15:30:00.
            return local.TimeOfDay < open || local.TimeOfDay >= close;
        }
    }
}
