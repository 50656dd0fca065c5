/*
 * Bindable row for one held stock. The numeric and strategy fields go through SetProperty, so the
 * UI hears only about values that actually change. code and codename are plain auto-properties and
 * raise no notification when set. The lowercase names follow the broker response, while the
 * PascalCase properties at the end carry this app's own marks, such as the buy type and strategy
 * step text.
 */
using HtsClient.Enums;
using HtsClient.Helpers;

namespace HtsClient.Models.Account
{
    /// <summary>보유 종목 한 행 (필드명은 증권사 응답 이름을 따른다)</summary>
    public class MyBalance : ObservableObject
    {
        /// <summary>
        /// Backing fields for the notifying properties below; each setter writes exactly one of
        /// them.
        /// </summary>
        private double _hasCount, _avgPrice, _close, _diff, _rate, _profit, _profitRate, _profitMoney, _useMoney;
        private bool _byStrategy, _hasPendingUpdate, _isNxtUnsupported, _isSystemSubscribed;
        private StockBuyType _stockBuyType;
        private string _strategyStepText = string.Empty;

        public string code { get; set; } = string.Empty;
        public string codename { get; set; } = string.Empty;
        /// <summary>보유 수량</summary>
        public double hasCount { get => _hasCount; set => SetProperty(ref _hasCount, value); }
        /// <summary>평균 단가</summary>
        public double avgPrice { get => _avgPrice; set => SetProperty(ref _avgPrice, value); }
        /// <summary>현재가</summary>
        public double close { get => _close; set => SetProperty(ref _close, value); }
        /// <summary>전일 대비</summary>
        public double diff { get => _diff; set => SetProperty(ref _diff, value); }
        /// <summary>등락률</summary>
        public double rate { get => _rate; set => SetProperty(ref _rate, value); }
        /// <summary>평가 손익</summary>
        public double profit { get => _profit; set => SetProperty(ref _profit, value); }
        /// <summary>수익률</summary>
        public double profitRate { get => _profitRate; set => SetProperty(ref _profitRate, value); }
        /// <summary>평가 금액 (현재가 × 수량)</summary>
        public double profitMoney { get => _profitMoney; set => SetProperty(ref _profitMoney, value); }
        /// <summary>매입 금액</summary>
        public double useMoney { get => _useMoney; set => SetProperty(ref _useMoney, value); }

        /// <summary>
        /// App-side flags, not broker fields. _stockBuyType starts as StockBuyType.None and the
        /// step text as an empty string.
        /// </summary>
        public bool byStrategy { get => _byStrategy; set => SetProperty(ref _byStrategy, value); }
        public StockBuyType StockBuyType { get => _stockBuyType; set => SetProperty(ref _stockBuyType, value); }
        public string StrategyStepText { get => _strategyStepText; set => SetProperty(ref _strategyStepText, value); }
        public bool HasPendingUpdate { get => _hasPendingUpdate; set => SetProperty(ref _hasPendingUpdate, value); }
        public bool IsNxtUnsupported { get => _isNxtUnsupported; set => SetProperty(ref _isNxtUnsupported, value); }
        public bool IsSystemSubscribed { get => _isSystemSubscribed; set => SetProperty(ref _isSystemSubscribed, value); }
    }
}
