/*
 * Turns manual buy, sell, cancel, revise and liquidation requests into calls on a YuantaService
 * that comes from an injected factory. Each method first checks its request fields and that the
 * service exists, and returns a failed OperationResult without any broker call if a check fails.
 * It then runs the broker call through ExecuteOnUi, so the call executes on the UI dispatcher
 * thread. The broker's (success, message) pair becomes the returned result.
 */
using HtsClient.Globals;
using HtsClient.Models.Account;
using HtsClient.Services;
using RenlaTix.Shared.Contracts;
using System;
using System.Linq;

namespace HtsClient.Operations
{
    public class OrderOperations : OperationServiceBase, IOrderOperations
    {
        #region Yuanta 래퍼   
        private readonly System.Func<YuantaService> _getYuanta;
        public OrderOperations(System.Func<YuantaService> getYuanta) { _getYuanta = getYuanta; }
        /// <summary>
        /// Calls the factory on every access, so the null check and the later broker call each
        /// fetch the service separately.
        /// </summary>
        private YuantaService Yuanta => _getYuanta();
        #endregion

        public OperationResult ManualBuy(ManualOrderRequest req)
        {
            if (string.IsNullOrEmpty(req.StockCode)) return OperationResult.Fail("stockCode required");
            if (req.Quantity <= 0) return OperationResult.Fail("quantity required");
            if (Yuanta == null) return OperationResult.Fail("Yuanta API 미초기화");

            // Waits until the UI thread finishes the order call (or runs it inline when already
            // there), so the result carries the broker's own ok and msg.
            return ExecuteOnUi(() =>
            {
                AppLogger.Mobile($"[OrderOps.ManualBuy] code={req.StockCode} isMarket={req.IsMarket} price={req.Price} qty={req.Quantity}");
                var (ok, msg) = Yuanta.BuyStock(req.StockCode, req.IsMarket, req.Price, req.Quantity, "KRX");
                AppLogger.Mobile($"[OrderOps.ManualBuy] result success={ok} msg={msg}");
                return new OperationResult(ok, msg);
            });
        }

        public OperationResult ManualSell(ManualOrderRequest req)
        {
            if (string.IsNullOrEmpty(req.StockCode)) return OperationResult.Fail("stockCode required");
            if (req.Quantity <= 0) return OperationResult.Fail("quantity required");
            if (Yuanta == null) return OperationResult.Fail("Yuanta API 미초기화");

            return ExecuteOnUi(() =>
            {
                var (ok, msg) = Yuanta.SellStock(req.StockCode, req.IsMarket, req.Price, req.Quantity, "KRX");
                return new OperationResult(ok, msg);
            });
        }

        public OperationResult CancelOrder(CancelOrderRequest req)
        {
            if (string.IsNullOrEmpty(req.StockCode) || string.IsNullOrEmpty(req.OrderNo))
                return OperationResult.Fail("stockCode and orderNo required");
            if (Yuanta == null) return OperationResult.Fail("Yuanta API 미초기화");

            return ExecuteOnUi(() =>
            {
                // Only the stock code and order number are validated. The price is passed as 0,
                // and req.Quantity goes through as given.
                var (ok, msg) = Yuanta.CancelOrder(req.StockCode, req.OrderNo, 0d, req.Quantity);
                return new OperationResult(ok, msg);
            });
        }

        public OperationResult CorrectOrder(CorrectOrderRequest req)
        {
            if (string.IsNullOrEmpty(req.StockCode) || string.IsNullOrEmpty(req.OrderNo))
                return OperationResult.Fail("종목코드와 주문번호가 필요합니다");
            // Fails only when both values are non-positive. For example, NewPrice 0 with
            // NewQuantity 5 passes here and below becomes a market-price revision of 5.
            if (req.NewPrice <= 0 && req.NewQuantity <= 0)
                return OperationResult.Fail("새 가격 또는 수량을 입력해주세요");
            if (Yuanta == null) return OperationResult.Fail("Yuanta API 미초기화");

            return ExecuteOnUi(() =>
            {
                // 새 가격이 0 이하면 시장가로 정정.
                var (ok, msg) = Yuanta.ReviseOrder(req.StockCode, req.OrderNo,
                    req.NewPrice <= 0, req.NewPrice, req.NewQuantity, "KRX");
                return new OperationResult(ok, msg);
            });
        }

        public OperationResult LiquidateHolding(LiquidateRequest req)
        {
            if (string.IsNullOrEmpty(req.StockCode)) return OperationResult.Fail("stockCode required");
            if (Yuanta == null) return OperationResult.Fail("Yuanta API 미초기화");

            return ExecuteOnUi(() =>
            {
                // Reads the cached balance inside the UI call. The first holding whose code
                // matches is used, and a missing one fails without a broker call.
                var holding = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(h => h.code == req.StockCode);
                if (holding == null) return OperationResult.Fail("보유종목 없음");
                // Sells the holding's full hasCount at market (flag true, price 0). The quantity
                // comes from the holding, not from the request.
                var (ok, msg) = Yuanta.SellStock(req.StockCode, true, 0d, holding.hasCount, "KRX");
                return new OperationResult(ok, msg);
            });
        }
    }
}
