/*
 * Checks that a strategy's limit-price ladders are in a consistent order before it is accepted,
 * and subscribes watchlist codes to price updates. ValidateStrategySlots picks the sell ladders
 * for NewBid/ModBid strategies and the buy, take-profit and stop-loss ladders for every other
 * state. It returns false with a Korean message on the first violation it finds.
 * SubscribeWatchlistPrice shares _watchlistPriceCallbacks as its duplicate guard, and uses one
 * callback for both the initial price request and the real-time feed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models.Chart;

namespace HtsClient.ViewModels;

public partial class MainHtsViewModel : ObservableObject
{
    private static readonly SolidColorBrush _raiseBrush = new(Color.FromRgb(0xD9, 0x3B, 0x4A));
    private static readonly SolidColorBrush _fallBrush  = new(Color.FromRgb(0x25, 0x63, 0xC8));
    private static readonly SolidColorBrush _flatBrush  = new(Color.FromRgb(0x4A, 0x4E, 0x5C));
    private static readonly HashSet<string> _minuteFrameKeys = new() { "1", "3", "5", "10", "30", "60", "90", "120" };

    private static readonly SolidColorBrush _summaryRaiseBrush = new(Color.FromRgb(0xD9, 0x3B, 0x4A));
    private static readonly SolidColorBrush _summaryFallBrush  = new(Color.FromRgb(0x25, 0x63, 0xC8));
    private static readonly SolidColorBrush _summaryFlatBrush  = new(Color.FromRgb(0x4A, 0x4E, 0x5C));

    /// <summary>
    /// Only non-market slots with a positive price are compared, so market or empty slots drop out
    /// of the ladder instead of breaking the order. Returns true with an empty error when every
    /// ladder passes.
    /// </summary>
    private static bool ValidateStrategySlots(HtsClient.Models.Strategy.StrategyItem item, out string error)
    {
        error = string.Empty;

        // Sell strategies (NewBid, ModBid) check the sell ladders. Every other state checks the
        // buy, take-profit and stop-loss ladders.
        if (item.BidAsk is not (StrategyBidAsk.NewBid or StrategyBidAsk.ModBid))
        {
            // 매수 슬롯 순서 검증 (BuySlots[0] 높음 → BuySlots[N-1] 낮음)
            var buyPrices = item.BuySlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            // Each priced slot must be strictly lower than the one before. For example, 10,000
            // then 9,500 then 9,000 passes, while 10,000 then 10,000 fails at i = 1.
            for (int i = 1; i < buyPrices.Count; i++)
                if (buyPrices[i] >= buyPrices[i - 1])
                {
                    // i and i+1 are 1-based positions in the filtered price list, so they can
                    // differ from slot positions when market or zero-price slots sit between them.
                    error = $"매수 {i}차 가격({buyPrices[i-1]:N0})이 {i+1}차({buyPrices[i]:N0})보다 낮거나 같습니다.\n분할 매수는 낮은 가격 순이어야 합니다.";
                    return false;
                }

            // 익절 슬롯 순서 검증 (TakeProfitSlots[0] 낮음 → TakeProfitSlots[N-1] 높음)
            var profitPrices = item.TakeProfitSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < profitPrices.Count; i++)
                if (profitPrices[i] <= profitPrices[i - 1])
                {
                    error = $"익절 {i}차 가격({profitPrices[i-1]:N0})이 {i+1}차({profitPrices[i]:N0})보다 높거나 같습니다.\n익절은 오름차순이어야 합니다.";
                    return false;
                }

            // 손절 슬롯 순서 검증 (StopLossSlots[0] 높음 → StopLossSlots[N-1] 낮음)
            var lossPrices = item.StopLossSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < lossPrices.Count; i++)
                if (lossPrices[i] >= lossPrices[i - 1])
                {
                    error = $"손절 {i}차 가격({lossPrices[i-1]:N0})이 {i+1}차({lossPrices[i]:N0})보다 낮거나 같습니다.\n손절은 내림차순이어야 합니다.";
                    return false;
                }

            // 손절 < 매수 < 익절 포괄 검증
            if (buyPrices.Count > 0 && lossPrices.Count > 0 && lossPrices[0] >= buyPrices[^1])
            {
                // Reached when the highest stop-loss price is at or above the lowest buy price.
                // The check is skipped if either ladder has no priced slots.
                error = $"손절 1차 가격({lossPrices[0]:N0})이 매수 최하단 가격({buyPrices[^1]:N0})보다 높거나 같습니다.";
                return false;
            }

            // The lowest take-profit price must be strictly above the highest buy price. For
            // example, a first buy at 10,000 with a first take-profit at 10,000 fails.
            if (buyPrices.Count > 0 && profitPrices.Count > 0 && profitPrices[0] <= buyPrices[0])
            {
                error = $"익절 1차 가격({profitPrices[0]:N0})이 매수 1차 가격({buyPrices[0]:N0})보다 낮거나 같습니다.";
                return false;
            }
        }
        else
        {
            // 매도 슬롯 순서 검증 (오름차순: SellUpSlots)
            var sellUpPrices = item.SellUpSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            // The sell branch only checks the order inside each ladder. It makes no comparison
            // between the up, down and stop-loss ladders.
            for (int i = 1; i < sellUpPrices.Count; i++)
                if (sellUpPrices[i] <= sellUpPrices[i - 1])
                {
                    error = $"상단매도 {i}차 가격({sellUpPrices[i-1]:N0})이 {i+1}차({sellUpPrices[i]:N0})보다 높거나 같습니다.\n상단매도는 오름차순이어야 합니다.";
                    return false;
                }

            // 하단익절 슬롯 순서 검증 (내림차순: SellDnSlots)
            var sellDnPrices = item.SellDnSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < sellDnPrices.Count; i++)
                if (sellDnPrices[i] >= sellDnPrices[i - 1])
                {
                    error = $"하단익절 {i}차 가격({sellDnPrices[i-1]:N0})이 {i+1}차({sellDnPrices[i]:N0})보다 낮거나 같습니다.\n하단익절은 내림차순이어야 합니다.";
                    return false;
                }

            // 매도 손절 순서 검증 (내림차순: StopLossSlots)
            var lossPrices = item.StopLossSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < lossPrices.Count; i++)
                if (lossPrices[i] >= lossPrices[i - 1])
                {
                    error = $"손절 {i}차 가격({lossPrices[i-1]:N0})이 {i+1}차({lossPrices[i]:N0})보다 낮거나 같습니다.\n손절은 내림차순이어야 합니다.";
                    return false;
                }
        }

        return true;
    }

    /// <summary>
    /// The early-return guard depends on the callback being stored before the first await. A second
    /// call for the same code during the awaits then returns at once instead of requesting prices
    /// twice.
    /// </summary>
    private async void SubscribeWatchlistPrice(string code)
    {
        // 이미 등록된 종목은 재등록하지 않는다.
        if (_watchlistPriceCallbacks.ContainsKey(code))
            return;

        var stock = StockContext.StockItems.FirstOrDefault(s => s.Code == code);
        // If the code is not in StockContext, jangType falls back to 88 when the code has any
        // letter and to 1 otherwise. For example, an all-digit code gives 1.
        int jangType = stock?.JangType ?? (code.Any(char.IsLetter) ? 88 : 1);

        void OnTick(string c, StockPriceTickItem tick)
        {
            // BeginInvoke queues the update on the UI dispatcher without blocking the tick source.
            // If App.Current is null, the tick is dropped.
            App.Current?.Dispatcher?.BeginInvoke(() =>
            {
                var item = _watchlistDisplayItems.FirstOrDefault(x => x.Code == c);
                // The display item is looked up again on every tick, so ticks for a code that is
                // no longer listed are ignored.
                if (item is null) return;
                item.CurrentPrice = tick.Close;
                item.Diff  = tick.Diff;
                item.Rate  = tick.Rate;
                item.Volume = (long)tick.Volume;
            });
        }

        _watchlistPriceCallbacks[code] = OnTick;

        // JangType 맞는 시세 데이터 요청
        await _yuantaService.RequestStockPrice(code, jangType, OnTick);

        // 시세 요청 완료 후 실시간 등록 (같은 콜백 사용)
        await _yuantaService.RequestRealTimePrice(code, OnTick);
    }

}
