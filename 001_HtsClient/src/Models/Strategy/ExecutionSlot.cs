/*
 * Holds the state of one split-order slot of a strategy as a bindable object: its position, buy or
 * sell kind, fixed or market pricing, order number and fill details. Each setter goes through
 * SetProperty so views see changes. The Status setter also raises the read-only flags and label
 * derived from it. JsonIgnore keeps those derived values out of serialized output, so only the
 * backing state is written. FromPriceSlot turns a configured PriceSlot into a fresh Waiting slot.
 */
using HtsClient.Enums;
using HtsClient.Helpers;
using System.Text.Json.Serialization;

namespace HtsClient.Models.Strategy
{
    public class ExecutionSlot : ObservableObject
    {
        private int _index;
        private SplitType _splitType = SplitType.BuySplit;
        private SplitValueType _valueType = SplitValueType.Price;
        private double _price;
        private SplitStatus _status;
        private int _quantity;
        private double _filledPrice;
        private DateTime? _filledAt;
        private string _orderNo = string.Empty;

        public int Index { get => _index; set => SetProperty(ref _index, value); }
        public SplitType SplitType { get => _splitType; set => SetProperty(ref _splitType, value); }
        public SplitValueType ValueType
        {
            get => _valueType;
            // Views bound to Price are told to refresh when the pricing mode switches, even though
            // the stored price itself is unchanged.
            set { if (SetProperty(ref _valueType, value)) OnPropertyChanged(nameof(Price)); }
        }
        public double Price
        {
            get => _price;
            set { if (SetProperty(ref _price, value)) OnPropertyChanged(nameof(Price)); }
        }
        public SplitStatus Status
        {
            get => _status;
            // StatusText, IsFilled and IsOrderedOrFilled are computed from Status, so all are
            // re-raised whenever it changes.
            set { if (SetProperty(ref _status, value)) { OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(IsFilled)); OnPropertyChanged(nameof(IsOrderedOrFilled)); } }
        }
        public int Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }
        public double FilledPrice { get => _filledPrice; set => SetProperty(ref _filledPrice, value); }
        public DateTime? FilledAt { get => _filledAt; set => SetProperty(ref _filledAt, value); }
        public string OrderNo { get => _orderNo; set => SetProperty(ref _orderNo, value); }

        /// <summary>
        /// IsFilled accepts only Filled, while IsOrderedOrFilled also accepts Ordered, so a slot
        /// with an accepted but unfilled order counts there too.
        /// </summary>
        [JsonIgnore]
        public bool IsFilled => Status == SplitStatus.Filled;
        [JsonIgnore]
        public bool IsOrderedOrFilled => Status == SplitStatus.Ordered || Status == SplitStatus.Filled;
        [JsonIgnore]
        public string StatusText => Status switch
        {
            SplitStatus.Waiting  => "대기",
            SplitStatus.Watching => "감시중",
            SplitStatus.Ordered  => "주문접수",
            SplitStatus.Filled   => "체결",
            SplitStatus.Cancelled => "취소",
            _ => string.Empty
        };

        /// <summary>
        /// Builds a Waiting slot from a price slot. Index shifts down by one, so PriceSlot Index 1
        /// becomes 0. A market slot gets Market but still copies Price.
        /// </summary>
        public static ExecutionSlot FromPriceSlot(PriceSlot slot, SplitType splitType) => new()
        {
            Index = slot.Index - 1,
            SplitType = splitType,
            ValueType = slot.IsMarket ? SplitValueType.Market : SplitValueType.Price,
            Price = slot.Price,
            Status = SplitStatus.Waiting
        };
    }
}
