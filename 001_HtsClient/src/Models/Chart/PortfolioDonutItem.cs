/*
 * Holds one slice of a portfolio donut chart: a title, colour and value that raise change
 * notifications, plus a display text and brush derived from them. Setting Color also signals Fill,
 * and setting Value also signals DisplayValue.
 */
using System.Windows.Media;
using HtsClient.Helpers;

namespace HtsClient.Models.Chart
{
    public class PortfolioDonutItem : ObservableObject
    {
        private string _title = null!;
        private Color _color;
        private double _value;

        public string Title { get => _title; set { if (_title == value) return; _title = value; OnPropertyChanged(nameof(Title)); } }
        public Color Color { get => _color; set { if (_color == value) return; _color = value; OnPropertyChanged(nameof(Color)); OnPropertyChanged(nameof(Fill)); } }
        public bool IsUSA { get; set; } = false;

        public double Value
        {
            get => _value;
            set { if (_value.Equals(value)) return; _value = value; OnPropertyChanged(nameof(Value)); OnPropertyChanged(nameof(DisplayValue)); }
        }

        /// <summary>
        /// IsUSA raises no notification, so it must be set before Value is shown; 1234.56 reads
        /// "$1,234.5600" when true and "1,235" otherwise, with comma grouping.
        /// </summary>
        public string DisplayValue => IsUSA ? $"${Value:N4}" : $"{Value:N0}";

        public SolidColorBrush Fill => new SolidColorBrush(_color);
    }
}
