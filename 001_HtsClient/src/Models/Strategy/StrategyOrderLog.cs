/*
 * Records one executed order for a strategy log, with time, stock, side, market flag, price,
 * quantity, source and profit fields that raise change notifications. Display texts are derived
 * from these values and left out of JSON output; the IsBuy setter signals BidAskText, while
 * Message is not signalled by any setter.
 */
using System.Text.Json.Serialization;
using HtsClient.Helpers;

namespace HtsClient.Models.Strategy
{
    public class StrategyOrderLog : ObservableObject
    {
        private DateTime _time;
        private string _stockCode = string.Empty;
        private string _stockName = string.Empty;
        private bool _isBuy;
        private bool _isMarket;
        private double _price;
        private int _quantity;
        private bool _byStrategy;
        private string _description = string.Empty;
        private double _profit;
        private double _profitRate;

        public DateTime Time { get => _time; set => SetProperty(ref _time, value); }
        public string StockCode { get => _stockCode; set => SetProperty(ref _stockCode, value); }
        public string StockName { get => _stockName; set => SetProperty(ref _stockName, value); }

        public bool IsBuy { get => _isBuy; set { if (SetProperty(ref _isBuy, value)) OnPropertyChanged(nameof(BidAskText)); } }
        public bool IsMarket { get => _isMarket; set => SetProperty(ref _isMarket, value); }
        public double Price { get => _price; set => SetProperty(ref _price, value); }
        public int Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }
        public bool ByStrategy { get => _byStrategy; set => SetProperty(ref _byStrategy, value); }
        public string Description { get => _description; set => SetProperty(ref _description, value); }
        public double Profit { get => _profit; set => SetProperty(ref _profit, value); }
        public double ProfitRate { get => _profitRate; set => SetProperty(ref _profitRate, value); }

        [JsonIgnore] public string BidAskText => IsBuy ? "매수" : "매도";
        [JsonIgnore] public string TimeText => Time.ToString("HH:mm:ss");

        /// <summary>
        /// A code containing any letter counts as overseas: "AAPL" is overseas, while "123456" and
        /// an empty code are not.
        /// </summary>
        [JsonIgnore]
        private bool IsOverseas =>
            StockCode.Length > 0 && StockCode.Any(char.IsLetter);

        /// <summary>
        /// Overseas codes show dollars with four decimals, others whole won: code "AAPL", price
        /// 189.5, quantity 10, a buy, by hand gives "name(AAPL) $189.5000/10주 매수 체결(수동)", while
        /// price 12500 on a numeric code gives "12,500원".
        /// </summary>
        [JsonIgnore]
        public string Message => IsOverseas
            ? $"{StockName}({StockCode}) ${Price:#,0.0000}/{Quantity}주 {BidAskText} 체결({(ByStrategy ? "전략" : "수동")})"
            : $"{StockName}({StockCode}) {Price:#,0}원/{Quantity}주 {BidAskText} 체결({(ByStrategy ? "전략" : "수동")})";
    }
}
