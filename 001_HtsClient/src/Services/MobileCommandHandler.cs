/*
 * Turns command payloads from a mobile client into actions on the desktop trading side, and
 * returns an (ok, msg) pair for each one. Each command reads its arguments from a string-keyed
 * dictionary, whose values are usually JsonElement, through the static Get and Parse helpers. Most
 * strategy, order and watchlist commands hand the work to an operations service when one has been
 * set through the Set methods. Otherwise they change StrategyContext, AccountContext and
 * WatchlistContext directly and call the strategy engine or the Yuanta service. Query commands
 * build protocol objects from those shared contexts and push them back through the send-event
 * delegate, the SignalR hub or an HTTP upload.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using HtsClient.ViewModels;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Models.Strategy;
using HtsClient.Operations;
using Contracts = RenlaTix.Shared.Contracts;

namespace HtsClient.Services
{
    /// <summary>
    /// 모바일 → 서버 → 데스크톱 명령 처리 핸들러
    /// 시세 구독/해제는 MobilePriceManager에 위임
    /// </summary>
    internal class MobileCommandHandler
    {
        // ─── 의존성 주입 ───
        private readonly Func<HubConnection?> _getHub;
        /// <summary>
        /// The hub, Yuanta service, engine and client id are held as delegates rather than
        /// instances. Each property read below therefore fetches whatever the owner holds at that
        /// moment. A value that is null when the handler is built can be supplied later, and the
        /// next command will see it.
        /// </summary>
        private readonly Func<YuantaService?> _getYuanta;
        private readonly Func<StrategyExecutionEngine?> _getEngine;
        private readonly Func<string> _getClientId;
        /// <summary>
        /// Sends an outbound event as (event type, priority, payload). The query commands push
        /// their results through it, and because it returns a Task, a failed send surfaces in their
        /// catch blocks and is returned as the message.
        /// </summary>
        private readonly Func<RenlaTix.Shared.Enums.EventType, RenlaTix.Shared.Enums.EventPriority, object, Task> _sendEvent;

        // ─── 시세 관리자 ───
        private MobilePriceManager? _priceManager;

        // ─── 서비스 ───
        private Operations.IStrategyOperations? _strategyOps;
        /// <summary>
        /// Each operations field stays null until its Set method is called. While it is null, the
        /// matching commands take their in-class fallback path instead of delegating, so the same
        /// command can behave differently depending on setup order.
        /// </summary>
        private Operations.IOrderOperations? _orderOps;
        private Operations.IWatchlistOperations? _watchlistOps;

        // ─── 프로퍼티 ───
        private HubConnection? Hub => _getHub();
        /// <summary>
        /// Every access invokes the delegate again. Two reads inside one method can therefore
        /// return different instances if the owner swaps them in between.
        /// </summary>
        private YuantaService? Yuanta => _getYuanta();
        private StrategyExecutionEngine? Engine => _getEngine();
        private string ClientId => _getClientId();

        // ─── 생성자 ───
        internal MobileCommandHandler(
            Func<HubConnection?> getHub,
            Func<YuantaService?> getYuanta,
            Func<StrategyExecutionEngine?> getEngine,
            Func<string> getClientId,
            Func<RenlaTix.Shared.Enums.EventType, RenlaTix.Shared.Enums.EventPriority, object, Task> sendEvent)
        {
            // No argument is checked here. The delegates are only invoked later, on each property
            // access.
            _getHub = getHub;
            _getYuanta = getYuanta;
            _getEngine = getEngine;
            _getClientId = getClientId;
            _sendEvent = sendEvent;
        }

        /// <summary>MobilePriceManager 설정</summary>
        internal void SetPriceManager(MobilePriceManager priceManager) => _priceManager = priceManager;

        /// <summary>StrategyOperations 설정</summary>
        internal void SetStrategyOperations(Operations.IStrategyOperations ops) => _strategyOps = ops;

        /// <summary>OrderOperations 설정</summary>
        internal void SetOrderOperations(Operations.IOrderOperations ops) => _orderOps = ops;

        /// <summary>WatchlistOperations 설정</summary>
        internal void SetWatchlistOperations(Operations.IWatchlistOperations ops) => _watchlistOps = ops;

        // ═══════════════════════════════════════════
        //  데이터 추출 헬퍼
        // ═══════════════════════════════════════════

        internal static string? GetString(Dictionary<string, object>? data, string key)
        {
            // A null dictionary, a missing key or a stored null all yield null. A JsonElement of
            // kind Null also yields null. Any other JsonElement goes through JsonElement.ToString,
            // so a JSON string gives its text and the number 5 gives "5". Values that are not
            // JsonElement use their own ToString.
            if (data == null || !data.TryGetValue(key, out var val) || val == null) return null;
            if (val is JsonElement je) return je.ValueKind == JsonValueKind.Null ? null : je.ToString();
            return val.ToString();
        }

        internal static double GetDouble(Dictionary<string, object>? data, string key, double def = 0)
        {
            if (data == null || !data.TryGetValue(key, out var val) || val == null) return def;
            if (val is JsonElement je) return je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var d) ? d : def;
            return Convert.ToDouble(val);
        }

        /// <summary>
        /// Only JSON true and false are read as booleans. Any other JsonElement kind, including the
        /// strings "true" and "false", gives def. Values that are not JsonElement go through
        /// Convert.ToBoolean.
        /// </summary>
        internal static bool GetBool(Dictionary<string, object>? data, string key, bool def = false)
        {
            if (data == null || !data.TryGetValue(key, out var val) || val == null) return def;
            if (val is JsonElement je) return je.ValueKind == JsonValueKind.True ? true :
                                              je.ValueKind == JsonValueKind.False ? false : def;
            return Convert.ToBoolean(val);
        }

        /// <summary>nullable double 파싱 (값이 없으면 null 반환)</summary>
        internal static double? GetNullableDouble(Dictionary<string, object>? data, string key)
        {
            // Unlike GetDouble there is no default. A missing key, a JSON null or a non-numeric
            // JsonElement all yield null, which lets callers tell an absent value from an explicit
            // 0.
            if (data == null || !data.TryGetValue(key, out var val) || val == null) return null;
            if (val is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Null) return null;
                // A JSON string such as "5" also yields null here, not 5.
                return je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var d) ? d : null;
            }
            return Convert.ToDouble(val);
        }

        /// <summary>SlotDefinition 배열 파싱 (LaunchStrategy용)</summary>
        internal static List<RenlaTix.Shared.Protocol.SlotDefinition> ParseBuySlots(Dictionary<string, object>? data)
        {
            var result = new List<RenlaTix.Shared.Protocol.SlotDefinition>();
            // A missing key, or a value that is not a JSON array, yields an empty list. Callers
            // read an empty list as "no buy price set".
            if (data == null || !data.TryGetValue("buySlots", out var val) || val == null) return result;

            if (val is JsonElement je && je.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in je.EnumerateArray())
                {
                    // Each element is read as an object. price defaults to 0 and isMarket to false
                    // when absent, but a price that is not a number or an isMarket that is not a
                    // boolean makes GetDouble or GetBoolean throw. Slots keep array order:
                    // [{"price":10000},{"isMarket":true}] gives a 10,000 limit slot, then a market
                    // slot with price 0.
                    result.Add(new RenlaTix.Shared.Protocol.SlotDefinition
                    {
                        Price = item.TryGetProperty("price", out var p) ? p.GetDouble() : 0,
                        IsMarket = item.TryGetProperty("isMarket", out var m) && m.GetBoolean()
                    });
                }
            }
            return result;
        }

        /// <summary>익절/손절 슬롯 배열 파싱</summary>
        internal static List<double> ParseSlotArray(Dictionary<string, object>? data, string key)
        {
            var result = new List<double>();
            if (data == null || !data.TryGetValue(key, out var val) || val == null) return result;

            if (val is JsonElement je && je.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in je.EnumerateArray())
                {
                    // Elements may be objects with a price property or bare numbers, in any mix.
                    // Anything else, such as a string or an object without price, is skipped. For
                    // example, [{"price":9500}, 9000, "x"] gives [9500, 9000].
                    if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("price", out var p))
                        result.Add(p.GetDouble());
                    else if (item.ValueKind == JsonValueKind.Number)
                        result.Add(item.GetDouble());
                }
            }
            return result;
        }

        // ═══════════════════════════════════════════
        //  전략 명령
        // ═══════════════════════════════════════════

        /// <summary>전략 시작 (StrategyExecution 기반)</summary>
        internal (bool ok, string msg) DoStartStrategy(Dictionary<string, object>? data)
        {
            // The execution must already be registered in StrategyContext for this stock and must
            // not be running yet. The start itself is left to the engine.
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "stockCode required");

            var execution = StrategyContext.GetExecution(stockCode);
            if (execution == null) return (false, $"{stockCode} 전략을 찾을 수 없습니다");
            if (execution.IsRunning) return (false, $"{stockCode} 전략이 이미 실행 중입니다");

            // A missing currentPrice is passed to the engine as 0, and the engine's own (ok, msg)
            // result is returned unchanged.
            var currentPrice = GetDouble(data, "currentPrice", 0);
            return Engine.StartStrategy(execution, currentPrice);
        }

        /// <summary>전략 중지 — 서비스에 위임</summary>
        internal (bool ok, string msg) DoStopStrategy(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "stockCode required");
            // With a strategy service set, its Success and Message are returned as they are. The
            // fallback always reports success, whatever the engine does.
            if (_strategyOps != null)
            {
                var res = _strategyOps.StopStrategy(stockCode);
                return (res.Success, res.Message);
            }
            Engine.StopStrategy(stockCode);
            return (true, $"{stockCode} 전략 중지");
        }

        /// <summary>강제 중지 (only-stop 경로가 아닌 일반 강제 중지) — 서비스에 위임</summary>
        internal (bool ok, string msg) DoForceStopStrategy(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "stockCode required");
            // Same shape as DoStopStrategy, but routes to the force-stop call on the service or to
            // the engine's ForceStopSelfStrategy.
            if (_strategyOps != null)
            {
                var res = _strategyOps.ForceStopStrategy(stockCode);
                return (res.Success, res.Message);
            }
            Engine.ForceStopSelfStrategy(stockCode);
            return (true, $"{stockCode} 전략 강제 중지");
        }

        /// <summary>전략 삭제 — 서비스에 위임</summary>
        internal (bool ok, string msg) DoDeleteStrategy(Dictionary<string, object>? data)
        {
            // strategyId is preferred, and stockCode is used only when strategyId is missing or
            // null. The chosen value is then matched against both the id and the stock code of
            // each entry, so a stock code also finds an entry by its code.
            var idOrCode = GetString(data, "strategyId") ?? GetString(data, "stockCode");
            if (string.IsNullOrEmpty(idOrCode)) return (false, "종목코드 또는 strategyId 필요");
            if (_strategyOps != null)
            {
                var res = _strategyOps.DeleteStrategy(idOrCode);
                return (res.Success, res.Message);
            }

            // The fallback removes the first match from the active executions. It stops a running
            // execution first, so the engine is not left driving an entry that has left the list.
            var execution = StrategyContext.ActiveExecutions.FirstOrDefault(e => e.StrategyId == idOrCode || e.StockCode == idOrCode);
            if (execution != null)
            {
                if (execution.IsRunning) Engine.StopStrategy(execution.StockCode);
                StrategyContext.ActiveExecutions.Remove(execution);
            }

            var allItem = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == idOrCode || s.StockCode == idOrCode);
            // The full strategy list is searched on its own, so an entry present only there is
            // still removed. The command fails only when neither list had a match.
            if (allItem != null) StrategyContext.AllStrategies.Remove(allItem);

            if (execution == null && allItem == null)
                return (false, "해당 종목의 전략을 찾을 수 없습니다");

            return (true, "전략이 삭제되었습니다");
        }

        /// <summary>보류 중인 방송 업데이트 적용 — 서비스에 위임</summary>
        internal (bool ok, string msg) DoApplyPendingUpdate(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "종목코드가 필요합니다");

            if (_strategyOps != null)
            {
                // The async service call is waited on synchronously, so this method blocks its
                // caller until the update has been applied. The result is logged only on success.
                var res = _strategyOps.ApplyPendingUpdateAsync(stockCode).GetAwaiter().GetResult();
                if (res.Success) AppLogger.Mobile($"보류 업데이트 적용: {res.Message}");
                return (res.Success, res.Message);
            }

            var item = StrategyContext.AllStrategies.FirstOrDefault(s => s.StockCode == stockCode);
            if (item == null) return (false, "해당 종목의 전략을 찾을 수 없습니다");
            // An item qualifies if either flag is set. Without one, nothing is changed or saved.
            if (!item.HasPendingUpdate && !item.HasVersionUpdate) return (false, "보류 중인 업데이트가 없습니다");

            // Version fields only move forward. For example, with AcceptedVersion 3 and
            // ServerVersion 5, Version, AcceptedVersion and LatestSeenVersion all become 5. If
            // ServerVersion is not greater, only the pending flag is cleared.
            if (item.ServerVersion > item.AcceptedVersion)
            {
                item.Version = item.ServerVersion;
                item.AcceptedVersion = item.ServerVersion;
                item.LatestSeenVersion = item.ServerVersion;
            }
            item.HasPendingUpdate = false;
            // The whole strategy list is saved, not just this item, so any other unsaved in-memory
            // changes are written too.
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);

            AppLogger.Mobile($"보류 업데이트 적용: {item.StockName}({item.StockCode}) v{item.ServerVersion}");
            return (true, "업데이트를 적용했습니다");
        }

        /// <summary>보류 중인 방송 업데이트 거절 — 서비스에 위임</summary>
        internal (bool ok, string msg) DoRejectPendingUpdate(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "종목코드가 필요합니다");

            if (_strategyOps != null)
            {
                var res = _strategyOps.RejectPendingUpdate(stockCode);
                if (res.Success) AppLogger.Mobile($"보류 업데이트 거절: {res.Message}");
                return (res.Success, res.Message);
            }

            var item = StrategyContext.AllStrategies.FirstOrDefault(s => s.StockCode == stockCode);
            if (item == null) return (false, "해당 종목의 전략을 찾을 수 없습니다");
            // Rejecting leaves Version and AcceptedVersion as they are and only records the server
            // version as seen. For example, with AcceptedVersion 3 and ServerVersion 5,
            // LatestSeenVersion becomes 5 and AcceptedVersion stays 3.
            if (item.ServerVersion > item.AcceptedVersion) item.LatestSeenVersion = item.ServerVersion;
            item.HasPendingUpdate = false;
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);

            AppLogger.Mobile($"보류 업데이트 거절: {item.StockName}({item.StockCode}) v{item.ServerVersion}");
            return (true, "업데이트를 거절했습니다");
        }

        // ═══════════════════════════════════════════
        //  주문 명령
        // ═══════════════════════════════════════════

        /// <summary>강제 청산 — OrderService에 위임</summary>
        internal (bool ok, string msg) DoLiquidate(Dictionary<string, object>? data)
        {
            var code = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(code)) return (false, "stockCode required");

            // A running strategy for the code takes precedence over the order service. The engine
            // sells everything for that stock, and the message says the strategy ends as well.
            // Only without such a strategy does the request reach the order service or the direct
            // sell below.
            var execution = StrategyContext.GetExecution(code);
            if (execution != null && execution.IsRunning && Engine != null)
            {
                Engine.DoAllSell(code);
                return (true, $"{execution.StockName} 전량 청산 및 전략 종료");
            }

            if (_orderOps != null)
            {
                var liqRes = _orderOps.LiquidateHolding(new Contracts.LiquidateRequest { StockCode = code });
                return (liqRes.Success, liqRes.Message);
            }

            // The fallback takes the first balance row with this code and sells its whole held
            // quantity as a market order (isMarket true, price 0). If there is no holding row, the
            // command fails.
            var holding = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(h => h.code == code);
            if (holding == null) return (false, "보유종목 없음");
            return Yuanta.SellStock(code, true, 0, holding.hasCount);
        }

        /// <summary>수동 매수 (지정가/시장가) — OrderService에 위임</summary>
        internal (bool ok, string msg) DoManualBuy(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "stockCode required");
            // A missing price defaults to 0, which is accepted, and a missing isMarket to false.
            // Quantity is read as a double; only the quantity is validated below.
            var isMarket = GetBool(data, "isMarket");
            var price = GetDouble(data, "price");
            var qty = GetDouble(data, "quantity");

            // Zero, negative or missing quantities are rejected before anything is sent.
            if (qty <= 0) return (false, "quantity required");

            if (_orderOps != null)
            {
                // The service receives the quantity truncated to an int, so 2.7 becomes 2. The
                // fallback below passes the double as read.
                var res = _orderOps.ManualBuy(new Contracts.ManualOrderRequest
                {
                    StockCode = stockCode,
                    IsMarket = isMarket,
                    Price = price,
                    Quantity = (int)qty,
                    IsBuy = true
                });
                return (res.Success, res.Message);
            }

            return Yuanta.BuyStock(stockCode, isMarket, price, qty);
        }

        /// <summary>수동 매도 — OrderService에 위임</summary>
        internal (bool ok, string msg) DoManualSell(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "stockCode required");
            var isMarket = GetBool(data, "isMarket");
            var price = GetDouble(data, "price");
            var qty = GetDouble(data, "quantity");

            // Mirrors DoManualBuy, with IsBuy false and the Yuanta sell call.
            if (qty <= 0) return (false, "quantity required");

            if (_orderOps != null)
            {
                var res = _orderOps.ManualSell(new Contracts.ManualOrderRequest
                {
                    StockCode = stockCode,
                    IsMarket = isMarket,
                    Price = price,
                    Quantity = (int)qty,
                    IsBuy = false
                });
                return (res.Success, res.Message);
            }

            return Yuanta.SellStock(stockCode, isMarket, price, qty);
        }

        /// <summary>주문 취소 — OrderService에 위임</summary>
        internal (bool ok, string msg) DoCancelOrder(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            var orderNo = GetString(data, "orderNo");
            if (string.IsNullOrEmpty(stockCode) || string.IsNullOrEmpty(orderNo))
                return (false, "stockCode and orderNo required");
            // A missing quantity becomes 0 and is passed on as such. The price is read only for
            // the fallback, where the Yuanta cancel call takes it.
            var qty = GetDouble(data, "quantity", 0);

            if (_orderOps != null)
            {
                var res = _orderOps.CancelOrder(new Contracts.CancelOrderRequest
                {
                    StockCode = stockCode,
                    OrderNo = orderNo,
                    Quantity = (int)qty
                });
                return (res.Success, res.Message);
            }

            var price = GetDouble(data, "price");
            return Yuanta.CancelOrder(stockCode, orderNo, price, qty);
        }

        /// <summary>주문 정정</summary>
        internal (bool ok, string msg) DoCorrectOrder(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            var orderNo = GetString(data, "orderNo");
            if (string.IsNullOrEmpty(stockCode) || string.IsNullOrEmpty(orderNo))
                return (false, "종목코드와 주문번호가 필요합니다");

            // A missing newPrice or newQty defaults to 0, which the check below reads as "not
            // given".
            var newPrice = GetDouble(data, "newPrice", 0);
            var newQty = GetDouble(data, "newQty", 0);

            // At least one of the new price or quantity must be positive. Without a new price the
            // original order's price in the unfilled list is kept; a market order (0) stays market.
            if (newPrice <= 0 && newQty <= 0)
                return (false, "새 가격 또는 수량을 입력해주세요");
            // Example: newQty 5, no newPrice, and an unfilled row for this order with orderPrice
            // 9,800 sends 9,800. If no unfilled row has this order number, the price stays 0.
            if (newPrice <= 0) newPrice = AccountContext.NoChegyolBalance.FirstOrDefault(o => o.orderNo == orderNo)?.orderPrice ?? 0;

            if (_orderOps != null)
            {
                var res = _orderOps.CorrectOrder(new Contracts.CorrectOrderRequest
                {
                    StockCode = stockCode,
                    OrderNo = orderNo,
                    NewPrice = newPrice,
                    NewQuantity = (int)newQty
                });
                return (res.Success, res.Message);
            }

            // The fallback passes newPrice <= 0 as the market flag. A price that is still 0 after
            // the lookup therefore revises the order as a market order.
            return Yuanta.ReviseOrder(stockCode, orderNo, newPrice <= 0, newPrice, newQty);
        }

        // ═══════════════════════════════════════════
        //  자가전략 생성/편집
        // ═══════════════════════════════════════════

        /// <summary>자가전략 생성 (StrategyItem + StrategyExecution 동시 생성)</summary>
        internal (bool ok, string msg) DoCreateSelfStrategy(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            // stockName falls back to the stock code, and then to an empty string when the code is
            // also missing.
            var stockName = GetString(data, "stockName") ?? stockCode ?? "";
            var allocatedMoney = GetDouble(data, "allocatedMoney");
            var splitCount = GetDouble(data, "splitCount", 1);
            // method and expiryMinutes are truncated to ints. Their defaults are PriceWatch and
            // 360 minutes.
            var method = (int)GetDouble(data, "method", (int)StrategyMethod.PriceWatch);
            var expiryMinutes = (int)GetDouble(data, "expiryMinutes", 360);

            // These checks run before the branch, so the service path and the fallback both
            // require a stock code, at least 100,000 allocated, and no more than the account's
            // dpo.
            if (string.IsNullOrEmpty(stockCode)) return (false, "종목코드가 필요합니다");
            if (allocatedMoney < 100_000) return (false, "배분금액이 10만원 이상이어야 합니다");
            if (allocatedMoney > AccountContext.MyAccountBalance.dpo) return (false, "투자 가능 금액을 초과했습니다");

            if (_strategyOps != null)
            {
                return DoCreateSelfStrategyViaOps(data, stockCode, stockName, allocatedMoney,
                    method, expiryMinutes);
            }

            var buySlots = ParseBuySlots(data);
            // The fallback needs at least one buy slot. Returning here also keeps the even money
            // split further down from dividing by zero.
            if (buySlots.Count == 0) return (false, "매수가 설정이 필요합니다");

            // 1. StrategyItem 생성 (versioning/banner 등록용)
            var strategyItem = new StrategyItem
            {
                StrategyId = Guid.NewGuid().ToString(),
                StockCode = stockCode,
                StockName = stockName,
                Market = MarketType.Domestic,
                BidAsk = StrategyBidAsk.NewAsk,
                Status = StrategyStatus.Running,
                ExpiryAt = DateTime.Now.AddMinutes(expiryMinutes),
                Reason = "모바일에서 생성"
            };

            // 매수 분할
            for (int i = 0; i < buySlots.Count; i++)
            {
                // Buy slot indexes start at 1 and follow the order in which the prices arrived.
                strategyItem.BuySlots.Add(new PriceSlot
                {
                    Index = i + 1,
                    Price = buySlots[i].Price,
                    IsMarket = buySlots[i].IsMarket
                });
            }

            // 손절 분할 (StopLossSlots 배열 or 단일 stopLossPercent/stopLossPrice)
            var stopLossSlots = ParseSlotArray(data, "stopLossSlots");
            // A non-empty stopLossSlots array replaces the single-value form entirely.
            // stopLossPercent and stopLossPrice are read only when the array is empty or absent.
            if (stopLossSlots.Count > 0)
            {
                for (int i = 0; i < stopLossSlots.Count; i++)
                    strategyItem.StopLossSlots.Add(new PriceSlot { Index = i + 1, Price = stopLossSlots[i] });
            }
            else
            {
                var slPercent = GetNullableDouble(data, "stopLossPercent");
                var slPrice = GetNullableDouble(data, "stopLossPrice");
                // Either field being present, even as 0, creates exactly one stop-loss slot. If
                // both are absent, the strategy gets no stop loss at all.
                if (slPrice != null || slPercent != null)
                {
                    // When percent and price are both given, the explicit price wins. The percent
                    // is applied to the plain mean of the buy prices. For example, with buys at
                    // 10,000 and 12,000 and -5%, the average is 11,000 and the stop is 10,450. Market
                    // and unpriced slots are left out of the mean (0 when no slot is priced).
                    var avgBuy = buySlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).DefaultIfEmpty().Average();
                    // slPercent! is reached only when slPrice is null, and the enclosing check
                    // then guarantees that slPercent has a value.
                    var calcPrice = slPrice ?? (avgBuy * (1 + slPercent!.Value / 100.0));
                    strategyItem.StopLossSlots.Add(new PriceSlot { Index = 1, Price = calcPrice });
                }
            }

            // 익절 분할 (TakeProfitSlots 배열 or 단일 takeProfitPercent/takeProfitPrice)
            var takeProfitSlots = ParseSlotArray(data, "takeProfitSlots");
            // Take profit follows the same priority as stop loss: a non-empty takeProfitSlots
            // array wins over the single fields.
            if (takeProfitSlots.Count > 0)
            {
                for (int i = 0; i < takeProfitSlots.Count; i++)
                    strategyItem.TakeProfitSlots.Add(new PriceSlot { Index = i + 1, Price = takeProfitSlots[i] });
            }
            else
            {
                var tpPercent = GetNullableDouble(data, "takeProfitPercent");
                var tpPrice = GetNullableDouble(data, "takeProfitPrice");
                if (tpPrice != null || tpPercent != null)
                {
                    // Same derivation as the stop loss. For example, buys at 10,000 and 12,000
                    // with takeProfitPercent 10 give 11,000 × 1.1 = 12,100. A takeProfitPrice, if
                    // also given, is used instead.
                    var avgBuy = buySlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).DefaultIfEmpty().Average();
                    var calcPrice = tpPrice ?? (avgBuy * (1 + tpPercent!.Value / 100.0));
                    strategyItem.TakeProfitSlots.Add(new PriceSlot { Index = 1, Price = calcPrice });
                }
            }

            // 2. StrategyExecution 생성 + 슬롯 변환
            var execution = new StrategyExecution
            {
                StrategyId = strategyItem.StrategyId,
                StockCode = stockCode,
                StockName = stockName,
                Kind = StrategyKind.Self,
                Method = (StrategyMethod)method,
                BidAsk = StrategyBidAsk.NewAsk,
                ExpiryAt = strategyItem.ExpiryAt,
                AllocatedMoneyKrw = (long)allocatedMoney,
                Market = strategyItem.Market,
                Description = strategyItem.Reason,
                CurrentPrice = strategyItem.CurrentPrice > 0 ? strategyItem.CurrentPrice : 0
            };

            // 슬롯 변환
            foreach (var s in strategyItem.BuySlots)
                execution.BuySlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.BuySplit));
            // The execution's slots are built from the item's PriceSlots, each tagged with its
            // split type, so the execution starts from the same prices and indexes as the stored
            // item.
            foreach (var s in strategyItem.StopLossSlots)
                execution.StopLossSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.Stop));
            foreach (var s in strategyItem.TakeProfitSlots)
                execution.TakeProfitSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.Profit));

            // 수량 계산 (균등 분할)
            var moneyPerSplit = allocatedMoney / execution.BuySlots.Count;
            // Money is split evenly over all buy slots, market slots included. Each priced slot
            // buys as many whole shares as its share allows. For example, 1,000,000 over two slots
            // gives 500,000 each, and at 12,000 that is (int)41.67 = 41 shares. Market slots have
            // price 0 and keep the quantity the slot was created with.
            foreach (var slot in execution.BuySlots)
            {
                if (slot.Price > 0)
                    slot.Quantity = (int)(moneyPerSplit / slot.Price);
            }

            // 3. AllStrategies에 추가 (versioning/banner 등록)
            strategyItem.StrategyItemKind = StrategyKind.Self;
            // The item is added before the start is attempted and removed again if the start
            // fails. It is only persisted on success.
            StrategyContext.AllStrategies.Add(strategyItem);

            // 4. 전략 시작
            var (ok, msg) = Engine.StartStrategy(execution, execution.CurrentPrice);
            if (ok) StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            else StrategyContext.AllStrategies.Remove(strategyItem);
            // The engine's own result is returned, so its message reaches the mobile client as is.
            return (ok, msg);
        }

        /// <summary>StrategyService 경유 (검증 + persist).</summary>
        private (bool ok, string msg) DoCreateSelfStrategyViaOps(
            Dictionary<string, object>? data,
            string stockCode, string stockName, double allocatedMoney,
            int method, int expiryMinutes)
        {
            // The service path repeats the buy-slot check, because the caller branches here before
            // the fallback's own check runs.
            var buySlots = ParseBuySlots(data);
            if (buySlots.Count == 0) return (false, "매수가 설정이 필요합니다");

            // Indexes start at 1 in arrival order, and the market flag of each buy slot is carried
            // over.
            var buySlotSpecs = buySlots
                .Select((s, i) => new Contracts.SlotSpec(i + 1, s.Price, s.IsMarket))
                .ToList();

            var stopLossSlots = ParseSlotArray(data, "stopLossSlots");
            var takeProfitSlots = ParseSlotArray(data, "takeProfitSlots");

            List<Contracts.SlotSpec> stopLossSpecs;
            if (stopLossSlots.Count > 0)
            {
                // Stop-loss and take-profit slots taken from arrays are always sent as limit
                // prices, with isMarket false.
                stopLossSpecs = stopLossSlots.Select((p, i) => new Contracts.SlotSpec(i + 1, p, false)).ToList();
            }
            else
            {
                stopLossSpecs = new List<Contracts.SlotSpec>();
                var slPercent = GetNullableDouble(data, "stopLossPercent");
                var slPrice = GetNullableDouble(data, "stopLossPrice");
                if (slPrice != null || slPercent != null)
                {
                    // Same rule as the fallback: an explicit price wins. Otherwise the percent is
                    // applied to the mean of the priced, non-market buy slots, or to 0 when none
                    // is priced.
                    var avgBuy = buySlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).DefaultIfEmpty().Average();
                    var calcPrice = slPrice ?? (avgBuy * (1 + slPercent!.Value / 100.0));
                    stopLossSpecs.Add(new Contracts.SlotSpec(1, calcPrice));
                }
            }

            List<Contracts.SlotSpec> takeProfitSpecs;
            if (takeProfitSlots.Count > 0)
            {
                takeProfitSpecs = takeProfitSlots.Select((p, i) => new Contracts.SlotSpec(i + 1, p, false)).ToList();
            }
            else
            {
                takeProfitSpecs = new List<Contracts.SlotSpec>();
                var tpPercent = GetNullableDouble(data, "takeProfitPercent");
                var tpPrice = GetNullableDouble(data, "takeProfitPrice");
                if (tpPrice != null || tpPercent != null)
                {
                    var avgBuy = buySlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).DefaultIfEmpty().Average();
                    var calcPrice = tpPrice ?? (avgBuy * (1 + tpPercent!.Value / 100.0));
                    takeProfitSpecs.Add(new Contracts.SlotSpec(1, calcPrice));
                }
            }

            // Here the market is chosen from the stock code through MarketHelper.IsOverseas. The
            // fallback always records a domestic market.
            var request = new Contracts.SelfStrategyCreateRequest
            {
                StockCode = stockCode,
                StockName = stockName,
                Market = Helpers.MarketHelper.IsOverseas(stockCode) ? (int)MarketType.Overseas : (int)MarketType.Domestic,
                AllocatedMoneyKrw = (long)allocatedMoney,
                ExpiryMinutes = expiryMinutes,
                Method = method,
                BuySlots = buySlotSpecs,
                StopLossSlots = stopLossSpecs,
                TakeProfitSlots = takeProfitSpecs,
                Reason = "모바일에서 생성"
            };

            // The null-forgiving operator relies on the caller, which routes here only when
            // _strategyOps is set. A failed create, or a null Value, stops here with the service's
            // message; the Value is the id passed to ExecuteStrategy.
            var createRes = _strategyOps!.CreateSelfStrategy(request);
            if (!createRes.Success || createRes.Value == null)
                return (false, createRes.Message);

            AppLogger.Mobile($"모바일 전략 생성 완료: strategyId={createRes.Value} code={stockCode}");

            // 사용자가 명시적 실행 버튼을 눌렀으므로 생성 직후 실행까지 수행
            var execRes = _strategyOps.ExecuteStrategy(createRes.Value);
            // Creation and execution are separate calls. If execution fails, the created strategy
            // stays in place and the command still reports failure, with a message saying it was
            // created.
            if (!execRes.Success)
            {
                AppLogger.Mobile($"모바일 전략 실행 실패 (item 은 남음): {execRes.Message}");
                return (false, $"전략은 생성됐으나 실행 실패: {execRes.Message}");
            }

            AppLogger.Mobile($"모바일 전략 실행 완료: {execRes.Message}");
            return (true, $"{stockName} 전략 생성 및 실행");
        }

        /// <summary>전략 편집 (실행 중인 전략의 슬롯/만료 수정) — 서비스에 위임</summary>
        internal (bool ok, string msg) DoEditStrategy(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "종목코드가 필요합니다");

            if (_strategyOps != null)
            {
                // In the service path, the three edit fields are passed as nullables, so absent
                // fields arrive as null. expiryMinutes is truncated to an int, so 90.5 becomes 90.
                var editRes = _strategyOps.EditStrategy(new Contracts.StrategyEditRequest
                {
                    StockCode = stockCode,
                    StopLossPrice = GetNullableDouble(data, "stopLossPrice"),
                    TakeProfitPrice = GetNullableDouble(data, "takeProfitPrice"),
                    ExpiryMinutes = (int?)GetNullableDouble(data, "expiryMinutes")
                });
                if (editRes.Success) AppLogger.Mobile($"전략 수정(Service): {editRes.Message}");
                return (editRes.Success, editRes.Message);
            }

            var execution = StrategyContext.GetExecution(stockCode);
            if (execution == null) return (false, "해당 전략을 찾을 수 없습니다");
            // The fallback edits only executions that are currently running.
            if (!execution.IsRunning) return (false, "실행 중인 전략만 수정할 수 있습니다");

            var stopLossPrice = GetNullableDouble(data, "stopLossPrice");
            if (stopLossPrice != null)
            {
                // Only the first stop-loss slot is edited, and only while its status is still
                // Waiting. If slots exist but the first has moved past Waiting, the new price is
                // not applied and the command still returns success. If there are no slots, one
                // Waiting slot with index 0 is added.
                if (execution.StopLossSlots.Count > 0 && execution.StopLossSlots[0].Status == SplitStatus.Waiting)
                {
                    execution.StopLossSlots[0].Price = stopLossPrice.Value;
                }
                else if (execution.StopLossSlots.Count == 0)
                {
                    execution.StopLossSlots.Add(new ExecutionSlot
                    {
                        Index = 0, SplitType = SplitType.Stop,
                        Price = stopLossPrice.Value, Status = SplitStatus.Waiting
                    });
                }
            }

            var takeProfitPrice = GetNullableDouble(data, "takeProfitPrice");
            if (takeProfitPrice != null)
            {
                // Take profit follows the same rules as the stop loss above: edit the first slot
                // if it is Waiting, or add one at index 0 if there is none.
                if (execution.TakeProfitSlots.Count > 0 && execution.TakeProfitSlots[0].Status == SplitStatus.Waiting)
                {
                    execution.TakeProfitSlots[0].Price = takeProfitPrice.Value;
                }
                else if (execution.TakeProfitSlots.Count == 0)
                {
                    execution.TakeProfitSlots.Add(new ExecutionSlot
                    {
                        Index = 0, SplitType = SplitType.Profit,
                        Price = takeProfitPrice.Value, Status = SplitStatus.Waiting
                    });
                }
            }

            // 만료시간 변경
            var expiryMinutes = GetNullableDouble(data, "expiryMinutes");
            if (expiryMinutes != null)
            {
                // The new expiry counts from now, not from the old expiry: 30 minutes sent at
                // 14:00 gives 14:30, whatever the previous value was. A negative value puts the
                // expiry in the past.
                execution.ExpiryAt = DateTime.Now.AddMinutes(expiryMinutes.Value);
            }

            return (true, $"{stockCode} 전략이 수정되었습니다");
        }

        // ═══════════════════════════════════════════
        //  종목 관련
        // ═══════════════════════════════════════════

        internal async Task<(bool ok, string msg)> DoSearchStockAsync(Dictionary<string, object>? data)
        {
            var query = GetString(data, "query");
            if (string.IsNullOrEmpty(query)) return (false, "검색어가 필요합니다");

            var results = new List<RenlaTix.Shared.Protocol.StockSearchItem>();
            // Matches when the name contains the query as typed, when the code contains it, or
            // when the lowercased name contains the lowercased query. So "ABC" also finds a name
            // containing "abc".
            var q = query.ToLower();
            foreach (var s in StockContext.StockItems)
            {
                if (s.Name.Contains(query) || s.Code.Contains(query) || s.Name.ToLower().Contains(q))
                {
                    // Every master entry is labelled KOSDAQ or KOSPI from IsKosdaq alone.
                    var market = s.IsKosdaq ? "KOSDAQ" : "KOSPI";
                    results.Add(new RenlaTix.Shared.Protocol.StockSearchItem
                    {
                        Code = s.Code, Name = s.Name, Market = market
                    });
                }
            }

            // 보유종목 우선 정렬
            var heldCodes = new HashSet<string>(AccountContext.MyAccountBalance.MyBalances.Select(b => b.code));
            // Held stocks sort first, and each group is then ordered by name. Only the first 30
            // are kept, and the count in the returned message is the count after this cut.
            results = results
                .OrderByDescending(r => heldCodes.Contains(r.Code) ? 1 : 0)
                .ThenBy(r => r.Name)
                .Take(30)
                .ToList();

            // 결과 전송
            var searchResult = new RenlaTix.Shared.Protocol.StockSearchResult { Results = results };
            // The result is sent only over a connected hub, and any send error is swallowed. The
            // command therefore reports success even when nothing reached the server.
            if (Hub?.State == HubConnectionState.Connected)
            {
                try
                {
                    await Hub.SendAsync("SendSearchResult", ClientId, searchResult);
                }
                catch
                {
                }
            }

            return (true, $"검색 결과 {results.Count}건");
        }

        /// <summary>CODE_MASTER 전종목 목록을 서버로 전송 (모바일 폰 현재가 탭 DB 동기화)</summary>
        internal async Task<(bool ok, string msg)> DoGetStockListAsync()
        {
            // Every stock master entry becomes a flat code/name/market dictionary, with the same
            // market labelling as the search.
            var results = new List<Dictionary<string, string>>();
            foreach (var s in StockContext.StockItems)
            {
                var market = s.IsKosdaq ? "KOSDAQ" : "KOSPI";
                results.Add(new Dictionary<string, string>
                {
                    ["code"] = s.Code,
                    ["name"] = s.Name,
                    ["market"] = market
                });
            }

            AppLogger.Mobile($"GetStockList: {results.Count}건");
            // An empty master is reported as not yet loaded, and nothing is uploaded.
            if (results.Count == 0)
                return (false, "종목 마스터가 아직 로드되지 않았습니다");

            // SignalR 대용량 페이로드 한계 우회 — HTTP POST로 전송
            // JSON을 /api/stocks/{clientId}에 직접 업로드
            try
            {
                // A new HttpClient is created for each call and disposed when the try block ends.
                // Network errors and non-success status codes both end in a failure result
                // carrying the reason.
                using var httpClient = new HttpClient();
                var json = JsonSerializer.Serialize(results);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var url = $"{ServerConfig.RelayUrl}/api/stocks/{ClientId}";
                var res = await httpClient.PostAsync(url, content);
                AppLogger.Mobile($"GetStockList HTTP upload: {res.StatusCode} ({results.Count}건)");
                if (!res.IsSuccessStatusCode)
                    return (false, $"HTTP 업로드 실패: {res.StatusCode}");
            }
            catch (Exception ex)
            {
                AppLogger.Mobile($"GetStockList HTTP error: {ex.Message}");
                return (false, $"전송 실패: {ex.Message}");
            }
            return (true, $"종목 목록 {results.Count}건");
        }

        internal async Task<(bool ok, string msg)> DoRequestChartAsync(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            // The time frame defaults to "D" when not given.
            var timeFrame = GetString(data, "timeFrame") ?? "D";
            if (string.IsNullOrEmpty(stockCode)) return (false, "stockCode required");
            if (Yuanta == null) return (false, "yuanta not initialized");

            // A code missing from the master is still requested, using a placeholder item whose
            // name is the code.
            var stockItem = StockContext.StockItems.FirstOrDefault(s => s.Code == stockCode);
            if (stockItem == null)
            {
                // StockItems 미등록 시 기본 케이스로 생성 시도
                stockItem = new StockItem { Code = stockCode, Name = stockCode };
            }

            // The task completes once the callback has pushed the ticks through _sendEvent, or
            // once that push fails. TrySetResult keeps a second callback from throwing.
            var tcs = new TaskCompletionSource<(bool, string)>();
            // The lambda is async but typed as Action, so the chart request does not await it. Its
            // outcome is seen only through tcs.
            Action<string, List<Models.Chart.StockPriceTickItem>> cb = async (code, ticks) =>
            {
                try
                {
                    await _sendEvent(RenlaTix.Shared.Enums.EventType.ChartData, RenlaTix.Shared.Enums.EventPriority.Normal, new
                    {
                        stockCode = code,
                        timeFrame,
                        ticks = ticks.Select(t => new { dateTime = t.DateTime, open = t.Open, high = t.High, low = t.Low, close = t.Close, volume = t.Volume }).ToList()
                    });
                    tcs.TrySetResult((true, "차트 데이터 전송"));
                }
                catch (Exception ex) { tcs.TrySetResult((false, ex.Message)); }
            };

            // A failed request returns at once. A successful one waits up to 10 seconds for the
            // callback.
            var chartRes = await Yuanta.RequestChartData(stockItem, timeFrame, cb);
            if (!chartRes.success) return (false, chartRes.msg);

            var timeout = Task.Delay(10000);
            var chartTask = tcs.Task;
            // If the callback finishes in time, its own result is returned. Otherwise the command
            // still returns success with a "requested, waiting for response" message, and the data
            // may arrive later.
            if (await Task.WhenAny(chartTask, timeout) == chartTask)
                return chartTask.Result;
            return (true, "차트 데이터 요청됨 (응답 대기 중)");
        }

        /// <summary>실시간 시세 조회 — 마지막 체결가/변동폭 반환</summary>
        internal async Task<(bool ok, string msg)> DoRequestQuoteAsync(Dictionary<string, object>? data)
        {
            if (data == null || Yuanta == null) return (false, "데이터 없음");
            var stockCode = data.TryGetValue("stockCode", out var v) ? v?.ToString() : null;
            if (string.IsNullOrEmpty(stockCode)) return (false, "종목코드 없음");

            try
            {
                // A code that is not in the master is requested with JangType 0.
                var jangType = StockContext.StockItems.FirstOrDefault(s => s.Code == stockCode)?.JangType ?? 0;
                var tcs = new TaskCompletionSource<RenlaTix.Shared.Protocol.PriceTick?>();
                // Only the first tick completes the task; later callbacks are ignored by
                // TrySetResult. Price, diff and rate are converted to decimal and volume to long
                // for the protocol object.
                Action<string, Models.Chart.StockPriceTickItem> cb = (code, tick) =>
                {
                    var priceTick = new RenlaTix.Shared.Protocol.PriceTick
                    {
                        StockCode = code,
                        Price = (decimal)tick.Close,
                        Diff = (decimal)tick.Diff,
                        Rate = (decimal)tick.Rate,
                        Volume = (long)tick.Volume
                    };
                    tcs.TrySetResult(priceTick);
                };

                AppLogger.Mobile($"RequestQuote 시작: code={stockCode} jangType={jangType}");
                var res = await Yuanta.RequestStockPrice(stockCode, jangType, cb);
                AppLogger.Mobile($"RequestQuote TR 결과: success={res.success} msg={res.msg}");
                if (!res.success) return (false, res.msg);

                // Waits up to 5 seconds after the request succeeds. Past that, the command fails
                // with a timeout, even if a tick arrives later.
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(5000));
                if (completed == tcs.Task)
                {
                    var price = await tcs.Task;
                    // The tick is forwarded only while the hub is connected. The returned message
                    // formats the price with thousands separators, so 71500 becomes "71,500원".
                    if (Hub?.State == HubConnectionState.Connected)
                    {
                        await Hub.SendAsync("SendPriceTick", ClientId, price);
                    }
                    return (true, $"{price?.Price:N0}원");
                }
                return (false, "시세 조회 타임아웃");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>잔고 TR 요청 후 AccountBalanceLoaded 대기 — 최대 timeoutMs</summary>
        private async Task RefreshAccountBalanceAsync(int timeoutMs = 3000)
        {
            // Without a Yuanta service or a logged-in account, this returns at once, and callers
            // use whatever balance is already cached.
            if (Yuanta == null) return;
            var account = AccountContext.Accounts.FirstOrDefault(a => a.IsLogin);
            if (account == null) return;

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises AccountBalanceLoaded.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action handler = () => tcs.TrySetResult(true);
            // The handler is attached before the load starts, so an event raised right away is not
            // missed. It is detached in finally on every path, so repeated calls do not pile up
            // handlers.
            Yuanta.AccountBalanceLoaded += handler;
            try
            {
                // The load call is sent to the WPF dispatcher thread. This await covers only that
                // dispatch; the wait for the loaded event follows.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                    () => Yuanta.LoadAccountBalance(account));
                var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
                // A timeout throws nothing. The caller goes on with the balance already held in
                // AccountContext.
                if (winner != tcs.Task)
                    AppLogger.Mobile($"[RefreshAccountBalance] TR timeout {timeoutMs}ms — 캐시 반환");
            }
            finally
            {
                Yuanta.AccountBalanceLoaded -= handler;
            }
        }

        /// <summary>계좌 요약 조회</summary>
        internal async Task<(bool ok, string msg)> DoRequestAccountAsync()
        {
            try
            {
                // The balance is refreshed first, waiting up to the default 3 seconds, and the
                // shared balance object is read afterwards.
                await RefreshAccountBalanceAsync();
                var balance = AccountContext.MyAccountBalance;
                // USD 자산 평가 (값이 없으면 null)
                decimal? usdTotalEval = balance.UsdTotalEvalAmt > 0 ? (decimal)balance.UsdTotalEvalAmt : null;
                decimal? usdTotalBook = balance.UsdTotalBookAmt > 0 ? (decimal)balance.UsdTotalBookAmt : null;
                // Profit and rate exist only when both USD amounts are positive. For example, eval
                // 1,100 and book 1,000 give a profit of 100 and a rate of 10%.
                decimal? usdTotalProfit = usdTotalEval.HasValue && usdTotalBook.HasValue
                    ? usdTotalEval.Value - usdTotalBook.Value
                    : (decimal?)null;
                decimal? usdProfitRate = usdTotalEval.HasValue && usdTotalBook.HasValue && usdTotalBook.Value > 0
                    ? (usdTotalEval.Value - usdTotalBook.Value) / usdTotalBook.Value * 100m
                    : (decimal?)null;
                // The remaining figures are converted from the balance to decimal without other
                // changes. UsdToKrwRate is always null here.
                var summary = new RenlaTix.Shared.Protocol.AccountSummary
                {
                    Deposit = (decimal)balance.dpo,
                    TotalEval = (decimal)balance.총평가금액,
                    TotalProfit = (decimal)balance.총평가손익,
                    ProfitRate = (decimal)balance.총손익률,
                    UsdCash = (decimal)balance.UsdCashBalance,
                    UsdTotalEval = usdTotalEval,
                    UsdTotalProfit = usdTotalProfit,
                    UsdProfitRate = usdProfitRate,
                    UsdToKrwRate = null,
                };
                // The summary is pushed as an AccountData event. A failed send is caught and
                // returned as the message.
                await _sendEvent(RenlaTix.Shared.Enums.EventType.AccountData, RenlaTix.Shared.Enums.EventPriority.Normal, summary);
                return (true, "계좌 정보 전송");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>보유종목 목록 조회</summary>
        internal async Task<(bool ok, string msg)> DoRequestHoldingsAsync()
        {
            try
            {
                await RefreshAccountBalanceAsync();
                var balance = AccountContext.MyAccountBalance;
                // PrevClose is derived as close minus diff, so close 10,500 with diff 500 gives
                // 10,000. Qty is truncated to an int. StrategyStep is set only when a running
                // execution exists for the code; otherwise it is null.
                var holdings = balance.MyBalances.Select(h => new RenlaTix.Shared.Protocol.HoldingItem
                {
                    Code = h.code,
                    Name = h.codename,
                    Qty = (int)h.hasCount,
                    AvgPrice = (decimal)h.avgPrice,
                    CurrentPrice = (decimal)h.close,
                    PrevClose = (decimal)(h.close - h.diff),
                    Profit = (decimal)h.profit,
                    ProfitRate = (decimal)h.profitRate,
                    ByStrategy = h.byStrategy,
                    Market = Helpers.MarketHelper.IsOverseas(h.code) ? "overseas" : "domestic",
                    StrategyStep = StrategyContext.GetExecution(h.code) is { IsRunning: true } execution
                        ? execution.Step : (RenlaTix.Shared.Enums.StrategyStep?)null
                }).ToList();
                await _sendEvent(RenlaTix.Shared.Enums.EventType.HoldingsData, RenlaTix.Shared.Enums.EventPriority.Normal, holdings);
                return (true, $"보유종목 {holdings.Count}건");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>실행 중인 전략 목록 조회</summary>
        internal async Task<(bool ok, string msg)> DoRequestStrategiesAsync()
        {
            try
            {
                // Only running executions are listed. Their slots are mapped through
                // MobileBridgeService.MapSlot.
                var strategies = StrategyContext.ActiveExecutions
                    .Where(e => e.IsRunning)
                    .Select(e => new RenlaTix.Shared.Protocol.ActiveStrategy
                    {
                        StockCode = e.StockCode,
                        StockName = e.StockName,
                        Market = e.Market == MarketType.Overseas ? "overseas" : "domestic",
                        Kind = e.Kind,
                        Step = e.Step,
                        Method = e.Method,
                        BidAsk = e.BidAsk,
                        ProgressText = e.ProgressText,
                        AllocatedMoney = (decimal)e.AllocatedMoney,
                        CurrentPrice = (decimal)e.CurrentPrice,
                        AvgBuyPrice = (decimal)e.AvgBuyPrice,
                        ExpiryAt = e.ExpiryAt,
                        BuySlots = e.BuySlots.Select(MobileBridgeService.MapSlot).ToList(),
                        StopLossSlots = e.StopLossSlots.Select(MobileBridgeService.MapSlot).ToList(),
                        TakeProfitSlots = e.TakeProfitSlots.Select(MobileBridgeService.MapSlot).ToList()
                    }).ToList();
                await _sendEvent(RenlaTix.Shared.Enums.EventType.StrategiesData, RenlaTix.Shared.Enums.EventPriority.Normal, strategies);
                return (true, $"전략 {strategies.Count}건");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>미체결 주문 목록 조회</summary>
        internal async Task<(bool ok, string msg)> DoRequestOrdersAsync()
        {
            try
            {
                // Only orders with an unfilled quantity above zero are sent. An order counts as a
                // buy when bidask equals 2, and as a sell otherwise.
                var orders = AccountContext.NoChegyolBalance.Where(o => o.micheCount > 0).Select(o =>
                    new RenlaTix.Shared.Protocol.PendingOrder
                    {
                        OrderNo = o.orderNo,
                        Code = o.code,
                        Name = o.codename,
                        IsBuy = o.bidask == 2,
                        Price = (decimal)o.orderPrice,
                        Qty = (int)o.orderCount,
                        UnfilledQty = (int)o.micheCount
                    }).ToList();
                await _sendEvent(RenlaTix.Shared.Enums.EventType.OrdersData, RenlaTix.Shared.Enums.EventPriority.Normal, orders);
                return (true, $"미체결 {orders.Count}건");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>관심종목 목록 조회</summary>
        internal async Task<(bool ok, string msg)> DoRequestWatchlistAsync()
        {
            try
            {
                // Each watchlist code is looked up in the stock master. An unknown code is sent
                // with an empty name, and its market comes from MarketHelper.IsOverseas.
                var watchlist = WatchlistContext.Codes.Select(w =>
                {
                    var stock = StockContext.StockItems.FirstOrDefault(s => s.Code == w.Code);
                    return new RenlaTix.Shared.Protocol.WatchlistItem
                    {
                        Code = w.Code,
                        Name = stock?.Name ?? "",
                        Market = Helpers.MarketHelper.IsOverseas(w.Code) ? "overseas" : "domestic"
                    };
                }).ToList();
                await _sendEvent(RenlaTix.Shared.Enums.EventType.WatchlistData, RenlaTix.Shared.Enums.EventPriority.Normal, watchlist);
                return (true, $"관심종목 {watchlist.Count}건");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>관심종목 추가</summary>
        internal (bool ok, string msg) DoAddWatchlistItem(Dictionary<string, object>? data)
        {
            var stockCode = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(stockCode)) return (false, "종목코드 없음");
            // With a watchlist service set, the price subscription starts only after a successful
            // add. If _priceManager is unset, the null-conditional call skips subscribing.
            if (_watchlistOps != null)
            {
                var res = _watchlistOps.Add(stockCode);
                if (res.Success)
                {
                    _priceManager?.HandlePriceRequest(stockCode, true);
                    AppLogger.Mobile("관심종목 추가 + 시세 구독 + 저장(Service): " + stockCode);
                }
                return (res.Success, res.Message);
            }
            // The fallback stops at a rejected add, before subscribing or saving. On success it
            // subscribes prices and then saves the whole watchlist.
            if (!WatchlistContext.Add(stockCode))
                return (false, "추가 실패 (중복 또는 10개 초과)");
            _priceManager?.HandlePriceRequest(stockCode, true);
            StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
            AppLogger.Mobile("관심종목 추가 + 시세 구독 + 저장: " + stockCode);
            return (true, $"관심종목 추가: {stockCode}");
        }

        /// <summary>관심종목 삭제</summary>
        internal (bool ok, string msg) DoRemoveWatchlistItem(Dictionary<string, object>? data)
        {
            var code = GetString(data, "stockCode");
            if (string.IsNullOrEmpty(code)) return (false, "종목코드 없음");
            if (_watchlistOps != null)
            {
                var res = _watchlistOps.Remove(code);
                if (res.Success)
                {
                    // 보유종목/전략에 남아있으면 시세 유지, 아니면 해제
                    var stillNeeded = AccountContext.MyAccountBalance.MyBalances.Any(h => h.code == code)
                        || StrategyContext.ActiveExecutions.Any(e => e.IsRunning && e.StockCode == code);
                    if (!stillNeeded) _priceManager?.HandlePriceRequest(code, false);
                    AppLogger.Mobile($"관심종목 삭제(Service) + 시세 {(stillNeeded ? "유지" : "해제")}: {code}");
                }
                return (res.Success, res.Message);
            }
            // The fallback ignores the result of Remove, so removing a code that was not listed
            // still reports success and saves the list.
            WatchlistContext.Remove(code);
            // 보유종목/전략에 남아있으면 시세 유지, 아니면 해제
            var needed = AccountContext.MyAccountBalance.MyBalances.Any(h => h.code == code)
                || StrategyContext.ActiveExecutions.Any(e => e.IsRunning && e.StockCode == code);
            if (!needed)
            {
                _priceManager?.HandlePriceRequest(code, false);
                AppLogger.Mobile("관심종목 삭제 + 시세 해제: " + code);
            }
            else
            {
                AppLogger.Mobile("관심종목 삭제 (시세는 보유/전략 때문에 유지): " + code);
            }
            StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
            return (true, $"관심종목 삭제: {code}");
        }

        /// <summary>방송 전략 조회</summary>
        internal async Task<(bool ok, string msg)> DoGetPublishedStrategiesAsync()
        {
            try
            {
                // Works on a snapshot of the broadcast list taken with ToList.
                var list = StrategyContext.BroadcastStrategies.ToList();

                // 전체 리스트에서 구독 상태 계산
                var subscribedMap = StrategyContext.SubscribedStrategies.ToDictionary(s => s.StrategyId, s => s);
                // Both lookups use ToDictionary. If two subscribed strategies share an id or a
                // stock code, it throws, and the catch returns the exception message as a failure.
                var subscribedByCode = StrategyContext.SubscribedStrategies.ToDictionary(s => s.StockCode, s => s.StrategyId);
                // Only rows with a positive held count mark a stock as held.
                var holdingCodes = new HashSet<string>(
                    AccountContext.MyAccountBalance.MyBalances.Where(h => h.hasCount > 0).Select(h => h.code));

                var mapped = list.Select(s =>
                {
                    var isSubscribed = subscribedMap.ContainsKey(s.StrategyId);
                    // ExpiryAt is compared with UtcNow, so it is treated as UTC. For display, it
                    // is shifted by nine hours and formatted to the minute.
                    var isExpired = DateTime.UtcNow >= s.ExpiryAt;
                    var isHolding = holdingCodes.Contains(s.StockCode);
                    // True when this stock is subscribed locally under a different strategy id
                    // than the broadcast entry.
                    var hasLocalSameCode = subscribedByCode.TryGetValue(s.StockCode, out var localId) && localId != s.StrategyId;
                    return new
                    {
                        strategyId = s.StrategyId,
                        stockCode = s.StockCode,
                        stockName = s.StockName,
                        kind = s.Kind ?? "단기",
                        version = s.Version,
                        reason = s.Reason ?? "",
                        bidAsk = s.BidAsk.ToString(),
                        splitCount = s.SplitCountText,
                        expiryAt = s.ExpiryAt.AddHours(9).ToString("yyyy-MM-dd HH:mm"),
                        isSubscribed = isSubscribed,
                        isExpired = isExpired,
                        isHolding = isHolding,
                        hasLocalSameCode = hasLocalSameCode,
                        currentPrice = s.CurrentPrice,
                        hasPendingUpdate = isSubscribed && subscribedMap.GetValueOrDefault(s.StrategyId)?.HasPendingUpdate == true,
                        buySlots = s.BuySlots.Select(ToSlotObject).ToList(),
                        stopLossSlots = s.StopLossSlots.Select(ToSlotObject).ToList(),
                        takeProfitSlots = s.TakeProfitSlots.Select(ToSlotObject).ToList(),
                        sellUpSlots = s.SellUpSlots.Select(ToSlotObject).ToList(),
                        sellDnSlots = s.SellDnSlots.Select(ToSlotObject).ToList()
                    };
                }).ToList();
                await _sendEvent(RenlaTix.Shared.Enums.EventType.PublishedStrategiesList, RenlaTix.Shared.Enums.EventPriority.Normal, new { strategies = mapped });
                return (true, $"전략 수신 {mapped.Count}개 전송");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>전략 구독</summary>
        internal (bool ok, string msg) DoSubscribeStrategy(Dictionary<string, object>? data)
        {
            var strategyId = GetString(data, "strategyId");
            if (string.IsNullOrEmpty(strategyId)) return (false, "strategyId required");

            if (_strategyOps != null)
            {
                // Blocks synchronously on the service's async subscribe and passes its result
                // through.
                var subRes = _strategyOps.SubscribeSystemStrategyAsync(strategyId).GetAwaiter().GetResult();
                return (subRes.Success, subRes.Message);
            }

            var source = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            if (source == null) return (false, "전략을 찾을 수 없습니다");

            var existing = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            // Subscribing twice counts as success with no changes. An existing entry in another
            // status is replaced by the fresh clone further down.
            if (existing != null && existing.Status == StrategyStatus.Subscribed)
                return (true, "이미 구독 중입니다");

            // 같은 종목 다른 구독본 강등
            var sameCodeLocal = StrategyContext.AllStrategies.FirstOrDefault(
                s => s.StockCode == source.StockCode
                    && s.StrategyId != strategyId
                    && s.StrategyItemKind == StrategyKind.System
                    && (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));
            // Through this path, at most one system strategy per stock stays subscribed or
            // alert-fired. Any other one for the same stock is demoted to Published before the new
            // one is added.
            if (sameCodeLocal != null)
            {
                sameCodeLocal.Status = StrategyStatus.Published;
                sameCodeLocal.SubscribedAt = null;
            }

            // The subscribed copy is a clone, so the broadcast entry keeps its own status. Its
            // accepted and seen versions start at the broadcast version, and every slot's alert
            // timestamp is cleared.
            var item = StrategyStorageService.CloneStrategy(source);
            item.Status = StrategyStatus.Subscribed;
            item.SubscribedAt = DateTime.Now;
            item.AcceptedVersion = source.Version;
            item.LatestSeenVersion = source.Version;
            item.IsNew = false;
            item.StrategyItemKind = StrategyKind.System;
            foreach (var slot in item.BuySlots) slot.AlertFiredAt = null;
            foreach (var slot in item.StopLossSlots) slot.AlertFiredAt = null;
            foreach (var slot in item.TakeProfitSlots) slot.AlertFiredAt = null;
            foreach (var slot in item.SellUpSlots) slot.AlertFiredAt = null;
            foreach (var slot in item.SellDnSlots) slot.AlertFiredAt = null;

            // An old entry with the same id is removed before inserting, so the list never holds
            // it twice. The new item goes to the front.
            if (existing != null) StrategyContext.AllStrategies.Remove(existing);
            StrategyContext.AllStrategies.Insert(0, item);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            // The alert service is notified after saving, and only when a current instance exists.
            StrategyWatchAlertService.Current?.OnStrategySubscribed(item);

            return (true, $"{source.StockName} 전략 구독 완료");
        }

        /// <summary>전략 구독 해제</summary>
        internal (bool ok, string msg) DoUnsubscribeStrategy(Dictionary<string, object>? data)
        {
            var strategyId = GetString(data, "strategyId");
            if (string.IsNullOrEmpty(strategyId)) return (false, "strategyId required");

            if (_strategyOps != null)
            {
                // The service's result is passed through unchanged.
                var unsubRes = _strategyOps.UnsubscribeSystemStrategy(strategyId);
                return (unsubRes.Success, unsubRes.Message);
            }

            var localItem = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            if (localItem == null) return (false, "구독 중인 전략을 찾을 수 없습니다");

            // The alert service is told about the item before it leaves the list.
            StrategyWatchAlertService.Current?.OnStrategyUnsubscribed(localItem);
            StrategyContext.AllStrategies.Remove(localItem);

            var broadcastItem = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            // The broadcast copy, if still present, is reset to Published, with no subscription
            // time and no pending update.
            if (broadcastItem != null)
            {
                broadcastItem.Status = StrategyStatus.Published;
                broadcastItem.SubscribedAt = null;
                broadcastItem.HasPendingUpdate = false;
            }
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            return (true, $"{localItem.StockName} 전략 구독 해제");
        }

        /// <summary>PriceSlot → 모바일 전송용 객체</summary>
        internal static object ToSlotObject(PriceSlot slot)
        {
            // Produces an anonymous object with lower-case keys index, price and isMarket, which
            // the published-strategy payload uses for every slot list.
            return new { index = slot.Index, price = slot.Price, isMarket = slot.IsMarket };
        }
    }
}
