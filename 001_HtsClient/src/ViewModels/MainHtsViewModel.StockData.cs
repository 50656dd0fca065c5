using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Models.Strategy;
using HtsClient.Models.Watchlist;
using HtsClient.ViewModels.Chart;
using HtsClient.ViewModels.Hoga;
using HtsClient.Services;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.SignalR.Client;
using HtsClient.Models.Hoga;
using HtsClient.Models;
using HtsClient.Models.Auth;

namespace HtsClient.ViewModels
{
    public partial class MainHtsViewModel : ObservableObject
    {
        // 종목 변경 시 차트와 호가 동시 갱신
        private async void ChangedStockData()
        {
            // 이 호출의 세대 번호 — 비동기 완료 후 stale 감지에 사용
            int gen = Interlocked.Increment(ref _stockChangeGeneration);

            // Debounce: 이전 시뮬레이터 즉시 중지, 이전 변경 취소, 150ms 대기 후 진행
            _simulator?.Stop();
            // Cancelling the previous source ends its 150 ms delay and its 500 ms re-request
            // delay, so only the latest switch reaches the service calls.
            _stockChangeCts?.Cancel();
            var cts = new CancellationTokenSource();
            _stockChangeCts = cts;

            try { await Task.Delay(150, cts.Token); }
            catch (TaskCanceledException) { return; }

            // A newer call may have bumped the generation while this one waited, and only the
            // newest call goes on to subscribe.
            if (gen != _stockChangeGeneration) return; // 빠른 연속 전환 → 최신 호출로 위임

            // 종목 코드로 해당 종목 정보 가져오기
            var stock = StockContext.StockItems.FirstOrDefault(x => x.Code == StockCode);
            if (stock == null)
            {
                // 목록에 없는 종목: 문자가 포함된 코드는 해외 종목으로 간주하여 생성
                if (StockCode.Any(char.IsLetter))
                {
                    stock = new StockItem
                    {
                        Code = StockCode,
                        Name = StockCode,
                        JangType = 1
                    };
                }
                else
                {
                    return;
                }
            }
            StockName = stock.Name;
            int jangType = stock.JangType;
            // Setting RealtimePrice
            await _yuantaService.RequestStockPrice(StockCode, jangType,
            (code, tick) =>
            {
                // Every callback checks both the generation and the code, because callbacks from
                // an older subscription can still fire after a switch.
                if (gen != _stockChangeGeneration) return;
                if (StockCode == code)
                {
                    StockPrice = tick.Close;
                    StockDiff = tick.Diff;
                    StockRate = tick.Rate;
                    HogaVM.UpdateStockPrice(tick);
                    
                }
            });

            if (gen != _stockChangeGeneration) return;

            // Request full hoga (종목 전환 시 호가 전체 갱신)
            await _yuantaService.RequestHoga(StockCode, jangType, (code, hogaFullData) =>
            {
                if (gen != _stockChangeGeneration) return;
                if (StockCode == code) { HogaVM.UpdateFullHoga(hogaFullData); }
            });

            if (gen != _stockChangeGeneration) return;

            // Setting RealtimeChart — 종목별 콜백 생성 (UnRegister 시 같은 콜백 사용)
            _uiPriceCallback = (code, tick) =>
            {
                if (gen != _stockChangeGeneration) return;
                if (StockCode == code)
                {
                    StockPrice = tick.Close;
                    StockDiff = tick.Diff;
                    StockRate = tick.Rate;
                    HogaVM.UpdateStockPrice(tick);
                    HogaVM.PushTrade(tick.Close, Math.Abs(tick.NowVol), tick.NowVol > 0);

                    // 해외주식: 실시간 틱 시각을 마켓 날짜로 고정 (PC 날짜 오염 방지)
                    if (IsUSA)
                    {
                        // Only the time of day is kept and the date is replaced with the market's
                        // date, so a local PC date that differs from the US market day cannot move
                        // the tick onto the wrong bar.
                        tick.DateTime = MarketHelper.GetMarketToday(isOverseas: true).Add(tick.DateTime.TimeOfDay);
                    }
                    else if (tick.DateTime.Year == 1)
                    {
                        // 시각만 있고 날짜가 DateTime.MinValue(0001-01-01)인 경우 → 오늘 날짜 보정
                        tick.DateTime = DateTime.Today.Add(tick.DateTime.TimeOfDay);
                    }
                    // 초/밀리초 = 0 → 1초 보정
                    if (tick.DateTime.Second == 0 && tick.DateTime.Millisecond == 0)
                    {
                        tick.DateTime = tick.DateTime.AddSeconds(1);
                    }

                    // 틱 시각을 봉 단위 시각으로 정렬
                    tick.DateTime = NormalizeCandleTime(tick.DateTime, ChartTimeFrame);
                    if (IsUSA)
                    {
                        _tickLogCount++;
                    }

                    StockChartVM.OnPartialUpdateTicks(tick);
                }
            };
            var res = await _yuantaService.RequestRealTimePrice(StockCode, _uiPriceCallback);

            if (gen != _stockChangeGeneration) return;

            await _yuantaService.RequestRealTimeHoga(StockCode, (code, hogaFullData) =>
            {
                if (gen != _stockChangeGeneration) return;
                if (StockCode == code) { HogaVM.UpdatePartialHoga(hogaFullData); }
            });

            if (gen != _stockChangeGeneration) return;

            // Item1 of the result decides whether the follow-up chart request is sent.
            if ((await _yuantaService.RequestChartData(stock, ChartTimeFrame, (code, ticks) =>
            {
                if (gen != _stockChangeGeneration) return;
                if (code.Contains(StockCode))
                {
                    // 마지막 bar 시각을 봉 단위로 정렬 (빈 목록이면 건너뜀)
                    if (ticks.Count > 0)
                        ticks.Last().DateTime = NormalizeCandleTime(ticks.Last().DateTime, ChartTimeFrame);

                    // 마지막 bar 시각이 이전 bar 이하 → 겹치는 bar 제거
                    if (ticks.Count >= 2 && ticks.Last().DateTime <= ticks[ticks.Count - 2].DateTime)
                    {
                        ticks.RemoveAt(ticks.Count - 1);
                    }

                    // 국내 KRX 분봉(30분 이하): 15:20 이후 bar를 마지막 종가의 15:30 단일 캔들로 대체
                    if (!IsUSA && _chartMarketRoute == MarketRoute.KRX
                        && int.TryParse(ChartTimeFrame, out int krxBar) && krxBar <= 30
                        && ticks.Count > 0)
                    {
                        var lastBarTime = ticks.Last().DateTime;
                        DateTime marketEnd = lastBarTime.Date.AddHours(15).AddMinutes(20); // 장마감 15:20
                        DateTime betweenCandle = lastBarTime.Date.AddHours(15).AddMinutes(30);   // 15:30 캔들
                        // This finds the first bar after 15:20 on the last bar's date. That bar
                        // and everything after it are replaced by one flat 15:30 candle at the
                        // last close with zero volume.
                        int eodIdx = ticks.FindIndex(t => t.DateTime > marketEnd);
                        if (eodIdx >= 0)
                        {
                            // The close is read before RemoveRange so the flat candle keeps the
                            // final price.
                            var eodClose = ticks.Last().Close;
                            ticks.RemoveRange(eodIdx, ticks.Count - eodIdx);
                            ticks.Add(new StockPriceTickItem
                            {
                                DateTime = betweenCandle,
                                Open = eodClose, High = eodClose, Low = eodClose, Close = eodClose,
                                Volume = 0, Money = 0
                            });
                        }
                    }

                    // 해외주식 D/W/M 차트: 마지막 bar가 마켓 오늘 날짜 이후면 마켓 날짜로 보정
                    if (IsUSA && ChartTimeFrame is "D" or "W" or "M" && ticks.Count > 0)
                    {
                        var usaMarketToday    = MarketHelper.GetMarketToday(isOverseas: true);
                        var usaMarketNowBar   = NormalizeCandleTime(usaMarketToday, ChartTimeFrame);
                        // The last bar is clamped so it is never dated after the market's current
                        // day, week or month bar.
                        if (ticks.Last().DateTime > usaMarketNowBar)
                            ticks.Last().DateTime = usaMarketNowBar;
                    }

                    StockChartVM.OnFullUpdateTicks(ticks);
                    if (!res.Item1 && ticks.Count > 0) _simulator?.Start(ticks.Last().Close); // 실시간 시세 등록 실패 시: 마지막 종가에서 틱 시뮬레이터
                }
            })).Item1)
            {
                // 첫 요청 성공 시 500ms 후 차트 데이터 한 번 더 요청
                if (gen == _stockChangeGeneration)
                {
                    // The same token as the debounce is used, so a newer switch also stops the
                    // follow-up request.
                    try { await Task.Delay(500, cts.Token); }
                    catch (TaskCanceledException) { return; }
                    if (gen != _stockChangeGeneration) return;

                        // This callback repeats the adjustments of the first request, so any
                        // change to one must also be made in the other.
                        await _yuantaService.RequestChartData(stock, ChartTimeFrame, (code, ticks) =>
                        {
                            if (gen != _stockChangeGeneration) return;
                            if (code.Contains(StockCode))
                            {
                                // 마지막 bar 시각을 봉 단위로 정렬 (빈 목록이면 건너뜀)
                                if (ticks.Count > 0)
                                    ticks.Last().DateTime = NormalizeCandleTime(ticks.Last().DateTime, ChartTimeFrame);

                                // 마지막 bar 시각이 이전 bar 이하 → 겹치는 bar 제거
                                if (ticks.Count >= 2 && ticks.Last().DateTime <= ticks[ticks.Count - 2].DateTime)
                                {
                                    ticks.RemoveAt(ticks.Count - 1);
                                }

                                // 국내 KRX 분봉(30분 이하): 15:20 이후 bar를 마지막 종가의 15:30 단일 캔들로 대체
                                if (!IsUSA && _chartMarketRoute == MarketRoute.KRX
                                    && int.TryParse(ChartTimeFrame, out int krxBar) && krxBar <= 30
                                    && ticks.Count > 0)
                                {
                                    var lastBarTime = ticks.Last().DateTime;
                                    DateTime marketEnd = lastBarTime.Date.AddHours(15).AddMinutes(20);
                                    DateTime betweenCandle = lastBarTime.Date.AddHours(15).AddMinutes(30);
                                    int eodIdx = ticks.FindIndex(t => t.DateTime > marketEnd);
                                    if (eodIdx >= 0)
                                    {
                                        var eodClose = ticks.Last().Close;
                                        ticks.RemoveRange(eodIdx, ticks.Count - eodIdx);
                                        ticks.Add(new StockPriceTickItem
                                        {
                                            DateTime = betweenCandle,
                                            Open = eodClose, High = eodClose, Low = eodClose, Close = eodClose,
                                            Volume = 0, Money = 0
                                        });
                                    }
                                }

                                // 해외주식 D/W/M 차트: 마지막 bar가 마켓 오늘 날짜 이후면 마켓 날짜로 보정
                                if (IsUSA && ChartTimeFrame is "D" or "W" or "M" && ticks.Count > 0)
                                {
                                    var usaMarketToday    = MarketHelper.GetMarketToday(isOverseas: true);
                                    var usaMarketNowBar   = NormalizeCandleTime(usaMarketToday, ChartTimeFrame);
                                    if (ticks.Last().DateTime > usaMarketNowBar)
                                        ticks.Last().DateTime = usaMarketNowBar;
                                }

                                StockChartVM.OnFullUpdateTicks(ticks);
                            }
                        });
                }
            }
        }

