/*
 * Holds the current-price summary for one stock and notifies bound views on every assignment.
 * Seven read-only text properties format prices on each read through Fmt. Fmt's style depends on
 * whether StockCode contains a letter. Setting StockCode therefore re-raises all seven text
 * properties through NotifyDisplayProperties. Each price setter re-raises only its own text
 * property.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace HtsClient.Models.Hoga
{
    /// <summary>
    /// 종목 현재가 정보.
    /// </summary>
    public class StockSummaryModel : INotifyPropertyChanged
    {
        // ── 종목 기본 ──────────────────────────────────────
        private string _stockCode    = "";
        private string _stockName    = "";
        private double _currentPrice;
        private double _compare;        // 전일대비
        private double _rate;
        private double _upperLimit;
        private double _openPrice;
        private double _highPrice;
        private double _lowPrice;
        private double _lowerLimit;
        private double _totalAskQty;    // 전체매도수량
        private double _totalBidQty;    // 전체매수수량
        private double _totalAskChange; // 전체매도대비
        private double _totalBidChange; // 전체매수대비
        private string _serverTime   = "";
        private double _previousClose;

        /// <summary>
        /// A code counts as overseas if any character is a letter: "123456" is domestic and "ABC"
        /// is overseas. An empty code has no letters, so it is domestic.
        /// </summary>
        private bool IsOverseas => _stockCode.Any(char.IsLetter);

        /// <summary>국내: #,0.## / 해외: $#,0.0000</summary>
        private string Fmt(double p) => IsOverseas
            ? "$" + p.ToString("#,0.0000")
            : p.ToString("#,0.##");

        /// <summary>
        /// Changing the code can flip IsOverseas and with it every formatted price, so all text
        /// properties are re-raised here. With a letter code, 12.5 formats as "$12.5000"; otherwise
        /// 70000 formats as "70,000" and 12.5 as "12.5".
        /// </summary>
        public string StockCode   { get => _stockCode;   set { _stockCode = value;   OnPropertyChanged(); NotifyDisplayProperties(); } }
        public string StockName   { get => _stockName;   set { _stockName = value;   OnPropertyChanged(); } }
        public double CurrentPrice{ get => _currentPrice;set { _currentPrice = value; OnPropertyChanged(); OnPropertyChanged(nameof(CurrentPriceText)); } }
        /// <summary>
        /// CompareText goes through Fmt, so a negative change keeps its sign: -1500 reads "-1,500",
        /// or "$-1.5000" for -1.5 on an overseas code.
        /// </summary>
        public double Compare     { get => _compare;      set { _compare = value;      OnPropertyChanged(); OnPropertyChanged(nameof(CompareText)); } }
        /// <summary>
        /// Rate has no text counterpart and is not part of NotifyDisplayProperties.
        /// </summary>
        public double Rate        { get => _rate;         set { _rate = value;         OnPropertyChanged(); } }
        public double UpperLimit  { get => _upperLimit;   set { _upperLimit = value;   OnPropertyChanged(); OnPropertyChanged(nameof(UpperLimitText)); } }
        public double OpenPrice   { get => _openPrice;    set { _openPrice = value;    OnPropertyChanged(); OnPropertyChanged(nameof(OpenPriceText)); } }
        public double HighPrice   { get => _highPrice;    set { _highPrice = value;    OnPropertyChanged(); OnPropertyChanged(nameof(HighPriceText)); } }
        public double LowPrice    { get => _lowPrice;     set { _lowPrice = value;     OnPropertyChanged(); OnPropertyChanged(nameof(LowPriceText)); } }
        public double LowerLimit  { get => _lowerLimit;   set { _lowerLimit = value;   OnPropertyChanged(); OnPropertyChanged(nameof(LowerLimitText)); } }

        /// <summary>전체매도수량</summary>
        public double TotalAskQty  { get => _totalAskQty;   set { _totalAskQty = value;   OnPropertyChanged(); } }
        /// <summary>전체매수수량</summary>
        public double TotalBidQty  { get => _totalBidQty;   set { _totalBidQty = value;   OnPropertyChanged(); } }
        /// <summary>전체매도대비</summary>
        public double TotalAskChange { get => _totalAskChange; set { _totalAskChange = value; OnPropertyChanged(); } }
        /// <summary>전체매수대비</summary>
        public double TotalBidChange { get => _totalBidChange; set { _totalBidChange = value; OnPropertyChanged(); } }

        /// <summary>
        /// Kept as the string given, with no parsing.
        /// </summary>
        public string ServerTime   { get => _serverTime;    set { _serverTime = value;    OnPropertyChanged(); } }
        /// <summary>
        /// PreviousClose has no formatted text form in this class.
        /// </summary>
        public double PreviousClose { get => _previousClose; set { _previousClose = value; OnPropertyChanged(); } }

        /// <summary>
        /// Unlike the row models, a zero price is not shown as "-": Fmt turns 0 into "0", or
        /// "$0.0000" for an overseas code.
        /// </summary>
        public string CurrentPriceText => Fmt(_currentPrice);
        public string CompareText       => Fmt(_compare);
        public string UpperLimitText    => Fmt(_upperLimit);
        public string OpenPriceText     => Fmt(_openPrice);
        public string HighPriceText     => Fmt(_highPrice);
        public string LowPriceText      => Fmt(_lowPrice);
        public string LowerLimitText    => Fmt(_lowerLimit);

        /// <summary>
        /// Lists every text property that depends on IsOverseas. A new formatted property must be
        /// added here to refresh when StockCode changes.
        /// </summary>
        private void NotifyDisplayProperties()
        {
            OnPropertyChanged(nameof(CurrentPriceText));
            OnPropertyChanged(nameof(CompareText));
            OnPropertyChanged(nameof(UpperLimitText));
            OnPropertyChanged(nameof(OpenPriceText));
            OnPropertyChanged(nameof(HighPriceText));
            OnPropertyChanged(nameof(LowPriceText));
            OnPropertyChanged(nameof(LowerLimitText));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the setter's own name. Dependent names are passed explicitly
        /// with nameof.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
