/*
 * Declares internal price actions keyed by stock code: turning price and Hoga subscriptions on or
 * off by a flag, and setting or removing a target-price alert.
 */
namespace HtsClient.Operations
{
    /// <summary>
    /// 시세 구독 operation 계약.
    /// </summary>
    internal interface IPriceOperations
    {
        OperationResult SubscribePrice(string stockCode, bool subscribe);
        OperationResult SubscribeHoga(string stockCode, bool subscribe);
        OperationResult SetWatchAlert(string stockCode, double targetPrice, string direction);
        OperationResult RemoveWatchAlert(string stockCode);
    }
}
