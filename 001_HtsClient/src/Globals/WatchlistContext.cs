/*
 * Keeps the in-memory watchlist as a shared observable collection capped at MaxCount codes. Codes
 * are matched with ordinal, case-sensitive string equality.
 */
using System.Collections.ObjectModel;
using HtsClient.Models.Watchlist;

namespace HtsClient.Globals
{
    /// <summary>관심종목 (최대 10개). 저장은 호출부가 StrategyStorageService.SaveWatchlist로 한다.</summary>
    public static class WatchlistContext
    {
        public const int MaxCount = 10;

        public static ObservableCollection<WatchlistCode> Codes { get; } = new();

        public static bool Contains(string code) => Codes.Any(c => c.Code == code);

        /// <summary>중복이거나 10개가 차 있으면 false</summary>
        public static bool Add(string code)
        {
            // Null or empty codes are rejected as well, and an accepted entry is stamped with the
            // local time.
            if (string.IsNullOrEmpty(code) || Contains(code) || Codes.Count >= MaxCount) return false;
            Codes.Add(new WatchlistCode { Code = code, AddedAt = DateTime.Now });
            return true;
        }

        public static void Remove(string code)
        {
            // A code that is not in the list is ignored.
            var item = Codes.FirstOrDefault(c => c.Code == code);
            if (item != null) Codes.Remove(item);
        }
    }
}
