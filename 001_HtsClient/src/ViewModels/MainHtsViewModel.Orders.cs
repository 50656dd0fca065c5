/*
 * Runs the order side of the main trading screen: portfolio usage bars, per-market portfolio
 * settings, the manual buy, sell and correction form, and the local list of unfilled orders. A
 * manual order goes through a confirmation dialog and is then sent either through _orderOps for
 * KRX or straight to _yuantaService with the chosen route. On success a placeholder row with an
 * empty order number is added to AccountContext.NoChegyolBalance. OnOrderNotified later gives that
 * row its order number and shrinks or removes rows on fills, cancels and corrections. Fills
 * trigger reloads of balances and order lists, and RequestNoChegyolRefresh with OnNoChegyolLoaded
 * keeps one unfilled-order load in flight at a time.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Models.Order;
using HtsClient.Models.Strategy;
using HtsClient.Operations;
using HtsClient.Services;
using HtsClient.Views;

namespace HtsClient.ViewModels;

public partial class MainHtsViewModel : ObservableObject
    {
        /// <summary>
        /// Fills the three portfolio bars in fixed slots, so _portfolioSegments needs at least
        /// three entries: slot 0 is money used by running strategies in the current market, slot 1
        /// is money allocated to them but not yet used, and slot 2 is orderable cash.
        /// </summary>
        private void RefreshPortfolioSegments()
        {
            long StratInUse = StrategyContext.ActiveExecutions
                .Where(e => e.IsRunning && MatchesCurrentMarket(e.StockCode))
                .Sum(e => e.UsedMoney);
            // A total that is zero or negative is shown as 0.
            _portfolioSegments[0].Value = StratInUse > 0 ? StratInUse : 0;

            // Each execution is clamped separately: allocated 1,000,000 with 300,000 used adds
            // 700,000, while one that has used more than its allocation adds 0 and does not cut
            // into the others.
            long StratReserved = StrategyContext.ActiveExecutions
                .Where(e => e.IsRunning && MatchesCurrentMarket(e.StockCode))
                .Sum(e => Math.Max(0, e.AllocatedMoney - e.UsedMoney));
            _portfolioSegments[1].Value = StratReserved;

            // Dollar cash is shown for the overseas market and won cash for the domestic one; a
            // negative balance is shown as 0.
            double orderable = IsUSA
                ? PortfolioContext.UsdAvailableMoney
                : PortfolioContext.AvailableMoney;

            _portfolioSegments[2].Value = Math.Max(0, orderable);
        }

        /// <summary>
        /// Runs on each refresh timer tick. The property-change calls make bindings re-read the
        /// computed asset figures, and the strategy amounts are updated only while the selected
        /// strategy's execution is running.
        /// </summary>
        private void OnRefreshTimerTick(object? sender, EventArgs e)
        {
            RefreshPortfolioSegments();
            OnPropertyChanged(nameof(EstimatedAsset));
            OnPropertyChanged(nameof(EstimatedAssetDisplay));
            OnPropertyChanged(nameof(OrderableCash));

            if (CurrentStrategy.HasStrategy && CurrentStrategyItem != null)
            {
                var liveExec = StrategyContext.GetExecutionById(CurrentStrategyItem.StrategyId);
                if (liveExec != null && liveExec.IsRunning)
                {
                    var bal = AccountContext.MyAccountBalance.MyBalances
                        .FirstOrDefault(b => b.code == liveExec.StockCode);
                    // No balance row for the stock counts as zero shares held, so the purchased
                    // amount becomes 0.
                    int hasCount = bal != null ? (int)bal.hasCount : 0;

                    // Purchased amount is held quantity times the execution's average buy price;
                    // 10 shares at 52,000 give 520,000.
                    CurrentStrategy.PurchasedAmount = hasCount * liveExec.AvgBuyPrice;
                    CurrentStrategy.AllocatedAmount = liveExec.AllocatedMoney;
                }
            }
        }

        /// <summary>
        /// Applies the port count, cash ratio and buy-amount mode to the current market and saves
        /// both markets to file.
        /// </summary>
        private void OnApplyPortSetting()
        {
            // In auto mode the manual amount is overwritten with the computed per-stock amount
            // before validation, so the upper-bound check below only has an effect in manual mode.
            if (!IsManualBuyAmount)
            {
                ManualBuyAmount = AutoPerStockAmount;
            }

            if (IsManualBuyAmount && ManualBuyAmount > 0)
            {
                double autoAmt = AutoPerStockAmount;
                // A manual amount above the auto cap is rejected, and nothing is stored or saved.
                // With an auto amount of 2,000,000 and a manual amount of 2,500,000 the alert
                // shows and the method returns. An auto amount of 0 or less skips the check.
                if (autoAmt > 0 && ManualBuyAmount > autoAmt)
                {
                    string symbol = IsUSA ? "$" : "원";
                    string numFmt = IsUSA ? "#,0.00" : "#,0";
                    AlertDialog.Show(
                        $"수동 매수금액({symbol}{ManualBuyAmount.ToString(numFmt)})이\n" +
                        $"자동 계산 한 종목 금액({symbol}{autoAmt.ToString(numFmt)})을 초과합니다.\n\n" +
                        $"현금비율·포트수 기준 상한: {symbol}{autoAmt.ToString(numFmt)} 이하로 입력해주세요.",
                        "", AlertType.Error);
                    return;
                }
            }

            if (IsUSA)
            {
                PortfolioContext.OverseasPortMaxCount = PortCount;
                // The cash rate is entered as a percent and stored as a fraction, so 30 becomes
                // 0.3.
                PortfolioContext.OverseasCashRatio = CashRate / 100.0;
                PortfolioContext.OverseasIsManualAmount = IsManualBuyAmount;
                PortfolioContext.OverseasManualAmount = ManualBuyAmount;
            }
            else
            {
                // Only the current market's fields change, but the save that follows writes both
                // markets from PortfolioContext, so the other market's stored values are written
                // back unchanged.
                PortfolioContext.DomesticPortMaxCount = PortCount;
                PortfolioContext.DomesticCashRatio = CashRate / 100.0;
                PortfolioContext.DomesticIsManualAmount = IsManualBuyAmount;
                // The domestic manual amount is truncated to a whole number of won.
                PortfolioContext.DomesticManualAmount = (long)ManualBuyAmount;
            }

            // ✅ 파일 저장
            StrategyStorageService.SavePortfolioSettings(new PortfolioSettings
            {
                Domestic = new DomesticPortSettings
                {
                    PortMaxCount = PortfolioContext.DomesticPortMaxCount,
                    CashRatio = PortfolioContext.DomesticCashRatio,
                    IsManualAmount = PortfolioContext.DomesticIsManualAmount,
                    ManualAmount = PortfolioContext.DomesticManualAmount
                },
                Overseas = new OverseasPortSettings
                {
                    PortMaxCount = PortfolioContext.OverseasPortMaxCount,
                    CashRatio = PortfolioContext.OverseasCashRatio,
                    IsManualAmount = PortfolioContext.OverseasIsManualAmount,
                    ManualAmount = PortfolioContext.OverseasManualAmount
                }
            });
        }

        //수량 전체 버튼
        public void OnClickGetMaxTradeCount(string selfType)
        {
            // selfType picks the form ("B" buy, "S" sell, "C" correction). An empty or unknown
            // value changes nothing.
            if (string.IsNullOrEmpty(selfType)) return;

            if (selfType == "B") // 매수
            {
                double price = SelfBuyPrice;
                // A zero or negative price, or no orderable cash, leaves the current buy volume as
                // it is instead of setting it to zero.
                if (price <= 0) return;

                double orderable = OrderableCash;
                if (orderable <= 0) return;

                // 주문가능금액 ÷ 매수단가 = 최대 주문 가능 수량
                SelfBuyVolume = Math.Floor(orderable / price);
            }
            else if (selfType == "S") // 매도
            {
                SelfSellVolume = SelfHoldingVolume;
            }
            else if (selfType == "C") // 정정: 정정할 주문의 미체결 잔량
            {
                // If no unfilled row carries SelfCorrOrderNo, the correction volume becomes 0.
                SelfCorrVolume = AccountContext.NoChegyolBalance.FirstOrDefault(x => x.orderNo == SelfCorrOrderNo)?.micheCount ?? 0;
            }
        }

        //주문 등록 버튼 클릭
        public void OnClickStockOrder(OrderType orderType)
        {
            // The route comes from the form of the matching order type; any other type falls back
            // to KRX.
            MarketRoute route = orderType switch
            {
                OrderType.Buy => BuyMarketRoute,
                OrderType.Sell => SellMarketRoute,
                OrderType.Revise => ModifyCancelMarketRoute,
                _ => MarketRoute.KRX,
            };

            // The market-hours check runs before the account check and the dialog, so a closed
            // market rejects the order before anything else happens.
            if (MarketHelper.IsMarketClosed(IsUSA, route))
            {
                AlertDialog.Show("장 시간이 종료되어 주문을 진행할 수 없습니다.", "주문 불가", AlertType.Error);
                return;
            }

            // The first logged-in account is used; a missing account number is passed on as an
            // empty string.
            var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (account == null)
            {
                AlertDialog.Show("로그인된 계좌가 없어 주문을 진행할 수 없습니다.", "주문 불가", AlertType.Error);
                return;
            }
            string accountNumber = account.AccountNumber ?? string.Empty;

            // Price, volume and the market-order flag all come from the same form as the order
            // type, and any type other than Revise or Sell reads the buy form.
            double price = orderType == OrderType.Revise ? SelfCorrPrice
                          : orderType == OrderType.Sell ? SelfSellPrice
                          : SelfBuyPrice;

            double volume = orderType == OrderType.Revise ? SelfCorrVolume
                          : orderType == OrderType.Sell ? SelfSellVolume
                          : SelfBuyVolume;

            bool marketOrder = orderType == OrderType.Revise ? IsCorrMarketOrder
                             : orderType == OrderType.Sell ? IsSellMarketOrder
                             : IsBuyMarketOrder;

            var confirmWin = new OrderConfirmWindow(
                orderType,
                accountNumber,
                StockCode,
                StockName,
                price,
                volume,
                marketOrder,
                route.ToString())
            {
                Owner = Application.Current.MainWindow,
            };
            // The dialog is modal; closing it without confirming returns before anything is sent.
            confirmWin.ShowDialog();
            if (!confirmWin.Confirmed) return;

            // Starts as a failure with an empty reason, so an order type that matches no branch
            // below ends in the failure alert.
            var (success, message) = (false, string.Empty);
            // Only KRX orders with an injected _orderOps take this path. Volume is truncated to
            // int, and a market-price correction sends 0 as the new price. Every other case uses
            // the fallback calls below, which pass the form's route as text.
            if (_orderOps != null && route == MarketRoute.KRX)
            {
                if (orderType == OrderType.Buy)
                {
                    var res = _orderOps.ManualBuy(new RenlaTix.Shared.Contracts.ManualOrderRequest
                    {
                        StockCode = StockCode,
                        IsMarket = marketOrder,
                        Price = price,
                        Quantity = (int)volume,
                        IsBuy = true
                    });
                    (success, message) = (res.Success, res.Message);
                }
                else if (orderType == OrderType.Sell)
                {
                    var res = _orderOps.ManualSell(new RenlaTix.Shared.Contracts.ManualOrderRequest
                    {
                        StockCode = StockCode,
                        IsMarket = marketOrder,
                        Price = price,
                        Quantity = (int)volume,
                        IsBuy = false
                    });
                    (success, message) = (res.Success, res.Message);
                }
                else if (orderType == OrderType.Revise)
                {
                    var res = _orderOps.CorrectOrder(new RenlaTix.Shared.Contracts.CorrectOrderRequest
                    {
                        StockCode = StockCode,
                        OrderNo = SelfCorrOrderNo,
                        NewPrice = marketOrder ? 0 : price,
                        NewQuantity = (int)volume
                    });
                    (success, message) = (res.Success, res.Message);
                }
            }
            // 폴백: IOrderOperations 미주입 시 또는 KRX 외 경로(NXT/SOR) 주문은 경로를 실어 직접 호출
            else if (orderType == OrderType.Buy)
                (success, message) = _yuantaService.BuyStock(StockCode, marketOrder, price, volume, BuyMarketRoute.ToString());
            else if (orderType == OrderType.Sell)
                (success, message) = _yuantaService.SellStock(StockCode, marketOrder, price, volume, SellMarketRoute.ToString());
            else if (orderType == OrderType.Revise)
                (success, message) = _yuantaService.ReviseOrder(StockCode, SelfCorrOrderNo, marketOrder, price, volume, ModifyCancelMarketRoute.ToString());

            // A failed order is alerted and logged, and no pending row is added.
            if (!success)
            {
                AlertDialog.Show($"주문이 실패되었습니다.\n사유: {message}", "주문 실패", AlertType.Error);
                AppLogger.Order($"[주문실패] {orderType} {StockName}({StockCode}) {price:#,0} × {volume}주 — {message}");
                return;
            }

            // The price is logged with grouping and no decimals, for example 52,000 × 10주, plus a
            // market-order tag when the flag is set.
            AppLogger.Order($"[수동주문] {orderType} {StockName}({StockCode}) {price:#,0} × {volume}주{(marketOrder ? " (시장가)" : "")}");
            // Adds the optimistic unfilled row only after the broker call reports success.
            AddPendingOrder(orderType);
        }

        /// <summary>주문 전송 성공 후 NoChegyolBalance에 미체결 행 추가</summary>
        private void AddPendingOrder(OrderType orderType)
        {
            // A correction adds no row here. OnOrderNotified replaces the original row when the
            // correction notice arrives, so only the correction form is cleared.
            if (orderType == OrderType.Revise)
            {
                SelfCorrOrderNo = string.Empty;
                SelfCorrVolume = 0;
                SelfCorrPrice = 0;
                return;
            }

            bool isBuy = orderType == OrderType.Buy;
            // The empty orderNo marks the row as waiting for acknowledgement. bidask 2 means buy
            // and 1 means sell, the same mapping used when matching notifications, and both counts
            // start at the full submitted volume.
            var row = new NoChegyolBalance
            {
                orderNo = string.Empty,
                code = StockCode,
                codename = StockName,
                bidask = isBuy ? 2 : 1,
                orderPrice = isBuy ? SelfBuyPrice : SelfSellPrice,
                orderCount = isBuy ? (long)SelfBuyVolume : (long)SelfSellVolume,
                micheCount = isBuy ? (long)SelfBuyVolume : (long)SelfSellVolume,
                credit = false
            };
            AccountContext.NoChegyolBalance.Add(row);
        }

        // 국내/해외 화면이 모두 같은 알림을 구독하므로, 공유 잔고와 엔진에는 한 번만 반영한다.
        private static OrderNotification? _lastHandledNotification;

        /// <summary>
        /// Handles every broker order notice: it assigns order numbers, applies corrections,
        /// cancels and fills to the unfilled list, forwards the notice to the engine, and on fills
        /// refreshes the account.
        /// </summary>
        private void OnOrderNotified(OrderNotification noti)
        {
            // The last handled notice is held in a static field, so the second screen receiving
            // the same object skips it. Only a repeat of the most recent object is caught.
            if (ReferenceEquals(noti, _lastHandledNotification)) return;
            _lastHandledNotification = noti;

            var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            // Notices for another account are ignored, while a notice with no account number is
            // processed.
            if (account != null && !string.IsNullOrEmpty(noti.AccountNo)
                && noti.AccountNo != account.AccountNumber)
                return;

            // New-order acknowledgement: give the pending row (empty orderNo) its real order number.
            if (noti.OrderNo > 0 && noti.ModCan == 1 && !noti.IsFill)
            {
                // Matches the first pending row with the same code and side. With two pending buys
                // of one stock, the first acknowledgement goes to the earlier row in the list.
                int bidask = noti.IsBuy ? 2 : 1;
                var row = AccountContext.NoChegyolBalance.FirstOrDefault(x =>
                    string.IsNullOrEmpty(x.orderNo) && x.code == noti.StockCode && x.bidask == bidask);
                if (row != null)
                {
                    row.orderNo = noti.OrderNo.ToString();
                    // Refreshes the unfilled view so the updated order number appears.
                    _noChegyolView.Refresh();
                }
            }

            // Correction: replace the original unfilled row with a new one carrying the new orderNo
            if (noti.IsCorrection && noti.OrigOrderNo > 0 && noti.OrderNo > 0)
            {
                // The original row keeps whatever quantity was not moved. Unfilled 10 with CorQty
                // 4 leaves 6 on the old row and 4 on the new one. With no CorQty or OrderQty the
                // quantity becomes 1.
                var origRow = AccountContext.NoChegyolBalance.FirstOrDefault(x =>
                    x.orderNo == noti.OrigOrderNo.ToString());
                long keepQty = noti.CorQty > 0 ? noti.CorQty
                             : (noti.OrderQty > 0 ? noti.OrderQty : 1);
                // If the original row is missing, the new row is still inserted, with credit
                // false.
                bool keepCredit = origRow?.credit ?? false;
                if (origRow != null) { origRow.micheCount -= keepQty; if (origRow.micheCount <= 0) AccountContext.NoChegyolBalance.Remove(origRow); }
                // Inserting at index 0 puts the corrected order at the top of the list.
                AccountContext.NoChegyolBalance.Insert(0, new NoChegyolBalance
                {
                    orderNo = noti.OrderNo.ToString(),
                    code = noti.StockCode,
                    codename = noti.StockName,
                    bidask = noti.IsBuy ? 2 : 1,
                    orderPrice =  noti.OrderPrice,
                    orderCount = keepQty,
                    micheCount = keepQty,
                    credit = keepCredit
                });
            }

            // Cancel: remove (fully cancelled) or reduce (partially cancelled) the original row's unfilled count
            if (noti.IsCancel && noti.OrigOrderNo > 0)
            {
                var origRow = AccountContext.NoChegyolBalance.FirstOrDefault(x =>
                    x.orderNo == noti.OrigOrderNo.ToString());
                if (origRow != null)
                {
                    // A CorQty of 0 is treated as cancelling the whole remainder. Unfilled 10 with
                    // CorQty 3 leaves 7; with CorQty 0 the row is removed.
                    long cancelQty = noti.CorQty > 0 ? noti.CorQty : origRow.micheCount;
                    origRow.micheCount -= cancelQty;
                    if (origRow.micheCount <= 0)
                        AccountContext.NoChegyolBalance.Remove(origRow);
                }
            }

            // Fill: reduce the matching row's unfilled count, removing it when fully filled
            if (noti.IsFill)
            {
                // Fills match by order number, so a fill on a row that is still waiting for
                // acknowledgement (empty orderNo) changes no row.
                var row = AccountContext.NoChegyolBalance.FirstOrDefault(x =>
                    x.orderNo == noti.OrderNo.ToString());
                if (row != null)
                {
                    row.micheCount -= noti.CheQty;
                    if (row.micheCount <= 0)
                        AccountContext.NoChegyolBalance.Remove(row);
                }
            }

            // The engine gets every handled notice for this account, not only fills, and nothing
            // is sent when Engine is null.
            Engine?.OnOrderFillNotified(noti);
            if (noti.IsFill)
            {
                // A code containing any letter is treated as overseas; an all-digit code is
                // domestic.
                bool overseas = noti.StockCode.Any(char.IsLetter);
                NotificationService.NotifyOrderFill(noti.StockName, noti.IsBuy, noti.ChePrice, noti.CheQty, overseas);
                RefreshAccountAfterFill();
            }
        }

        /// <summary>
        /// Runs on the UI thread synchronously because it touches bound collections. In auto mode
        /// it also resyncs the manual amount with the newly loaded balance.
        /// </summary>
        private void OnAccountBalanceLoaded()
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                SubscribeAllHoldingsRealTime();
                RefreshAccountSummary();
                RefreshPortfolioSegments();

                if (!IsManualBuyAmount)
                {
                    ManualBuyAmount = AutoPerStockAmount;
                }
            });
        }

        /// <summary>
        /// Brings real-time price subscriptions in line with current holdings. Codes no longer held
        /// are unregistered with the exact delegate stored for them, and new codes are registered
        /// once.
        /// </summary>
        private void SubscribeAllHoldingsRealTime()
        {
            var currentCodes = AccountContext.MyAccountBalance.MyBalances
                .Select(b => b.code)
                .Where(c => !string.IsNullOrEmpty(c))
                .ToHashSet();

            // Copies the keys to a list first, because entries are removed from the dictionary
            // inside the loop.
            foreach (var code in _holdingPriceCallbacks.Keys.Where(k => !currentCodes.Contains(k)).ToList())
            {
                _yuantaService.UnRegisterRealTimePrice(code, _holdingPriceCallbacks[code]);
                _holdingPriceCallbacks.Remove(code);
            }

            foreach (var balance in AccountContext.MyAccountBalance.MyBalances)
            {
                if (string.IsNullOrEmpty(balance.code) || _holdingPriceCallbacks.ContainsKey(balance.code))
                    continue;
                var capturedCode = balance.code;
                // Each tick is posted to the UI thread and finds the balance by the code the tick
                // carries; if that holding has since gone, the tick is dropped.
                Action<string, StockPriceTickItem> cb = (c, tick) =>
                {
                    Application.Current?.Dispatcher?.BeginInvoke(() =>
                    {
                        var bal = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(x => x.code == c);
                        if (bal == null) return;
                        bal.close = tick.Close;
                        bal.diff = tick.Diff;
                        bal.rate = tick.Rate;
                        bal.profitMoney = tick.Close * bal.hasCount;
                        // Close 11,000 against an average of 10,000 on 5 shares gives a profit of
                        // 5,000, which on a useMoney of 50,000 is 10%. A useMoney of 0 gives a
                        // rate of 0.
                        bal.profit = (tick.Close - bal.avgPrice) * bal.hasCount;
                        bal.profitRate = bal.useMoney > 0 ? bal.profit / bal.useMoney * 100 : 0;
                        RefreshAccountSummary();
                    });
                };
                _holdingPriceCallbacks[capturedCode] = cb;
                _yuantaService.RequestRealTimePrice(capturedCode, cb);
            }
        }

        /// <summary>
        /// Only one unfilled-order load is in flight at a time. Requests made during a load only
        /// set the pending flag, and OnNoChegyolLoaded then runs one more load, so any number of
        /// requests collapse into one reload.
        /// </summary>
        private void RequestNoChegyolRefresh()
        {
            if (_noChegyolLoading) { _noChegyolReloadPending = true; return; }
            var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (account == null) return;
            // The flag is set before both market loads start and is cleared once by
            // OnNoChegyolLoaded.
            _noChegyolLoading = true;
            _noChegyolReloadPending = false;
            _yuantaService.LoadAccountNotChegyol(account, -1);
            _yuantaService.LoadOverseasNotChegyol(account, -1);
        }

        /// <summary>
        /// Unlike the unfilled list, filled-order loads have no in-flight guard, so each call
        /// starts both market loads.
        /// </summary>
        private void RequestChegyolRefresh()
        {
            var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (account == null) return;
            _yuantaService.LoadAccountTodayChegyol(account, -1);
            _yuantaService.LoadOverseasChegyol(account, -1);
        }

        private void OnNoChegyolLoaded()
        {
            // Clearing the flag before the pending check lets the reload that follows pass the
            // guard.
            _noChegyolLoading = false;
            if (_noChegyolReloadPending)
                RequestNoChegyolRefresh();
        }

        /// <summary>
        /// After a fill, balances for both markets are reloaded along with the unfilled and filled
        /// lists. Nothing is reloaded when no account is logged in.
        /// </summary>
        private void RefreshAccountAfterFill()
        {
            var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
            if (account == null) return;
            _yuantaService.LoadAccountBalance(account, -1);
            _yuantaService.LoadOverseasBalance(account);
            RequestNoChegyolRefresh();
            RequestChegyolRefresh();
            RefreshAccountSummary();
        }
    }
