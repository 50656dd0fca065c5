/*
 * Holds the market region and the KRX/NXT route state of the main HTS view model, along with the
 * commands that sit beside them. Setting ChartMarketRoute drives the rest: it clears hoga data,
 * tells the Yuanta service the route, copies it into the buy, sell and modify-cancel routes,
 * reloads a domestic stock, and refreshes the NXT-unsupported flags. Throughout, a code containing
 * any letter is treated as a US code and every other code as domestic. The three order-side routes
 * can be changed on their own, but each chart route change overwrites them.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Services;
using HtsClient.ViewModels.Chart;
using HtsClient.ViewModels.Hoga;

namespace HtsClient.ViewModels
{
    public partial class MainHtsViewModel : ObservableObject
    {
        public ICommand RemoveTakeProfitSlotCommand { get; }
        public ICommand ConvertSelfStrategyTypeCommand { get; }
        public ICommand AddSellUpSlotCommand { get; }
        public ICommand RemoveSellUpSlotCommand { get; }
        public ICommand AddSellDnSlotCommand { get; }
        public ICommand RemoveSellDnSlotCommand { get; }
        public ICommand AddToWatchlistCommand { get; }
        public ICommand RemoveFromWatchlistCommand { get; }

        /// <summary>
        /// Computed on every read from WatchlistContext, so it keeps no state of its own.
        /// </summary>
        public bool IsInWatchlist => WatchlistContext.Contains(_stockCode);

        public MarketRegion Market { get; }

        public bool IsUSA => Market == MarketRegion.USA;
        public bool IsKorea => Market == MarketRegion.Korea;

        public MarketRoute ChartMarketRoute
        {
            get => _chartMarketRoute;
            set
            {
                // Setting the same route again returns here, so it neither clears hoga data nor
                // reloads the stock.
                if (_chartMarketRoute == value) return;
                _chartMarketRoute = value;
                OnPropertyChanged(nameof(ChartMarketRoute));
                // 시장 전환 시 단순화를 위해 기존 호가 데이터는 즉시 클리어
                HogaVM.Clear();
                // YuantaService에 route 변경 통지 (KRX 종목 경로 결정용)
                _yuantaService.SetDomesticRoute(value);
                // Any route picked separately for buying, selling or modify-cancel is reset to the
                // chart route here.
                BuyMarketRoute = value;
                SellMarketRoute = value;
                ModifyCancelMarketRoute = value;

                // 종목을 다시 조회
                if (!IsUSA && !string.IsNullOrEmpty(StockCode))
                {
                    // A code with any letter counts as US, so "AAPL" is skipped while an all-digit
                    // code like "005930" is reloaded.
                    bool isUS = StockCode.Any(char.IsLetter);
                    if (!isUS)
                    {
                        // The chart is emptied first, so the reload for the new route starts from
                        // no candles.
                        StockChartVM.ClearAll();
                        ChangedStockData();
                    }
                }

                // 관심종목 뱃지 갱신
                ApplyWatchlistNxtSupport();
            }
        }

        private void ApplyWatchlistNxtSupport()
        {
            // A row is flagged only on the NXT route, for a domestic code missing from NxtStocks.
            // Switching to any other route clears every flag.
            bool nxtMode = _chartMarketRoute == MarketRoute.NXT;
            foreach (var w in _watchlistDisplayItems)
            {
                bool isUs = w.Code.Any(char.IsLetter);
                w.IsNxtUnsupported = nxtMode && !isUs && !NxtStocks.IsSupported(w.Code);
            }
            foreach (var b in AccountContext.MyAccountBalance.MyBalances)
            {
                bool isUs = b.code.Any(char.IsLetter);
                b.IsNxtUnsupported = nxtMode && !isUs && !NxtStocks.IsSupported(b.code);
            }
        }
        public MarketRoute BuyMarketRoute
        {
            get => _buyMarketRoute;
            set
            {
                if (_buyMarketRoute != value)
                {
                    _buyMarketRoute = value;
                    OnPropertyChanged(nameof(BuyMarketRoute));
                }
            }
        }
        public MarketRoute SellMarketRoute
        {
            get => _sellMarketRoute;
            set
            {
                if (_sellMarketRoute != value)
                {
                    _sellMarketRoute = value;
                    OnPropertyChanged(nameof(SellMarketRoute));
                }
            }
        }
        public MarketRoute ModifyCancelMarketRoute
        {
            get => _modifyCancelMarketRoute;
            set
            {
                if (_modifyCancelMarketRoute != value)
                {
                    _modifyCancelMarketRoute = value;
                    OnPropertyChanged(nameof(ModifyCancelMarketRoute));
                }
            }
        }

        /// <summary>
        /// An empty or null code always matches. Otherwise letters decide: in the Korea region
        /// "AAPL" gives false and "005930" gives true.
        /// </summary>
        private bool MatchesCurrentMarket(string code)
        {
            if (string.IsNullOrEmpty(code)) return true;
            bool isUSCode = code.Any(char.IsLetter);
            return IsUSA ? isUSCode : !isUSCode;
        }

        public YuantaService _yuantaService { get; }
        public StrategyExecutionEngine Engine { get; }
        public StrategyDbService StrategyDb { get; }
        public HogaViewModel HogaVM { get; }
        public StockChartViewModel StockChartVM { get; }

        /// <summary>
        /// Delegates with the Korea region and null for the four remaining arguments.
        /// </summary>
        public MainHtsViewModel(YuantaService yuantaService) : this(yuantaService, MarketRegion.Korea, null, null, null, null) { }
    }
}
