/*
 * Models one trading strategy for binding and JSON storage: stock identity, market, kind and
 * reason, five collections of price slots, and lifecycle state made of status, version and expiry.
 * Price and rate feed formatted texts whose format follows whether the market is overseas. The
 * local version, the server's version, the accepted version and the last seen version decide
 * HasVersionUpdate and CanSubscribe. Setters raise notifications for the derived properties that
 * read them, but slot summaries refresh only through NotifySlotSummaryChanged. Properties marked
 * JsonIgnore are left out of serialized output.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using HtsClient.Enums;
using HtsClient.Helpers;
using HtsClient.ViewModels;

namespace HtsClient.Models.Strategy
{
    public class StrategyItem : ObservableObject
    {
        /// <summary>
        /// Each new item gets a fresh GUID string, and StrategyIdShort shows its first eight
        /// characters.
        /// </summary>
        private string _strategyId = Guid.NewGuid().ToString();
        private DateTime _createdAt = DateTime.UtcNow;
        /// <summary>
        /// ExpiryAt starts five days after construction; CanSubscribe compares it with
        /// DateTime.UtcNow.
        /// </summary>
        private DateTime _expiryAt = DateTime.Now.AddDays(5);
        private double _currentPrice;
        private double _rate;
        private bool _isNew;
        private string _stockName = string.Empty;
        private string _stockCode = string.Empty;
        private MarketType _market;
        private string _kind = "단기";
        private string _reason = string.Empty;
        private StrategyBidAsk _bidAsk = StrategyBidAsk.NewAsk;
        private StrategyStatus _status;
        private DateTime? _subscribedAt;
        /// <summary>
        /// Version 1 marks a new strategy; any higher value makes it a modified strategy that
        /// cannot be subscribed.
        /// </summary>
        private int _version = 1;
        private int _serverVersion;
        private int _acceptedVersion;
        private int _latestSeenVersion;
        private string? _changeSummary;
        private StrategyKind _strategyItemKind = StrategyKind.Self;
        private string _executionStatus = string.Empty;

        public string StrategyId
        {
            get => _strategyId;
            set
            {
                // StrategyIdShort is signalled only when SetProperty reports a change.
                if (SetProperty(ref _strategyId, value))
                    OnPropertyChanged(nameof(StrategyIdShort));
            }
        }

        [JsonIgnore] public bool IsNew { get => _isNew; set => SetProperty(ref _isNew, value); }
        public DateTime CreatedAt { get => _createdAt; set => SetProperty(ref _createdAt, value); }
        public DateTime ExpiryAt
        {
            get => _expiryAt;
            set { if (SetProperty(ref _expiryAt, value)) OnPropertyChanged(nameof(CanSubscribe)); }
        }

        public string StockName { get => _stockName; set => SetProperty(ref _stockName, value); }
        public string StockCode { get => _stockCode; set => SetProperty(ref _stockCode, value); }
        public MarketType Market { get => _market; set => SetProperty(ref _market, value); }
        public string Kind { get => _kind; set => SetProperty(ref _kind, value); }
        public string Reason { get => _reason; set => SetProperty(ref _reason, value); }

        public ObservableCollection<PriceSlot> BuySlots { get; } = new();
        public ObservableCollection<PriceSlot> StopLossSlots { get; } = new();
        public ObservableCollection<PriceSlot> TakeProfitSlots { get; } = new();
        public ObservableCollection<PriceSlot> SellUpSlots { get; } = new();
        public ObservableCollection<PriceSlot> SellDnSlots { get; } = new();

        /// <summary>
        /// Market slots read "시장가" and priced slots use thousands grouping, so slots 12500 and
        /// market give "12,500, 시장가"; an empty collection gives "-".
        /// </summary>
        public string BuySlotsSummary => BuySlots.Count > 0
            ? string.Join(", ", BuySlots.Select(s => s.IsMarket ? "시장가" : $"{s.Price:#,0}"))
            : "-";

        public string StopLossSlotsSummary => StopLossSlots.Count > 0
            ? string.Join(", ", StopLossSlots.Select(s => s.IsMarket ? "시장가" : $"{s.Price:#,0}"))
            : "-";

        public string TakeProfitSlotsSummary => TakeProfitSlots.Count > 0
            ? string.Join(", ", TakeProfitSlots.Select(s => s.IsMarket ? "시장가" : $"{s.Price:#,0}"))
            : "-";

        public string SellUpSlotsSummary => SellUpSlots.Count > 0
            ? string.Join(", ", SellUpSlots.Select(s => s.IsMarket ? "시장가" : $"{s.Price:#,0}"))
            : "-";

        public string SellDnSlotsSummary => SellDnSlots.Count > 0
            ? string.Join(", ", SellDnSlots.Select(s => s.IsMarket ? "시장가" : $"{s.Price:#,0}"))
            : "-";

        /// <summary>
        /// The summaries are computed from the slot collections, which raise no property
        /// notifications here, so this must be called after slots are added, removed or edited.
        /// </summary>
        public void NotifySlotSummaryChanged()
        {
            OnPropertyChanged(nameof(BuySlotsSummary));
            OnPropertyChanged(nameof(StopLossSlotsSummary));
            OnPropertyChanged(nameof(TakeProfitSlotsSummary));
            OnPropertyChanged(nameof(SellUpSlotsSummary));
            OnPropertyChanged(nameof(SellDnSlotsSummary));
        }

        /// <summary>
        /// A full GUID string "abcdef12-..." gives "abcdef12"; an id shorter than eight characters
        /// is returned whole.
        /// </summary>
        public string StrategyIdShort => StrategyId.Length >= 8 ? StrategyId[..8] : StrategyId;
        /// <summary>
        /// Nine hours are added for display, so a CreatedAt of 00:30 reads 09:30.
        /// </summary>
        public string CreatedAtText => CreatedAt.AddHours(9).ToString("yyyy-MM-dd HH:mm:ss");
        public string CreatedAtShort => CreatedAt.AddHours(9).ToString("yy/MM/dd HH:mm");
        public string ExpiryAtText => ExpiryAt.AddHours(9).ToString("yyyy-MM-dd HH:mm:ss");

        private bool IsOverseas => Market == MarketType.Overseas;

        /// <summary>
        /// Overseas prices get a dollar sign and four decimals (12.5 reads "$12.5000"); others are
        /// whole numbers with grouping (12500 reads "12,500").
        /// </summary>
        private string FmtPrice(double p) => IsOverseas ? $"${p:#,0.0000}" : $"{p:#,0}";

        public string CurrentPriceText => FmtPrice(CurrentPrice);

        /// <summary>
        /// The arrow comes from the sign of Rate, so the Rate setter signals this text as well as
        /// the CurrentPrice setter.
        /// </summary>
        public string CurrentPriceDisplay =>
            Rate > 0 ? $"▲ {FmtPrice(_currentPrice)}" :
            Rate < 0 ? $"▼ {FmtPrice(_currentPrice)}" :
            FmtPrice(_currentPrice);

        /// <summary>
        /// Rate -1.234 reads "▼ 1.23%", and exactly zero reads "0.00%".
        /// </summary>
        public string RateText =>
            Rate > 0 ? $"▲ {Rate:N2}%" :
            Rate < 0 ? $"▼ {Math.Abs(Rate):N2}%" :
            "0.00%";

        public double CurrentPrice
        {
            get => _currentPrice;
            set { if (SetProperty(ref _currentPrice, value)) { OnPropertyChanged(nameof(CurrentPriceText)); OnPropertyChanged(nameof(CurrentPriceDisplay)); } }
        }

        public double Rate
        {
            get => _rate;
            set { if (SetProperty(ref _rate, value)) { OnPropertyChanged(nameof(RateText)); OnPropertyChanged(nameof(CurrentPriceDisplay)); } }
        }

        [JsonIgnore] private bool _hasLocalEdits;
        /// <summary>
        /// Local edits are not serialized and only change SendStatus while Status is Published.
        /// </summary>
        [JsonIgnore] public bool HasLocalEdits { get => _hasLocalEdits; set { if (SetProperty(ref _hasLocalEdits, value)) OnPropertyChanged(nameof(SendStatus)); } }

        /// <summary>
        /// Buy sides count BuySlots; sell sides count both sell collections, so two upward and one
        /// downward slot give "매도 3분할".
        /// </summary>
        public string SplitCountText => BidAsk switch
        {
            StrategyBidAsk.NewAsk or StrategyBidAsk.ModAsk => $"매수 {BuySlots.Count}분할",
            StrategyBidAsk.NewBid or StrategyBidAsk.ModBid => $"매도 {SellUpSlots.Count + SellDnSlots.Count}분할",
            _ => "-"
        };

        public StrategyBidAsk BidAsk { get => _bidAsk; set => SetProperty(ref _bidAsk, value); }

        public StrategyStatus Status
        {
            get => _status;
            set { if (SetProperty(ref _status, value)) { OnPropertyChanged(nameof(SendStatus)); OnPropertyChanged(nameof(CanSubscribe)); } }
        }

        public DateTime? SubscribedAt { get => _subscribedAt; set => SetProperty(ref _subscribedAt, value); }

        public int Version
        {
            get => _version;
            set { if (SetProperty(ref _version, value)) { OnPropertyChanged(nameof(CanSubscribe)); OnPropertyChanged(nameof(IsModifiedStrategy)); OnPropertyChanged(nameof(VersionLabel)); } }
        }

        /// <summary>
        /// Version 3 reads "수정2" and version 1 reads "신규".
        /// </summary>
        public string VersionLabel => Version > 1 ? $"수정{Version - 1}" : "신규";

        [JsonIgnore] public bool IsModifiedStrategy => Version > 1;
        /// <summary>
        /// Requires Published status, version 1 and an expiry still in the future; the Status,
        /// Version and ExpiryAt setters signal it, but the passing of time does not.
        /// </summary>
        [JsonIgnore] public bool CanSubscribe => Status == StrategyStatus.Published && !IsModifiedStrategy && DateTime.UtcNow < ExpiryAt;

        public string SendStatus
        {
            get
            {
                // Published with local edits reads "송출중(수정됨)", and any status not listed falls to
                // "미송출".
                return Status switch
                {
                    StrategyStatus.Subscribed => "송출중",
                    StrategyStatus.Published => HasLocalEdits ? "송출중(수정됨)" : "송출중",
                    StrategyStatus.AlertFired => "알림발송",
                    StrategyStatus.Running => "실행중",
                    StrategyStatus.Completed => "완료",
                    StrategyStatus.Expired => "만료",
                    _ => "미송출"
                };
            }
        }

        /// <summary>
        /// ServerVersion is not serialized, so after loading it is 0 until set and HasVersionUpdate
        /// stays false.
        /// </summary>
        [JsonIgnore] public int ServerVersion { get => _serverVersion; set { if (SetProperty(ref _serverVersion, value)) OnPropertyChanged(nameof(HasVersionUpdate)); } }
        public int AcceptedVersion { get => _acceptedVersion; set { if (SetProperty(ref _acceptedVersion, value)) OnPropertyChanged(nameof(HasVersionUpdate)); } }
        public int LatestSeenVersion { get => _latestSeenVersion; set { if (SetProperty(ref _latestSeenVersion, value)) OnPropertyChanged(nameof(HasVersionUpdate)); } }
        /// <summary>
        /// The server version must exceed both the accepted and the last seen version: server 4,
        /// accepted 3 and seen 4 give false, while seen 3 gives true.
        /// </summary>
        [JsonIgnore] public bool HasVersionUpdate => ServerVersion > AcceptedVersion && ServerVersion > LatestSeenVersion;
        [JsonIgnore] public string? ChangeSummary { get => _changeSummary; set => SetProperty(ref _changeSummary, value); }
        public StrategyKind StrategyItemKind { get => _strategyItemKind; set => SetProperty(ref _strategyItemKind, value); }
        [JsonIgnore] public string ExecutionStatus { get => _executionStatus; set => SetProperty(ref _executionStatus, value); }

        private bool _hasPendingUpdate;
        public bool HasPendingUpdate { get => _hasPendingUpdate; set => SetProperty(ref _hasPendingUpdate, value); }
        /// <summary>
        /// PendingUpdate is not serialized while HasPendingUpdate is, so after loading the flag can
        /// be true with PendingUpdate null.
        /// </summary>
        [JsonIgnore] public StrategyItem? PendingUpdate { get; set; }
    }
}
