/*
 * Represents one price row of an order panel: label, market flag and accent brush are fixed at
 * creation, while price, staged price, modified flag, placeholder flag and status raise change
 * notifications. A new price is staged in PendingPrice and compared with Price, and both setters
 * also signal HasPriceChange so a view can mark the row.
 */
using System.Windows.Media;
using HtsClient.Enums;
using HtsClient.Helpers;

namespace HtsClient.Models.Order
{
    public class OrderLevelItem : ObservableObject
    {
        private double _price;
        private double _pendingPrice;
        private bool _isModified;
        private bool _isPlaceholder;
        private OrderStatus _status;

        public string Label { get; init; } = string.Empty;

        public double Price
        {
            get => _price;
            set
            {
                if (_price.Equals(value)) return;
                _price = value;
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(HasPriceChange));
            }
        }

        public bool IsMarket { get; init; }

        public double PendingPrice
        {
            get => _pendingPrice;
            set
            {
                if (_pendingPrice.Equals(value)) return;
                _pendingPrice = value;
                OnPropertyChanged(nameof(PendingPrice));
                OnPropertyChanged(nameof(PendingPrice));
                OnPropertyChanged(nameof(HasPriceChange));
            }
        }

        /// <summary>
        /// A pending price of 0 means nothing is staged: with Price 1000, PendingPrice 0 or 1000
        /// gives false and 1050 gives true.
        /// </summary>
        public bool HasPriceChange => _pendingPrice != 0 && !_pendingPrice.Equals(_price);

        public bool IsModified
        {
            get => _isModified;
            set
            {
                if (_isModified == value) return;
                _isModified = value;
                OnPropertyChanged(nameof(IsModified));
            }
        }

        public bool IsPlaceholder
        {
            get => _isPlaceholder;
            set
            {
                if (_isPlaceholder == value) return;
                _isPlaceholder = value;
                OnPropertyChanged(nameof(IsPlaceholder));
                // Price is signalled as well, so bindings on Price re-read it when the placeholder
                // flag flips even though the value is unchanged.
                OnPropertyChanged(nameof(Price));
            }
        }

        public OrderStatus Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public SolidColorBrush AccentBrush { get; init; } =
            new SolidColorBrush(Colors.Gray);
    }
}
