using RenlaTix.Shared.Contracts;

namespace HtsClient.Operations
{
    /// <summary>
    /// 주문 operation 계약 (데스크톱 주문 화면과 모바일 명령이 함께 사용).
    /// </summary>
    public interface IOrderOperations
    {
        OperationResult ManualBuy(ManualOrderRequest req);
        OperationResult ManualSell(ManualOrderRequest req);
        OperationResult CancelOrder(CancelOrderRequest req);
        OperationResult CorrectOrder(CorrectOrderRequest req);
        OperationResult LiquidateHolding(LiquidateRequest req);
    }
}
