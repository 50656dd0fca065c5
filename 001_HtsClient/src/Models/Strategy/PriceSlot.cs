/*
 * Bindable price slot setting whose price and market flag can be frozen by locking. Lock changes
 * refresh IsEditable, and market changes refresh IsNotMarket.
 */
using HtsClient.Helpers;

namespace HtsClient.Models.Strategy
{
    /// <summary>
    /// 호가 슬롯 설정 모델.
    /// 잠금(IsLocked) 상태에서는 IsMarket·Price 변경이 무시됨.
    /// </summary>
    public class PriceSlot : ObservableObject
    {
        private int    _index;
        private bool   _isMarket;
        private double _price;
        private bool   _isLocked;

        public int    Index    { get => _index;    set => SetProperty(ref _index, value); }
        /// <summary>
        /// While locked, the whole setter is skipped, including the IsNotMarket notice. When
        /// unlocked, that notice is raised even if the value did not change.
        /// </summary>
        public bool   IsMarket { get => _isMarket; set { if (!_isLocked) { SetProperty(ref _isMarket, value); OnPropertyChanged(nameof(IsNotMarket)); } } }
        public bool   IsNotMarket => !_isMarket;
        public double Price    { get => _price;    set { if (!_isLocked) SetProperty(ref _price, value); } }

        private string _status = "대기";
        public string Status { get => _status; set => SetProperty(ref _status, value); }
        public bool   IsLocked
        {
            get => _isLocked;
            set { SetProperty(ref _isLocked, value); OnPropertyChanged(nameof(IsEditable)); }
        }
        public bool   IsEditable => !_isLocked;

        /// <summary>
        /// These are plain auto properties, so setting AlertFiredAt or PercentSign raises no change
        /// notice.
        /// </summary>
        public DateTime? AlertFiredAt { get; set; }  // 마지막 발동 시각
        public int     PercentSign { get; set; }     // -1=하강(매입), 1=상승(매도), 0=예외
    }
}