        /// <summary>
        /// 관심종목 표시 리스트 갱신
        /// </summary>
        private void RefreshWatchlistDisplayItems()
        {
            // Invoke blocks until the UI thread has rebuilt the collection. With no Application or
            // Dispatcher the rebuild is skipped.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                _watchlistDisplayItems.Clear();

                foreach (var wc in WatchlistContext.Codes)
                {
                    var stockInfo = StockContext.StockItems.FirstOrDefault(s => s.Code == wc.Code);
                    var balance   = AccountContext.MyAccountBalance.MyBalances
                                        .FirstOrDefault(b => b.code == wc.Code);
                    var strategy  = StrategyContext.AllStrategies
                                        .FirstOrDefault(s => s.StockCode == wc.Code);

                    var item = new WatchlistDisplayItem
                    {
                        Code      = wc.Code,
                        Name      = stockInfo?.Name ?? balance?.codename ?? wc.Code,
                        AddedAt   = wc.AddedAt,
                        IsHolding = balance != null,
                        HasStrategy = strategy != null,
                        BuyPrice  = wc.BuyPrice,
                        BuyQty    = wc.BuyQty,
                    };

                        // 매수 정보 변경 시 관심종목 저장, 현재가/등락 초기값 동기화
                    var capturedItem = item;
                    // The closure writes the edited values back to the watchlist entry and saves
                    // the whole list, so every edit persists immediately.
                    item.OnBuyInfoChanged = () =>
                    {
                        wc.BuyPrice = capturedItem.BuyPrice;
                        wc.BuyQty   = capturedItem.BuyQty;
                        StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
                    };
                    // The initial price comes from the balance first; the strategy values are used
                    // only when the stock is not held.
                    if (balance != null) { item.CurrentPrice = balance.close; item.Diff = balance.diff;  item.Rate = balance.rate; }
                    else if (strategy != null) { item.CurrentPrice = strategy.CurrentPrice; item.Rate = strategy.Rate; }

                    _watchlistDisplayItems.Add(item);
                }

                // NXT 지원 여부 반영
                ApplyWatchlistNxtSupport();
            });
        }

        private void UnsubscribeWatchlistPrice(string code)
        {
            if (_watchlistPriceCallbacks.TryGetValue(code, out var cb))
            {
                // The entry is removed before unregistering, so a repeated call for the same code
                // does nothing.
                _watchlistPriceCallbacks.Remove(code);
                _yuantaService.UnRegisterRealTimePrice(code, cb);
            }
        }


        /// <summary>
        /// 잔고종목의 IsSystemSubscribed를 구독 상태에 맞게 동기화
        /// (subscribed 지정 시 그 값, 없으면 구독/알림 상태 전략 유무로 결정)
        /// </summary>
        private static void SyncBalanceSubscriptionStatus(string code, bool? subscribed = null)
        {
            var balance = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == code);
            if (balance == null) return;
            // An explicit value overrides the check. Otherwise only Strategy-kind items that are
            // Subscribed or AlertFired count.
            balance.IsSystemSubscribed = subscribed ?? StrategyContext.AllStrategies.Any(s =>
                s.StockCode == code && s.StrategyItemKind == StrategyKind.System &&
                (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));
        }

        /// <summary>
        /// 현재 구독 중인 전략 기준으로 잔고리스트 IsSystemSubscribed 전체 동기화
        /// </summary>
        public static void SyncAllBalanceSubscriptionStatuses()
        {
            foreach (var b in AccountContext.MyAccountBalance.MyBalances)
                SyncBalanceSubscriptionStatus(b.code);
        }

        /// <summary>
        /// 분봉(분 단위 숫자)은 봉 단위 정렬, 일/주/월/년은 날짜 기준 정렬 후 반환
        /// </summary>
        private DateTime NormalizeCandleTime(DateTime dt, string timeFrame)
        {
            if (int.TryParse(timeFrame, out int barMinutes))
            {
                // 해외: 자정 기준으로 봉 단위 올림
                if (IsUSA)
                {
                    // US minute bars round up from midnight rather than a session open, so 09:31
                    // on a 5-minute frame becomes 09:35 and an exact boundary such as 09:30 stays
                    // put.
                    double usaMins = Math.Ceiling((dt - dt.Date).TotalMinutes / barMinutes) * barMinutes;
                    return dt.Date.AddMinutes(usaMins);
                }

                DateTime prevSessionOpen = _chartMarketRoute == MarketRoute.KRX
                    ? dt.Date.AddHours(9) // 국내: KRX 장은 09:00~
                    : dt.Date.AddHours(8); // 국내: NXT 장은 08:00~

                // A time at or before the session open collapses onto the open itself, so pre-open
                // ticks never produce a bar that starts before the session.
                if (dt <= prevSessionOpen)
                    return prevSessionOpen;

                // 30분 이하 분봉: 장마감(KRX 15:20 / NXT 20:00) 이후 시각은 마감 봉으로 고정
                if (barMinutes <= 30)
                {
                    if (_chartMarketRoute == MarketRoute.KRX)
                    {
                        DateTime marketEnd = dt.Date.AddHours(15).AddMinutes(20); // 장마감 15:20
                        // Anything after 15:20 maps to the single 15:30 bar, which matches the
                        // closing candle that the chart-data callback builds for the same route.
                        if (dt > marketEnd) return dt.Date.AddHours(15).AddMinutes(30); // 15:30 봉
                    }
                    else
                    {
                        DateTime marketEnd = dt.Date.AddHours(20); // NXT 20:00
                        if (dt > marketEnd) return marketEnd;
                    }
                }

                // Bars are stamped with their end time by rounding up from the session open. For
                // KRX with 5-minute bars, 09:01 gives ceil(1/5)*5 = 5, so 09:05, and 09:05 stays
                // 09:05.
                double mins = Math.Ceiling((dt - prevSessionOpen).TotalMinutes / barMinutes) * barMinutes;
                return prevSessionOpen.AddMinutes(mins);
            }

            return timeFrame switch
            {
                "W" => dt.Date.AddDays(-(((int)dt.DayOfWeek - 1 + 7) % 7)),
                "M" => new DateTime(dt.Year, dt.Month, 1),
                "D" => dt.Date,
                _   => dt.Date, // 기타 단위 → 날짜만
            };
        }

        /// <summary>
        /// 전략 슬롯의 예산으로 최소 1슬롯 매수가 가능한지 사전 검증
        /// 조건 충족 또는 검증 생략 → 빈 문자열, 미충족 시 경고 문구 반환
        /// </summary>
        private static string ValidateStrategyFeasibility(StrategyItem item)
        {
            // None 또는 매수 슬롯 없음 → 검증 생략
            if (item.BidAsk == StrategyBidAsk.None ||
                item.BuySlots.Count == 0)
                return string.Empty;

            // Any letter in the code marks it as overseas, the same rule ChangedStockData uses for
            // stocks not in the list.
            bool isOverseas = item.StockCode.Any(char.IsLetter);

            // 시장별 종목당 배분 금액 사용, 미설정(0) 시 예수금으로 계산
            long perStockAmount = isOverseas
                ? (long)PortfolioContext.OverseasPerStockAmount
                : PortfolioContext.DomesticPerStockAmount;
            if (perStockAmount <= 0)
            {
                long cash = (long)(isOverseas ? AccountContext.MyAccountBalance.UsdCashBalance : AccountContext.MyAccountBalance.d2_dpo); // 예수금(D+2), 해외는 USD
                if (cash > 0)
                {
                    // The remaining port count is floored at 1, which keeps the division nonzero
                    // even when used ports reach the maximum. With 10,000,000 cash, a ratio of 0.2
                    // and 4 ports left, this gives 2,000,000.
                    int maxRemainPort = Math.Max(1, isOverseas
                        ? PortfolioContext.OverseasPortMaxCount - PortfolioContext.OverseasUsedPortCount
                        : PortfolioContext.DomesticPortMaxCount - PortfolioContext.DomesticUsedPortCount);
                    perStockAmount = (long)(cash * (1.0 - (isOverseas ? PortfolioContext.OverseasCashRatio : PortfolioContext.DomesticCashRatio))) / maxRemainPort;
                }
            }
            // With no allocation and no cash, the check is skipped and passes.
            if (perStockAmount <= 0)
                return string.Empty; // 금액 정보 없음 → 검증 생략

            // 이미 보유 중인 종목: 보유 평가금액을 뺀 남은 예산으로 가능한 분할 수 검증
            var existingHolding = AccountContext.MyAccountBalance.MyBalances
                .FirstOrDefault(b => b.code == item.StockCode && b.hasCount > 0);
            if (existingHolding != null)
            {
                long holdingValue = (long)(existingHolding.hasCount * existingHolding.avgPrice); // 기존 보유 평가금액
                long remainBudget = perStockAmount - holdingValue;                               // 남은 종목 배정 예산
                // 추가 매수 1회 금액: 보유 평가금액의 70%
                long minAskPrice = (long)(holdingValue * 0.7);
                int addableSlots = minAskPrice > 0 && remainBudget > 0 ? (int)(remainBudget / minAskPrice) : 0;
                int totalPossible = 1 + addableSlots; // 기존 보유 1슬롯 + 추가 가능 슬롯
                if (item.BuySlots.Count > totalPossible)
                {
                    string totalSuffix = isOverseas ? "$" : "원";
                    return $"현재 보유 금액({holdingValue:#,0}{totalSuffix}) 기준\n" +
                           $"최대 {totalPossible}분할까지 가능합니다.\n" +
                           $"전략의 분할 횟수({item.BuySlots.Count}분할)가 초과되었습니다.\n" +
                           $"실행 시 오류가 발생할 수 있습니다.";
                }
            }

            // The whole per-stock amount is split evenly across all buy slots, without subtracting
            // the existing holding.
            double perSlotBudget = (double)perStockAmount / item.BuySlots.Count;

            // 시장가(동적 가격) 슬롯 기준 최소 1주 가격: 가격 정보가 있을 때만 검증
            double marketRefPrice = 0;
            var stockBalance = AccountContext.MyAccountBalance.MyBalances
                .FirstOrDefault(b => b.code == item.StockCode);
            if (stockBalance != null && stockBalance.close > 0)
                marketRefPrice = stockBalance.close;
            // The balance close price is preferred; a market-order slot falls back to the
            // strategy's current price.
            if (marketRefPrice <= 0 && item.CurrentPrice > 0)
                marketRefPrice = item.CurrentPrice;

            foreach (var slot in item.BuySlots)
            {
                double slotPrice = slot.IsMarket ? marketRefPrice : slot.Price;
                // A slot with no known price is skipped rather than reported.
                if (slotPrice <= 0) continue;
                // Only the first slot that cannot buy at least one whole share is reported.
                if ((long)(perSlotBudget / slotPrice) >= 1) continue;

                string priceStr = MarketHelper.FormatPriceWithSymbol(slotPrice, isOverseas);
                string slotLabel = slot.IsMarket ? $"{slot.Index}차(시장가 ≈ {priceStr})" : $"{slot.Index}차({priceStr})";
                return $"{slotLabel} 슬롯당 예산 {MarketHelper.FormatPriceWithSymbol(perSlotBudget, isOverseas)}으로\n" +
                       $"최소 1주를 살 수 없습니다.\n" +
                       $"실행 시 오류가 발생할 수 있습니다.";
            }

            return string.Empty;
        }
    }
}
