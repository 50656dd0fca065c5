/*
 * Holds one order event (stock, order and fill numbers, quantities, prices, side and account),
 * with fill, correction and cancel flags derived from its numbers.
 */
namespace HtsClient.Models.Order
{
    public class OrderNotification
    {
        public string StockCode { get; set; } = string.Empty;
        public string StockName { get; set; } = string.Empty;
        public string Gubun48Raw { get; set; } = string.Empty;
        public long OrderNo { get; set; }
        public long CheNo { get; set; }
        public long OrigOrderNo { get; set; }
        public long OrderQty { get; set; }
        public long CorQty { get; set; }
        public double ChePrice { get; set; }
        public long CheQty { get; set; }
        public long CheSumQty { get; set; }
        public string PriceText { get; set; } = string.Empty;
        public double OrderPrice { get; set; }
        public bool IsBuy { get; set; }
        public string AccountNo { get; set; } = string.Empty;
        /// <summary>
        /// The default 1 matches neither the correction value 2 nor the cancel value 3.
        /// </summary>
        public int ModCan { get; set; } = 1;

        /// <summary>
        /// Both a fill number and a fill quantity must be above zero; an event with CheNo 0 is not
        /// a fill.
        /// </summary>
        public bool IsFill => CheNo > 0 && CheQty > 0;
        public bool IsCorrection => ModCan == 2;
        public bool IsCancel => ModCan == 3;
    }
}
