/*
 * Models one trading strategy on a single stock as a bindable object: identity, phase, money
 * allocated and spent in won or dollars, five lists of execution slots, live prices and expiry.
 * Status labels and progress counters are computed on each read from Step and the slots. They are
 * marked JsonIgnore, so only stored state is serialized. Step changes raise their dependent labels
 * automatically, but slot changes do not reach the counters on their own, so NotifyProgress must
 * be called after updating slots.
 */
using HtsClient.Enums;
using HtsClient.Helpers;
using HtsClient.ViewModels;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace HtsClient.Models.Strategy
{
    public class StrategyExecution : ObservableObject
    {
        /// <summary>
        /// This is a plain auto property, so changing it raises no change notice, unlike the other
        /// identity fields.
        /// </summary>
        public string StrategyId { get; set; } = string.Empty;
        private string _stockCode = string.Empty;
        private MarketType _market;
        private string _stockName = string.Empty;
        private StrategyKind _kind = StrategyKind.None;
        private StrategyStep _step;
        private StrategyMethod _method = StrategyMethod.PriceWatch;
        private StrategyBidAsk _bidAsk = StrategyBidAsk.NewAsk;
        private long _allocatedMoneyKrw;
        private double _allocatedMoneyUsd;
        private long _usedMoneyKrw;
        private double _usedMoneyUsd;
        // 전략 진입 시점에 이미 보유하고 있던 수량.
        private int _initialHoldingQty;

        public string StockCode { get => _stockCode; set => SetProperty(ref _stockCode, value); }
        public MarketType Market { get => _market; set => SetProperty(ref _market, value); }
        public string StockName { get => _stockName; set => SetProperty(ref _stockName, value); }
        public StrategyKind Kind { get => _kind; set => SetProperty(ref _kind, value); }
        public StrategyStep Step
        {
            get => _step;
            // Raises the three labels derived from Step; ProgressText is refreshed through
            // NotifyProgress instead.
            set { if (SetProperty(ref _step, value)) { OnPropertyChanged(nameof(StepText)); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(DisplayStatus)); } }
        }
        public StrategyMethod Method { get => _method; set => SetProperty(ref _method, value); }
        public StrategyBidAsk BidAsk { get => _bidAsk; set => SetProperty(ref _bidAsk, value); }
        public long AllocatedMoneyKrw { get => _allocatedMoneyKrw; set => SetProperty(ref _allocatedMoneyKrw, value); }
        public double AllocatedMoneyUsd { get => _allocatedMoneyUsd; set => SetProperty(ref _allocatedMoneyUsd, value); }
        public long UsedMoneyKrw { get => _usedMoneyKrw; set => SetProperty(ref _usedMoneyKrw, value); }
        public double UsedMoneyUsd { get => _usedMoneyUsd; set => SetProperty(ref _usedMoneyUsd, value); }
        public int InitialHoldingQty { get => _initialHoldingQty; set => SetProperty(ref _initialHoldingQty, value); }

        // 하위 호환 (기존 코드 참조)
        [JsonIgnore]
        public long AllocatedMoney
        {
            // For overseas stocks this reads the dollar amount truncated toward zero, so 1234.56
            // USD reads as 1234; any other market reads the won amount. Writing stores a whole
            // number into the matching field.
            get => Market == MarketType.Overseas ? (long)AllocatedMoneyUsd : AllocatedMoneyKrw;
            set { if (Market == MarketType.Overseas) AllocatedMoneyUsd = value; else AllocatedMoneyKrw = value; }
        }
        [JsonIgnore]
        public long UsedMoney
        {
            get => Market == MarketType.Overseas ? (long)UsedMoneyUsd : UsedMoneyKrw;
            set { if (Market == MarketType.Overseas) UsedMoneyUsd = value; else UsedMoneyKrw = value; }
        }
        // 슬롯 리스트
        public ObservableCollection<ExecutionSlot> BuySlots { get; set; } = new();
        /// <summary>
        /// The counters below treat only SellUp and SellDn as sell slots. StopLoss and TakeProfit
        /// feed only HasPendingSellOrder and the BuyEnd label.
        /// </summary>
        public ObservableCollection<ExecutionSlot> SellUpSlots { get; set; } = new();
        public ObservableCollection<ExecutionSlot> SellDnSlots { get; set; } = new();
        public ObservableCollection<ExecutionSlot> StopLossSlots { get; set; } = new();
        public ObservableCollection<ExecutionSlot> TakeProfitSlots { get; set; } = new();

        // 파생 카운터 (UI 바인딩용)
        [JsonIgnore]
        public int FilledBuyCount => BuySlots.Count(s => s.IsFilled);
        [JsonIgnore]
        public int OrderedBuyCount => BuySlots.Count(s => s.Status == SplitStatus.Ordered);
        /// <summary>
        /// True if any slot in the four sell-side lists is Ordered; Watching or Filled slots do not
        /// count.
        /// </summary>
        [JsonIgnore]
        public bool HasPendingSellOrder =>
            StopLossSlots.Any(s => s.Status == SplitStatus.Ordered) ||
            TakeProfitSlots.Any(s => s.Status == SplitStatus.Ordered) ||
            SellUpSlots.Any(s => s.Status == SplitStatus.Ordered) ||
            SellDnSlots.Any(s => s.Status == SplitStatus.Ordered);
        [JsonIgnore]
        public int TotalBuyCount => BuySlots.Count;
        [JsonIgnore]
        public int FilledSellCount => SellUpSlots.Count(s => s.IsFilled) + SellDnSlots.Count(s => s.IsFilled);
        [JsonIgnore]
        public int TotalSellCount => SellUpSlots.Count + SellDnSlots.Count;
        /// <summary>
        /// Buying shows filled plus ordered over total while orders are open, so 2 filled and 1
        /// ordered of 5 gives 매수주문 2+1/5, and otherwise 매수진행 2/5. Selling drops the fraction when
        /// there are no SellUp or SellDn slots.
        /// </summary>
        [JsonIgnore]
        public string ProgressText => Step switch
        {
            StrategyStep.WaitBuy  => "매수대기",
            StrategyStep.Buying   => OrderedBuyCount > 0
                ? $"매수주문 {FilledBuyCount}+{OrderedBuyCount}/{TotalBuyCount}"
                : $"매수진행 {FilledBuyCount}/{TotalBuyCount}",
            StrategyStep.BuyEnd   => "매도감시",
            StrategyStep.Selling  => TotalSellCount > 0
                ? $"매도진행 {FilledSellCount}/{TotalSellCount}"
                : "매도진행",
            StrategyStep.SellEnd  => "매도완료",
            StrategyStep.Stop     => "손절발생",
            StrategyStep.Profit   => "익절발생",
            StrategyStep.End      => "전략종료",
            StrategyStep.Cancel   => "취소",
            _ => "없음"
        };

        /// <summary>
        /// Raises change notices for the slot-based counters and labels so bindings re-read them.
        /// Call it after altering any slot's status or the slot lists.
        /// </summary>
        public void NotifyProgress()
        {
            OnPropertyChanged(nameof(FilledBuyCount));
            OnPropertyChanged(nameof(FilledSellCount));
            OnPropertyChanged(nameof(TotalSellCount));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(DisplayStatus));
        }

        // 실시간 체결 잔고
        private double _currentPrice;
        private double _avgBuyPrice;
        public double CurrentPrice { get => _currentPrice; set => SetProperty(ref _currentPrice, value); }
        public double AvgBuyPrice { get => _avgBuyPrice; set => SetProperty(ref _avgBuyPrice, value); }

        // TTL 체크
        private DateTime _expiryAt = DateTime.UtcNow.AddMinutes(30);
        /// <summary>
        /// Defaults to 30 minutes after construction, in UTC.
        /// </summary>
        public DateTime ExpiryAt
        {
            get => _expiryAt;
            set { if (SetProperty(ref _expiryAt, value)) OnPropertyChanged(nameof(IsExpired)); }
        }
        /// <summary>
        /// Compared against UtcNow on each read. Time passing raises no notice, so bindings see a
        /// change only when ExpiryAt is set or the value is re-read.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => DateTime.UtcNow > ExpiryAt;

        private string _description = string.Empty;
        public string Description { get => _description; set => SetProperty(ref _description, value); }

        // 전략 생성 시각
        private DateTime _createdAt = DateTime.UtcNow;
        public DateTime CreatedAt
        {
            get => _createdAt;
            set => SetProperty(ref _createdAt, value);
        }

        /// <summary>
        /// True for WaitBuy, Buying, BuyEnd, Selling and any step not listed; None and every
        /// finished or stopped step give false.
        /// </summary>
        [JsonIgnore]
        public bool IsRunning => Step is not (StrategyStep.None or StrategyStep.End or StrategyStep.Cancel or StrategyStep.Stop or StrategyStep.Profit or StrategyStep.SellEnd);

        /// <summary>
        /// Only NewBid and ModBid count as sell strategies, and this decides the BuyEnd label when
        /// no sell slot is active.
        /// </summary>
        [JsonIgnore]
        public bool IsSellStrategy => BidAsk is StrategyBidAsk.NewBid or StrategyBidAsk.ModBid;

        /// <summary>
        /// Matches ProgressText for Buying and Selling, but BuyEnd is broken down by slot state,
        /// and unknown steps give an empty string.
        /// </summary>
        [JsonIgnore]
        public string DisplayStatus => Step switch
        {
            StrategyStep.WaitBuy  => "매수감시",
            StrategyStep.Buying   => OrderedBuyCount > 0
                ? $"매수주문 {FilledBuyCount}+{OrderedBuyCount}/{TotalBuyCount}"
                : $"매수진행 {FilledBuyCount}/{TotalBuyCount}",
            StrategyStep.BuyEnd   => ComputeBuyEndDisplayStatus(),
            StrategyStep.Selling  => TotalSellCount > 0 ? $"매도진행 {FilledSellCount}/{TotalSellCount}" : "매도진행",
            StrategyStep.SellEnd  => "매도완료",
            StrategyStep.Stop     => "손절",
            StrategyStep.Profit   => "익절",
            StrategyStep.Cancel   => "중지됨",
            StrategyStep.End      => "종료",
            _ => string.Empty
        };

        // BuyEnd 상태를 세분화 — 슬롯 실제 상태로 매수/매도 진행을 구분해 표시
        private string ComputeBuyEndDisplayStatus()
        {
            // Checks in a fixed order: stop-loss, take-profit, any pending sell, then strategy
            // side. A filled stop-loss group with nothing still Watching or Ordered falls through
            // to the take-profit check. For example, 1 of 3 stop-loss slots filled and one
            // Watching gives 손절진행 1/3.
            int slFilled = StopLossSlots.Count(s => s.IsFilled);
            if (slFilled > 0)
            {
                // 손절 슬롯이 감시/주문 중이면 "진행"
                bool anySlPending = StopLossSlots.Any(s => s.Status == SplitStatus.Ordered || s.Status == SplitStatus.Watching);
                if (anySlPending) return $"손절진행 {slFilled}/{StopLossSlots.Count}";
            }

            int tpFilled = TakeProfitSlots.Count(s => s.IsFilled);
            if (tpFilled > 0)
            {
                // 익절 슬롯이 감시/주문 중이면 "진행"
                bool anyTpPending = TakeProfitSlots.Any(s => s.Status == SplitStatus.Ordered || s.Status == SplitStatus.Watching);
                if (anyTpPending) return $"익절진행 {tpFilled}/{TakeProfitSlots.Count}";
            }

            // Reached when no partly filled stop-loss or take-profit group is still active; a slot
            // that is only Watching does not make this true.
            if (HasPendingSellOrder) return "매도진행";
            if (IsSellStrategy)      return "실행중";
            // A buy-side strategy with nothing pending on the sell side shows as buying complete.
            return "매수완료";
        }

        /// <summary>
        /// Unlike the other labels, an unlisted step falls back to the enum name.
        /// </summary>
        [JsonIgnore]
        public string StepText => Step switch
        {
            StrategyStep.None  => "없음",
            StrategyStep.WaitBuy => "매수대기",
            StrategyStep.Buying  => "매수진행",
            StrategyStep.BuyEnd  => "매수완료",
            StrategyStep.Selling => "매도진행",
            StrategyStep.SellEnd => "매도완료",
            StrategyStep.Stop    => "손절",
            StrategyStep.Profit  => "익절",
            StrategyStep.Cancel  => "취소",
            StrategyStep.End     => "종료",
            _ => Step.ToString()
        };
    }
}
