/*
 * Row for one open order. Only orderNo and micheCount notify on change, so later changes to the
 * other fields are not pushed to bound views.
 */
using HtsClient.Helpers;

namespace HtsClient.Models.Account
{
    /// <summary>미체결 주문 한 행</summary>
    public class NoChegyolBalance : ObservableObject
    {
        private long _micheCount;
        private string _orderNo = string.Empty;

        public string orderNo { get => _orderNo; set => SetProperty(ref _orderNo, value); }
        public string code { get; set; } = string.Empty;
        public string codename { get; set; } = string.Empty;
        /// <summary>1 = 매도, 2 = 매수</summary>
        public int bidask { get; set; }
        public double orderPrice { get; set; }
        public long orderCount { get; set; }
        /// <summary>미체결 수량</summary>
        public long micheCount { get => _micheCount; set => SetProperty(ref _micheCount, value); }
        public bool credit { get; set; }
    }
}
