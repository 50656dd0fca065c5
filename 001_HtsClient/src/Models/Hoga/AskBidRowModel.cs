/*
 * Holds one price level of a quote ladder row for data binding, raising PropertyChanged on every
 * assignment, even when the value is unchanged. PriceText is not stored but rebuilt from the price
 * and the overseas flag on each read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HtsClient.Models.Hoga
{
    /// <summary>호가 1행 Row 뷰모델</summary>
    public class AskBidRowModel : INotifyPropertyChanged
    {
        private double _change;
        private double _qty;
        private double _price;
        private double _barRatio;
        private bool   _isCurrentPrice;
        private bool   _isOverseas;

        public double Change
        {
            get => _change;
            set { _change = value; OnPropertyChanged(); }
        }

        public double Qty
        {
            get => _qty;
            set { _qty = value; OnPropertyChanged(); }
        }

        public double Price
        {
            get => _price;
            // Also raises PriceText, because its string is computed from this field.
            set { _price = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceText)); }
        }

        /// <summary>미니바 비율</summary>
        public double BarRatio
        {
            get => _barRatio;
            set { _barRatio = value; OnPropertyChanged(); }
        }

        /// <summary>현재가 행 여부</summary>
        public bool IsCurrentPrice
        {
            get => _isCurrentPrice;
            set { _isCurrentPrice = value; OnPropertyChanged(); }
        }

        /// <summary>해외종목 여부</summary>
        public bool IsOverseas
        {
            get => _isOverseas;
            // Raises PriceText because the flag picks the format: 1234.5 reads "$1,234.5000" when
            // true and "1,234.5" when false, while a zero price reads "-" either way.
            set { _isOverseas = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceText)); }
        }

        /// <summary>표시용 가격 문자열 ("$0.0000" or 천단위 포맷)</summary>
        public string PriceText => _price == 0 ? "-"
            : _isOverseas ? "$" + _price.ToString("#,0.0000") : _price.ToString("#,0.##");

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so derived names such as
        /// PriceText must be passed explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
