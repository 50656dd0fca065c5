/*
 * A watchlist row model that holds one symbol's quote fields (price, change, rate, volume) and the
 * user's buy price and quantity. When a backing value changes, each setter raises change notices
 * for the display strings that depend on it. Price, change and rate updates also turn on a flash
 * flag, which a UI-dispatcher callback turns off after 500 ms. Buy-info changes also call the
 * OnBuyInfoChanged callback. Whether the code contains letters decides between dollar formatting
 * with decimals and whole-number formatting.
 */
using System;
using System.Linq;
using HtsClient.Helpers;

namespace HtsClient.ViewModels
{
    public class WatchlistDisplayItem : ObservableObject
    {
        private double _currentPrice;
        private double _diff;
        private double _rate;
        private long _volume;
        private bool _isHolding;
        private bool _hasStrategy;
        private double _buyPrice;
        private long _buyQty;
        private bool _isNxtUnsupported;
        
        public DateTime AddedAt { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double CurrentPrice 
        { 
            get => _currentPrice; 
            set
            {
                // Dependent texts and the flash only fire when SetProperty reports a change, so
                // setting the same price again does not make the cell flash.
                if (SetProperty(ref _currentPrice, value))
                {
                    OnPropertyChanged(nameof(CurrentPriceDisplay));
                    OnPropertyChanged(nameof(ProfitLossText));
                    OnPropertyChanged(nameof(ProfitLoss));
                    OnPropertyChanged(nameof(MyReturnRateText));
                    FlashCell(nameof(PriceFlash), ref _priceFlash);
                }
            }
        }

        public double Diff
        {
            get => _diff;
            set
            {
                if (SetProperty(ref _diff, value))
                {
                    OnPropertyChanged(nameof(DiffText));
                    OnPropertyChanged(nameof(CurrentPriceDisplay));
                    FlashCell(nameof(DiffFlash), ref _diffFlash);
                }
            }
        }

        public double Rate
        {
            get => _rate;
            set
            {
                if (SetProperty(ref _rate, value))
                {
                    OnPropertyChanged(nameof(RateText));
                    FlashCell(nameof(RateFlash), ref _rateFlash);
                }
            }
        }

        public long Volume { get => _volume; set => SetProperty(ref _volume, value); }
        public bool IsHolding { get => _isHolding; set => SetProperty(ref _isHolding, value); }
        public bool HasStrategy { get => _hasStrategy; set => SetProperty(ref _hasStrategy, value); }
        /// <summary>
        /// This runs after the notices in the BuyPrice and BuyQty setters. If it is null, nothing
        /// outside the row is told.
        /// </summary>
        public Action? OnBuyInfoChanged { get; set; }

        public double BuyPrice
        {
            get => _buyPrice;
            set
            {
                if (SetProperty(ref _buyPrice, value))
                {
                    OnPropertyChanged(nameof(BuyPriceText));
                    OnPropertyChanged(nameof(ProfitLossText));
                    OnPropertyChanged(nameof(ProfitLoss));
                    OnPropertyChanged(nameof(MyReturnRateText));
                    // The callback runs only after every dependent text has been notified, so it
                    // sees the new values.
                    OnBuyInfoChanged?.Invoke();
                }
            }
        }

        public long BuyQty
        {
            get => _buyQty;
            set
            {
                if (SetProperty(ref _buyQty, value))
                {
                    OnPropertyChanged(nameof(BuyQtyText));
                    OnPropertyChanged(nameof(ProfitLossText));
                    OnPropertyChanged(nameof(ProfitLoss));
                    OnBuyInfoChanged?.Invoke();
                }
            }
        }

        // 화면 표시용
        public string BuyPriceText => _buyPrice > 0 ? _buyPrice.ToString("#,0") : "-";
        public string BuyQtyText => _buyQty > 0 ? _buyQty.ToString("#,0") : "-";

        /// <summary>
        /// Both buy fields must be positive. For example, buy 10,000 with qty 3 and a current price
        /// of 10,500 gives (10,500 − 10,000) × 3 = 1,500. If either field is missing, the result is
        /// 0.
        /// </summary>
        public double ProfitLoss => (_buyPrice > 0 && _buyQty > 0) ? (_currentPrice - _buyPrice) * _buyQty : 0;

        public string ProfitLossText
        {
            get
            {
                // The guard is the same as in ProfitLoss, but the text shows "-" instead of 0.
                if (_buyPrice <= 0 || _buyQty <= 0) return "-";
                var pl = (_currentPrice - _buyPrice) * _buyQty;
                var text = pl.ToString(IsOverseas ? "#,0.00" : "#,0"); // 해외는 센트까지
                // A zero result counts as non-negative and gets a "+", for example "+0".
                return pl >= 0 ? "+" + text : text;
            }
        }

        public string MyReturnRateText
        {
            get
            {
                // Quantity is not needed here. For example, buy 10,000 and current 9,500 gives
                // (9,500 − 10,000) / 10,000 × 100 = -5.00%.
                if (_buyPrice <= 0) return "-";
                var rate = (_currentPrice - _buyPrice) / _buyPrice * 100;
                return rate >= 0 ? $"+{rate:F2}%" : $"{rate:F2}%";
            }
        }

        /// <summary>
        /// Any letter anywhere in the code makes it overseas. For example, "123456" is domestic and
        /// "ABC" is overseas.
        /// </summary>
        private bool IsOverseas => Code.Any(char.IsLetter);

        public bool IsNxtUnsupported 
        { 
            get => _isNxtUnsupported; 
            set
            {
                if (SetProperty(ref _isNxtUnsupported, value))
                {
                    OnPropertyChanged(nameof(CurrentPriceDisplay));
                    OnPropertyChanged(nameof(DiffText));
                    OnPropertyChanged(nameof(RateText));
                }
            }
        }

        // 화면 표시용 속성 (숫자에 콤마 추가)
        public string CurrentPriceDisplay => _isNxtUnsupported ? "NXT 불가" : (IsOverseas ? $"${_currentPrice:#,0.0000}" : $"{_currentPrice:#,0}");
        /// <summary>
        /// The sign picks the arrow, and the absolute value is printed after it. A zero change
        /// shows no arrow.
        /// </summary>
        public string DiffText => _isNxtUnsupported ? "-" : (IsOverseas ? (Diff > 0 ? $"▲ ${Diff:#,0.0000}" : (Diff < 0 ? $"▼ ${Math.Abs(Diff):#,0.0000}" : $"${Diff:#,0.0000}")) : (Diff > 0 ? $"▲ {Diff:N0}" : (Diff < 0 ? $"▼ {Math.Abs(Diff):N0}" : $"{Diff:N0}")));
        /// <summary>
        /// Like ProfitLossText, a rate of exactly 0 is shown as "+0.00%".
        /// </summary>
        public string RateText => _isNxtUnsupported ? "-" : (Rate >= 0 ? $"+{Rate:F2}%" : $"{Rate:F2}%");

        // 배경 반짝임 (Flash) 상태
        private bool _priceFlash;
        public bool PriceFlash
        {
            get => _priceFlash;
            // The private setter notifies only on an actual change. Only the delayed reset in
            // FlashCell uses it.
            private set { if (_priceFlash != value) { _priceFlash = value; OnPropertyChanged(nameof(PriceFlash)); } }
        }

        private bool _diffFlash;
        public bool DiffFlash
        {
            get => _diffFlash;
            private set { if (_diffFlash != value) { _diffFlash = value; OnPropertyChanged(nameof(DiffFlash)); } }
        }

        private bool _rateFlash;
        public bool RateFlash
        {
            get => _rateFlash;
            private set { if (_rateFlash != value) { _rateFlash = value; OnPropertyChanged(nameof(RateFlash)); } }
        }

        // 지정된 시간(0.5초) 동안 반짝임 상태를 켰다가 다시 끄는 처리
        private void FlashCell(string propertyName, ref bool field)
        {
            // While a flash is on, later updates neither restart nor lengthen it, so a cell
            // flashes at most once per 500 ms.
            if (field) return; // 이미 반짝이는 중이면 무시
            
            field = true;
            OnPropertyChanged(propertyName);
            
            // A ref parameter cannot be captured in a lambda, so the delayed reset maps the name
            // back to the matching private setter.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                await System.Threading.Tasks.Task.Delay(500); // 0.5초 동안 유지
                switch (propertyName)
                {
                    case nameof(PriceFlash): PriceFlash = false; break;
                    case nameof(DiffFlash): DiffFlash = false; break;
                    case nameof(RateFlash): RateFlash = false; break;
                }
            });
        }
    }
}
