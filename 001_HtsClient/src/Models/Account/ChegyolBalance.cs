/*
 * Plain row model with no change notification, holding only the order number and the stock code.
 */
namespace HtsClient.Models.Account
{
    /// <summary>당일 체결 한 행</summary>
    public class ChegyolBalance
    {
        public string orderNo { get; set; } = string.Empty;
        public string code { get; set; } = string.Empty;
    }
}
