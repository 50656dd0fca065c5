using System.Collections.ObjectModel;
using HtsClient.Helpers;

namespace HtsClient.Models.Account
{
    /// <summary>계좌 잔고: 예수금, 평가 합계, 보유 종목 목록</summary>
    public class MyAccountBalance : ObservableObject
    {
        public ObservableCollection<MyBalance> MyBalances { get; } = new();

        /// <summary>예수금</summary>
        public double dpo { get; set; }
        /// <summary>D+2 예수금</summary>
        public double d2_dpo { get; set; }
        /// <summary>주문 가능 금액</summary>
        public double OrderableCash { get; set; }
        public double 총평가금액 { get; set; }
        public double 총평가손익 { get; set; }
        public double 총손익률 { get; set; }

        public double UsdCashBalance { get; set; }
        /// <summary>USD 잔고 (평가 포함)</summary>
        public double UsdBal2 { get; set; }
        public double UsdTotalEvalAmt { get; set; }
        public double UsdTotalBookAmt { get; set; }

        /// <summary>합계 표시 갱신</summary>
        public void NotifyAccountSummaryChanged() => OnPropertyChanged(string.Empty);
    }
}
