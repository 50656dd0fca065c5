/*
 * Holds one executed-trade row for data binding and notifies on every assignment. PriceText is
 * rebuilt from the price and the overseas flag on each read, so both setters also raise PriceText.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HtsClient.Models.Hoga
{
    /// <summary>체결내역 1행 Row 뷰모델</summary>
    public class TradeRowModel : INotifyPropertyChanged
    {
        private double _price;
        private double _quantity;
        private bool   _isUp;
        private bool  _isOverseas;

        /// <summary>체결가</summary>
        public double Price
        {
            get => _price;
            set { _price = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceText)); }
        }

        public double Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(); }
        }

        /// <summary>상승 체결 여부</summary>
        public bool IsUp
        {
            get => _isUp;
            // Stored as given; nothing in this class derives it from Price.
            set { _isUp = value; OnPropertyChanged(); }
        }

        /// <summary>해외종목 여부</summary>
        public bool IsOverseas
        {
            get => _isOverseas;
            set { _isOverseas = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceText)); }
        }

        /// <summary>
        /// An overseas price of 3.2 reads "$3.2000", and a domestic 51200 reads "51,200". Unlike
        /// AskBidRowModel, zero shows as "0" or "$0.0000" rather than "-".
        /// </summary>
        public string PriceText => _isOverseas
            ? "$" + _price.ToString("#,0.0000")
            : _price.ToString("#,0.##");

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name when no argument is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
