/*
 * Builds a searchable, bindable list of stocks from the shared StockContext.StockItems for a
 * selection dialog. Items are first limited by region (Korea or USA) and by a numeric sub-market
 * filter, then ranked by how the trimmed search text matches each code or name. Changing
 * SearchText or MarketFilter rebuilds FilteredItems at once, and the constructor builds it once.
 * Setting Market after construction does not rebuild the list until one of those two changes.
 * Choosing an item enables confirmation, and confirm or cancel only calls whichever close callback
 * the view has assigned.
 */
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace HtsClient.ViewModels
{
    public class StockSearchViewModel : ObservableObject
    {
        private string _searchText = string.Empty;
        /// <summary>
        /// 0 means no sub-market filter; the meaning of 1 to 4 depends on Market, as
        /// PassesMarketFilter shows.
        /// </summary>
        private int _marketFilter = 0;
        private StockItem? _selectedItem;

        public ObservableCollection<StockItem> FilteredItems { get; } = new();

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Skipping unchanged text avoids a full rebuild of the list.
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ApplyFilter();
            }
        }

        public MarketRegion Market { get; set; } = MarketRegion.Korea;

        public bool IsOverseasMode => Market == MarketRegion.USA;

        public int MarketFilter
        {
            get => _marketFilter;
            set
            {
                if (_marketFilter == value) return;
                _marketFilter = value;
                // Every flag property reads this one value, so all of them are re-announced for
                // bound radio buttons to refresh together.
                OnPropertyChanged(nameof(MarketFilter));
                OnPropertyChanged(nameof(IsAll));
                OnPropertyChanged(nameof(IsKospi));
                OnPropertyChanged(nameof(IsKosdaq));
                OnPropertyChanged(nameof(IsKoreaEtf));
                OnPropertyChanged(nameof(IsNyse));
                OnPropertyChanged(nameof(IsNasdaq));
                OnPropertyChanged(nameof(IsAmex));
                OnPropertyChanged(nameof(IsOverseasEtf));
                ApplyFilter();
            }
        }

        public bool IsAll
        {
            get => MarketFilter == 0;
            // Assigning false does nothing, so unchecking a radio button leaves the filter alone
            // and only the newly checked one writes its code.
            set { if (value) MarketFilter = 0; }
        }
        public bool IsKospi
        {
            get => MarketFilter == 1;
            set { if (value) MarketFilter = 1; }
        }
        public bool IsKosdaq
        {
            get => MarketFilter == 2;
            set { if (value) MarketFilter = 2; }
        }
        public bool IsKoreaEtf
        {
            get => MarketFilter == 3;
            set { if (value) MarketFilter = 3; }
        }
        public bool IsNyse
        {
            // This shares code 1 with IsKospi, and the Nasdaq and Amex flags share 2 and 3 with
            // the Korean ones; Market decides which market a code selects.
            get => MarketFilter == 1;
            set { if (value) MarketFilter = 1; }
        }
        public bool IsNasdaq
        {
            get => MarketFilter == 2;
            set { if (value) MarketFilter = 2; }
        }
        public bool IsAmex
        {
            get => MarketFilter == 3;
            set { if (value) MarketFilter = 3; }
        }
        public bool IsOverseasEtf
        {
            get => MarketFilter == 4;
            set { if (value) MarketFilter = 4; }
        }

        public StockItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                // There is no equality check, so every assignment notifies, including CanConfirm.
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
                OnPropertyChanged(nameof(CanConfirm));
            }
        }

        public bool CanConfirm => _selectedItem != null;

        public System.Action? CloseConfirmed { get; set; }
        public System.Action? CloseCancelled { get; set; }

        public StockSearchViewModel(MarketRegion market = MarketRegion.Korea)
        {
            Market = market;
            ApplyFilter();
        }

        public void ConfirmSelection()
        {
            // Confirming with nothing selected is ignored and no callback runs.
            if (_selectedItem != null)
                CloseConfirmed?.Invoke();
        }

        public void CancelSelection()
        {
            CloseCancelled?.Invoke();
        }

        private void ApplyFilter()
        {
            // The list is cleared before it is refilled, so each change of filter replaces the
            // results rather than appending to them.
            FilteredItems.Clear();
            var query = _searchText.Trim();

            if (string.IsNullOrEmpty(query))
            {
                // With an empty or whitespace-only query, the first 500 items that pass both
                // filters are shown in StockContext order, without ranking.
                int count = 0;
                foreach (var item in StockContext.StockItems)
                {
                    if (count >= 500) break;
                    if (!PassesRegionFilter(item)) continue;
                    if (!PassesMarketFilter(item)) continue;
                    FilteredItems.Add(item);
                    count++;
                }
                return;
            }

            // A query made only of Korean initial consonants is matched against the initial
            // consonants of each name, as a prefix, and every such match ranks 2.
            bool isChoseongOnly = KoreanHelper.IsChoseongOnly(query);
            var scored = new System.Collections.Generic.List<(int relevance, StockItem item)>();

            foreach (var item in StockContext.StockItems)
            {
                if (!PassesRegionFilter(item)) continue;
                if (!PassesMarketFilter(item)) continue;

                int relevance;

                if (isChoseongOnly)
                {
                    var choseong = KoreanHelper.ExtractChoseong(item.Name);
                    if (!choseong.StartsWith(query)) continue;
                    relevance = 2;
                }
                else
                {
                    bool exactCode = item.Code.Equals(query, System.StringComparison.OrdinalIgnoreCase);
                    bool prefixCode = !exactCode && item.Code.StartsWith(query, System.StringComparison.OrdinalIgnoreCase);
                    bool prefixName = item.Name.StartsWith(query, System.StringComparison.OrdinalIgnoreCase);
                    // The code checks are exclusive, so each item gets its best tier. For example,
                    // the query "005" against code "005930" is a code prefix and ranks 1, and "삼성"
                    // against the name "삼성전자" is a name prefix and ranks 2.
                    bool containsCode = !exactCode && !prefixCode && item.Code.Contains(query, System.StringComparison.OrdinalIgnoreCase);
                    bool containsName = item.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase);
                    if (!exactCode && !prefixCode && !prefixName && !containsCode && !containsName) continue;
                    relevance = exactCode ? 0 : prefixCode ? 1 : prefixName ? 2 : containsCode ? 3 : 4;
                }

                scored.Add((relevance, item));
            }

            // Sorting happens before the 500 cap, so the best matches survive it, and OrderBy is
            // stable, so items of equal rank keep their StockContext order.
            foreach (var (_, item) in scored.OrderBy(x => x.relevance).Take(500))
                FilteredItems.Add(item);
        }

        // 지역(Korea/USA)에 자신의 종목만 노출
        private bool PassesRegionFilter(StockItem item)
            => (Market != MarketRegion.USA || item.IsOverseas)
            && (Market != MarketRegion.Korea || !item.IsOverseas);

        /// <summary>
        /// Any Market other than Korea falls through to the USA codes: 87, 88 and 89 select by
        /// JangType, and 4 selects names containing "ETF".
        /// </summary>
        private bool PassesMarketFilter(StockItem item)
        {
            // Korea 서브필터: All / KOSPI / KOSDAQ / ETFs
            if (Market == MarketRegion.Korea)
            {
                // Unrecognised filter values fall to true and let every item through.
                return _marketFilter switch
                {
                    1 => item.JangType == 1 && !item.IsKoreaEtf,
                    2 => item.IsKosdaq,
                    3 => item.IsKoreaEtf,
                    _ => true
                };
            }

            // USA 서브필터: All / NYSE / NASDAQ / AMEX / Overseas ETF
            return _marketFilter switch
            {
                1 => item.JangType == 87,  // NYSE
                2 => item.JangType == 88,  // NASDAQ
                3 => item.JangType == 89,  // AMEX
                4 => item.Name.Contains("ETF", System.StringComparison.OrdinalIgnoreCase),  // Overseas ETF
                _ => true
            };
        }
    }
}
