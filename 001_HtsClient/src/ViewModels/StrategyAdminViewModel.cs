/*
 * Drives an admin screen that builds, edits, validates and publishes price-slot trading strategies
 * for one market region, which is fixed at construction. Picking a stock from the search list
 * creates a draft at the top of StrategyList. Selecting a strategy copies it into the edit fields
 * and slot collections (LoadStrategyDetail), and SaveEditsAsync copies them back, either storing a
 * draft or flagging local edits on a published item. The same BuySlots and TakeProfitSlots
 * collections serve both types: buy items map them to their buy and take-profit slots, sell items
 * to their sell-up and sell-down slots. Expiry is edited as KST and stored as UTC, nine hours
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Chart;
using HtsClient.Models.Strategy;
using HtsClient.Services;
using HtsClient.Views;

namespace HtsClient.ViewModels;

public class StrategyAdminViewModel : ObservableObject
{
    // ── 서비스 ───────────────────────────────────────────────
    private readonly YuantaService _yuantaService;
    private readonly StrategyDbService _strategyDbService;
    /// <summary>
    /// Holds one price callback per stock code, shared by every listed strategy with that code. An
    /// entry stays only while the code's real-time subscription has not failed, and
    /// SubscribeRealTimePrice reads its presence as "already subscribed".
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<string, StockPriceTickItem>> _priceCallbacks = new();

    // ── 시장 구분 ─────────────────────────────────────────────
    public MarketRegion Market { get; }
    /// <summary>
    /// Market is set only by the constructor, so this test for both search and list filtering never
    /// changes over the view model's life.
    /// </summary>
    public bool IsUSA => Market == MarketRegion.USA;

    /// <summary>
    /// Slot price precision comes from MarketHelper and this view model's market, not from the
    /// selected item.
    /// </summary>
    public int SlotDecimalPlaces => MarketHelper.GetDecimalPlaces(IsUSA);

    // ── 종목 검색 ─────────────────────────────────────────────
    private string _searchText = string.Empty;
    /// <summary>
    /// Each change reruns ApplySearch, which both fills the stock dropdown and refreshes the
    /// strategy list filter, so one text box filters both.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) ApplySearch(); }
    }

    public ObservableCollection<StockItem> SearchResults { get; } = new();

    private StockItem? _selectedSearchResult;
    public StockItem? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set => SetProperty(ref _selectedSearchResult, value);
    }

    private bool _isSearchOpen;
    public bool IsSearchOpen
    {
        get => _isSearchOpen;
        set => SetProperty(ref _isSearchOpen, value);
    }

    /// <summary>
    /// Builds at most 20 matches from this market's stocks. The query chooses the rule: all digits
    /// matches code prefixes; only initial Korean consonants matches against consonants extracted
    /// from names; anything else matches a case-insensitive name substring or a code prefix. For
    /// example, "12" matches only codes starting with 12.
    /// </summary>
    private void ApplySearch()
    {
        SearchResults.Clear();
        SelectedSearchResult = null;
        var q = _searchText?.Trim() ?? string.Empty;

        // Refreshing before the length check means that clearing the text, or dropping under two
        // characters, also brings back the full strategy list.
        _filteredStrategyView?.Refresh();

        // Queries shorter than two characters close the dropdown and leave SearchResults empty.
        if (q.Length < 2)
        {
            IsSearchOpen = false;
            return;
        }

        var source = StockContext.StockItems.Where(s => s.IsOverseas == IsUSA);
        bool isDigit = q.All(char.IsDigit);
        bool isChoseong = KoreanHelper.IsChoseongOnly(q);
        var matched = source.Where(s =>
            isDigit ? s.Code.StartsWith(q) :
            isChoseong ? KoreanHelper.ExtractChoseong(s.Name).Contains(q) :
            s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Code.StartsWith(q));
        foreach (var item in matched.Take(20))
            SearchResults.Add(item);

        // A single match is preselected so that AddStrategyCommand can use it when invoked without
        // a parameter.
        if (SearchResults.Count == 1)
            SelectedSearchResult = SearchResults[0];

        IsSearchOpen = SearchResults.Count > 0;
    }

    /// <summary>
    /// Filter for FilteredStrategyList. An item counts as US when its code has any letter, and only
    /// items of this view model's market pass. With a search of two or more characters, an item
    /// must also contain the text in its code (case-sensitive) or its name (case-insensitive).
    /// </summary>
    private bool StrategyFilter(object obj)
    {
        if (obj is not StrategyItem strategy) return false;

        // 종목코드에 영문 포함 여부로 분류 (KR=숫자, US=영문)
        bool isItemUsa = strategy.StockCode.Any(char.IsLetter);
        if (IsUSA != isItemUsa) return false;

        var query = _searchText?.Trim() ?? string.Empty;
        if (query.Length < 2) return true;
        return strategy.StockCode.Contains(query) ||
               strategy.StockName.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    // ── 전략 목록 ─────────────────────────────────────────────
    public ObservableCollection<StrategyItem> StrategyList { get; } = new();
    /// <summary>
    /// Default collection view over StrategyList, set in the constructor. Existing items are
    /// filtered again when ApplySearch calls Refresh.
    /// </summary>
    private ICollectionView _filteredStrategyView;
    public ICollectionView FilteredStrategyList => _filteredStrategyView;

    private StrategyItem? _selectedStrategy;
    /// <summary>
    /// Changing the selection while the current item has local edits asks for confirmation;
    /// declining returns before the field changes, so the selection stays. On a real change, the
    /// previous item's edit flag is cleared and its fields are reloaded from the database in the
    /// background. The new item's values are then copied into the edit fields.
    /// </summary>
    public StrategyItem? SelectedStrategy
    {
        get => _selectedStrategy;
        set
        {
            // 현재 항목에 저장 안 된 수정사항이 있으면 확인
            if (HasLocalEdits && value != _selectedStrategy)
            {
                if (!ConfirmDialog.ShowConfirm(
                        "미송출 수정사항이 있습니다.\n다른 전략을 선택하면 수정 내용이 사라집니다.\n\n전환하시겠습니까?",
                        "미송출 수정 확인", null))
                    return;
            }

            // Captured before SetProperty overwrites the field, since the restore below needs the
            // item being left.
            var previous = _selectedStrategy;
            if (SetProperty(ref _selectedStrategy, value))
            {
                // 이전 항목: HasLocalEdits = false만 설정, DB 복원은 비동기로
                if (previous != null && previous.HasLocalEdits)
                {
                    // The flag is cleared at once, before the background restore finishes. If the
                    // restore finds nothing or throws, the item keeps its edited values with the
                    // flag off.
                    previous.HasLocalEdits = false;
                    _ = RestoreFromDbAsync(previous); // await 없이 백그라운드 복원
                }
                // HasLocalEdits is computed from the selected item, so it must be raised by hand
                // whenever the selection or the item's flag changes.
                OnPropertyChanged(nameof(HasLocalEdits));

                LoadStrategyDetail(value);
            }
        }
    }

    // ── 종목 수정 필드 ────────────────────────────────────────
    private string _editStockName = string.Empty;
    public string EditStockName
    {
        get => _editStockName;
        set => SetProperty(ref _editStockName, value);
    }

    private string _editStockCode = string.Empty;
    public string EditStockCode
    {
        get => _editStockCode;
        set => SetProperty(ref _editStockCode, value);
    }

    private string _strategyStatusText = "단기·실행가능";
    public string StrategyStatusText
    {
        get => _strategyStatusText;
        set => SetProperty(ref _strategyStatusText, value);
    }

    private string _orderStatus = "매수대기";
    public string OrderStatus
    {
        get => _orderStatus;
        set => SetProperty(ref _orderStatus, value);
    }

    private string _strategyType = "매수";
    public string StrategyType
    {
        get => _strategyType;
        set => SetProperty(ref _strategyType, value);
    }

    public List<string> KindItems { get; } = new() { "단기", "중기", "장기" };

    private string _editKind = "단기";
    public string EditKind
    {
        get => _editKind;
        set => SetProperty(ref _editKind, value);
    }

    private bool _isConvertVisible;
    public bool IsConvertVisible
    {
        get => _isConvertVisible;
        set => SetProperty(ref _isConvertVisible, value);
    }

    private bool _isPublishEnabled;
    /// <summary>
    /// Set true by a completed SaveEditsAsync, and reset by LoadStrategyDetail and by a successful
    /// publish. PublishCommand uses it as its can-execute check.
    /// </summary>
    public bool IsPublishEnabled
    {
        get => _isPublishEnabled;
        set => SetProperty(ref _isPublishEnabled, value);
    }

    /// <summary>
    /// Mirrors the selected item's flag, and is false when nothing is selected.
    /// </summary>
    public bool HasLocalEdits => _selectedStrategy?.HasLocalEdits ?? false;

    // ── 수정모드 토글 ─────────────────────────────────────────
    private bool _isEditMode;
    /// <summary>
    /// Turning edit mode on resets the expiry to 30 minutes after the current KST time, replacing
    /// any expiry loaded from the selected item. Turning it off leaves the expiry untouched.
    /// </summary>
    public bool IsEditMode
    {
        get => _isEditMode;
        set
        {
            if (SetProperty(ref _isEditMode, value))
            {
                OnPropertyChanged(nameof(IsViewMode));
                if (value)
                {
                    // 수정모드 진입 시 만료일시 기본값: 현재 KST + 30분
                    var nowKst = DateTime.UtcNow.AddHours(9);
                    // KST is built as UTC plus nine hours. The value keeps the UTC kind, so its
                    // wall-clock reading, not its kind, is what the class treats as KST.
                    ExpiryDateTime = nowKst.AddMinutes(30);
                }
            }
        }
    }

    public bool IsViewMode => !_isEditMode;

    // ── 슬롯 검증 오류 ────────────────────────────────────────
    private string _buySlotsError = string.Empty;
    /// <summary>
    /// The error fields are cleared and refilled by each ValidateSlots call. BuySlotsError and
    /// TakeProfitSlotsError also carry the sell-up and sell-down errors for sell items.
    /// </summary>
    public string BuySlotsError
    {
        get => _buySlotsError;
        set => SetProperty(ref _buySlotsError, value);
    }

    private string _stopLossSlotsError = string.Empty;
    public string StopLossSlotsError
    {
        get => _stopLossSlotsError;
        set => SetProperty(ref _stopLossSlotsError, value);
    }

    private string _takeProfitSlotsError = string.Empty;
    public string TakeProfitSlotsError
    {
        get => _takeProfitSlotsError;
        set => SetProperty(ref _takeProfitSlotsError, value);
    }

    /// <summary>
    /// Holds a single message. When both buy-mode cross checks fail, the later take-profit check
    /// overwrites the stop-loss message.
    /// </summary>
    private string _crossFieldError = string.Empty;
    public string CrossFieldError
    {
        get => _crossFieldError;
        set => SetProperty(ref _crossFieldError, value);
    }

    // ── 만료 일시/시분 분리 바인딩 ───────────────────────────
    private DateTime _expiryDateTime = DateTime.UtcNow.AddHours(9).AddMinutes(30);
    /// <summary>
    /// The full KST expiry. ExpiryDate, ExpiryHour and ExpiryMinute are views of it for separate
    /// pickers, kept in step in both directions.
    /// </summary>
    public DateTime ExpiryDateTime
    {
        get => _expiryDateTime;
        set { if (SetProperty(ref _expiryDateTime, value)) SyncExpiryParts(); }
    }

    /// <summary>
    /// Only a different calendar date rebuilds the value, keeping the stored hour and minute; a
    /// null date is ignored. Picking the 5th while the time is 14:30 gives 14:30 on the 5th.
    /// </summary>
    public DateTime? ExpiryDate
    {
        get => _expiryDateTime.Date;
        set
        {
            if (value.HasValue && value.Value.Date != _expiryDateTime.Date)
            {
                _expiryDateTime = value.Value.Date
                    .AddHours(_expiryHour)
                    .AddMinutes(_expiryMinute);
                OnPropertyChanged(nameof(ExpiryDate));
                OnPropertyChanged(nameof(ExpiryDateTime));
            }
        }
    }

    /// <summary>
    /// Seeded from the same now-plus-30-minutes rule as _expiryDateTime, so the pickers agree with
    /// it before any strategy is loaded.
    /// </summary>
    private int _expiryHour = DateTime.UtcNow.AddHours(9).AddMinutes(30).Hour;
    public int ExpiryHour
    {
        get => _expiryHour;
        set
        {
            // The date is kept and combined with the new hour and the stored minute; for example,
            // 09:40 with the hour set to 15 becomes 15:40 on the same day.
            if (SetProperty(ref _expiryHour, value))
            {
                _expiryDateTime = _expiryDateTime.Date
                    .AddHours(value)
                    .AddMinutes(_expiryMinute);
                OnPropertyChanged(nameof(ExpiryDateTime));
            }
        }
    }

    private int _expiryMinute = DateTime.UtcNow.AddHours(9).AddMinutes(30).Minute;
    public int ExpiryMinute
    {
        get => _expiryMinute;
        set
        {
            if (SetProperty(ref _expiryMinute, value))
            {
                _expiryDateTime = _expiryDateTime.Date
                    .AddHours(_expiryHour)
                    .AddMinutes(value);
                OnPropertyChanged(nameof(ExpiryDateTime));
            }
        }
    }

    public List<int> ExpiryHours { get; } = Enumerable.Range(0, 24).ToList();
    /// <summary>
    /// Minute choices run 0, 5, … 55, in steps of five.
    /// </summary>
    public List<int> ExpiryMinutes { get; } = Enumerable.Range(0, 12).Select(i => i * 5).ToList();

    /// <summary>
    /// Writes the backing fields directly, not through the setters, whose rebuild of
    /// _expiryDateTime would be redundant here, then announces all three parts.
    /// </summary>
    private void SyncExpiryParts()
    {
        _expiryHour = _expiryDateTime.Hour;
        _expiryMinute = _expiryDateTime.Minute;
        OnPropertyChanged(nameof(ExpiryDate));
        OnPropertyChanged(nameof(ExpiryHour));
        OnPropertyChanged(nameof(ExpiryMinute));
    }

    private string _reason = string.Empty;
    public string Reason
    {
        get => _reason;
        set => SetProperty(ref _reason, value);
    }

    // ── 슬롯 ─────────────────────────────────────────────────
    public ObservableCollection<PriceSlot> BuySlots { get; } = new();
    /// <summary>
    /// Working copies bound to the editor. They are never the selected item's own collections,
    /// because SyncSlots copies slot by slot in both directions.
    /// </summary>
    public ObservableCollection<PriceSlot> StopLossSlots { get; } = new();
    public ObservableCollection<PriceSlot> TakeProfitSlots { get; } = new();

    // ── 상단/하단 조건 슬롯 (매도 전용) ──────────────────────
    public ObservableCollection<PriceSlot> SellUpSlots { get; } = new();  // 상단매도 조건
    /// <summary>
    /// LoadStrategyDetail and SaveEditsAsync do not touch these two; a sell item's slots travel
    /// through BuySlots and TakeProfitSlots instead.
    /// </summary>
    public ObservableCollection<PriceSlot> SellDnSlots { get; } = new();  // 하단익절 조건

    // ── 커맨드 ────────────────────────────────────────────────
    public ICommand AddStrategyCommand { get; }
    public ICommand RemoveStrategyCommand { get; }
    public ICommand CloseSearchCommand { get; }
    public ICommand ModifyCommand { get; }
    public ICommand PublishCommand { get; }
    public ICommand EnterEditModeCommand { get; }
    public ICommand ConvertStrategyTypeCommand { get; }
    public ICommand ToggleMarketCommand { get; }
    public ICommand PercentConvertCommand { get; }
    public ICommand AddBuySlotCommand { get; }
    public ICommand RemoveBuySlotCommand { get; }
    public ICommand AddStopLossSlotCommand { get; }
    public ICommand RemoveStopLossSlotCommand { get; }
    public ICommand AddTakeProfitSlotCommand { get; }
    public ICommand RemoveTakeProfitSlotCommand { get; }
    public ICommand AddSellUpSlotCommand { get; }
    public ICommand RemoveSellUpSlotCommand { get; }
    public ICommand AddSellDnSlotCommand { get; }
    public ICommand RemoveSellDnSlotCommand { get; }

    // ── 생성자 ────────────────────────────────────────────────
    public StrategyAdminViewModel(YuantaService yuantaService, StrategyDbService strategyDbService, MarketRegion market = MarketRegion.Korea)
    {
        _yuantaService = yuantaService;
        _strategyDbService = strategyDbService;

        Market = market;
        // The view wraps StrategyList without copying it, and its filter reads _searchText and
        // IsUSA each time it runs.
        _filteredStrategyView = CollectionViewSource.GetDefaultView(StrategyList);
        _filteredStrategyView.Filter = StrategyFilter;

        // Creates a draft from the given stock, or from the preselected search result when no
        // parameter is passed. It resets the search, rebuilds two empty slots each for buy,
        // stop-loss and take-profit, and copies the working slots into a new item. That item gets
        // a new-ask type and the current KST expiry converted to UTC.
        AddStrategyCommand = new RelayCommand(param =>
        {
            var item = param as StockItem ?? _selectedSearchResult;
            if (item == null) return;

            // 검색 초기화
            IsSearchOpen = false;
            SearchText = string.Empty;
            SelectedSearchResult = null;

            bool isItemUS = item.IsOverseas;

            // 슬롯 초기화
            StrategyType = "매수";
            OrderStatus = "매수대기";
            RebuildSlots(BuySlots, 2, false);
            RebuildSlots(StopLossSlots, 2, false);
            RebuildSlots(TakeProfitSlots, 2, false);
            SellUpSlots.Clear();
            SellDnSlots.Clear();

            // 임시 StrategyItem 생성 (미송출 상태 — AllStrategies 미추가)
            var draft = new StrategyItem
            {
                CreatedAt = DateTime.UtcNow,
                ExpiryAt = ExpiryDateTime.AddHours(-9),
                StockName = item.Name,
                StockCode = item.Code,
                Kind = EditKind,
                Reason = Reason,
                BidAsk = StrategyBidAsk.NewAsk,
                StrategyItemKind = StrategyKind.System,
                Market = isItemUS ? MarketType.Overseas : MarketType.Domestic // 검색 항목 기준 동적 설정
            };

            // Validation checks the view model's working slots, not the draft; on failure the
            // draft is dropped before it is ever listed.
            if (!ValidateSlots()) return;

            if (StrategyType == "매도")
            {
                foreach (var slot in SellUpSlots)
                    draft.SellUpSlots.Add(new PriceSlot { Index = slot.Index, IsMarket = slot.IsMarket, Price = slot.Price });
                foreach (var slot in SellDnSlots)
                    draft.SellDnSlots.Add(new PriceSlot { Index = slot.Index, IsMarket = slot.IsMarket, Price = slot.Price });
            }
            else
            {
                foreach (var slot in BuySlots)
                    draft.BuySlots.Add(new PriceSlot { Index = slot.Index, IsMarket = slot.IsMarket, Price = slot.Price });
                foreach (var slot in TakeProfitSlots)
                    draft.TakeProfitSlots.Add(new PriceSlot { Index = slot.Index, IsMarket = slot.IsMarket, Price = slot.Price });
                // Take-profit slots are also copied into the draft's sell-up slots, the same
                // mirroring SaveEditsAsync applies to buy items.
                foreach (var slot in TakeProfitSlots)
                    draft.SellUpSlots.Add(new PriceSlot { Index = slot.Index, IsMarket = slot.IsMarket, Price = slot.Price });
            }

            // Stop-loss slots are copied for both types. The draft is then inserted first and
            // selected, which reruns LoadStrategyDetail on it; if the previous item has local
            // edits and the user declines, the draft stays listed but unselected.
            foreach (var slot in StopLossSlots)
                draft.StopLossSlots.Add(new PriceSlot { Index = slot.Index, IsMarket = slot.IsMarket, Price = slot.Price });

            // 리스트 맨 앞에 추가
            StrategyList.Insert(0, draft);

            // 추가 즉시 선택
            SelectedStrategy = draft;

            // 미송출 전략도 DB에 임시저장 → 재접속 시 유지
            _strategyDbService.SaveDraftAsync(draft);

            // 실시간 시세 구독
            SubscribeRealTimePrice(draft);
        });

        // Removes the given strategy, or the selected one, from the list and from both shared
        // StrategyContext lists by id, saving AllStrategies only when it held the item. A
        // published item is withdrawn, and any other has its draft deleted.
        RemoveStrategyCommand = new RelayCommand(param =>
        {
            var target = param as StrategyItem ?? _selectedStrategy;
            if (target == null)
                return;

            // 삭제 전 인덱스 저장
            int removedIndex = StrategyList.IndexOf(target);

            StrategyList.Remove(target);

            // BroadcastStrategies에도 제거
            var broadcastItem = StrategyContext.BroadcastStrategies
                .FirstOrDefault(s => s.StrategyId == target.StrategyId);
            if (broadcastItem != null)
                StrategyContext.BroadcastStrategies.Remove(broadcastItem);

            // AllStrategies에서도 제거
            var allDbItem = StrategyContext.AllStrategies
                .FirstOrDefault(s => s.StrategyId == target.StrategyId);
            if (allDbItem != null)
            {
                StrategyContext.AllStrategies.Remove(allDbItem);
                StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            }

            // 송출 철회 또는 DB draft 삭제 — fire-and-forget
            if (target.Status == StrategyStatus.Published)
                _strategyDbService.WithdrawStrategyAsync(target.StrategyId);
            else
                _strategyDbService.DeleteDraftAsync(target.StrategyId);

            // 삭제 후 같은 인덱스 위치의 아이템 선택 (없으면 마지막 아이템)
            if (StrategyList.Count > 0)
            {
                // Clamps the old position into the shrunken list. Removing index 2 of three items
                // gives Min(2, 1) = 1, the new last item; removing index 0 selects the item that
                // moved up to 0. An unlisted target gave IndexOf -1, and Max turns that into 0.
                int newIndex = Math.Max(0, Math.Min(removedIndex, StrategyList.Count - 1));
                SelectedStrategy = StrategyList[newIndex];
            }
            else
            {
                SelectedStrategy = null;
            }
        });

        CloseSearchCommand = new RelayCommand(_ => { IsSearchOpen = false; });

        EnterEditModeCommand = new RelayCommand(_ => { IsEditMode = true; });

        // The editor returns to view mode only after validation passes and the save completes; the
        // second validation inside SaveEditsAsync sees the same slots.
        ModifyCommand = new RelayCommand(async _ =>
        {
            // 검증 실패 시 저장되지 않았으므로 편집 모드 유지
            if (!ValidateSlots()) return;
            await SaveEditsAsync();
            IsEditMode = false;
        });

        // Can-execute reads IsPublishEnabled, so the button is enabled only after a save since the
        // last selection or publish.
        PublishCommand = new RelayCommand(
            _ =>
            {
                Publish();
            },
            _ => IsPublishEnabled);

        // Flips the edited strategy between buy and sell and saves at once. Going to sell replaces
        // the buy and take-profit working slots with three fresh slots each, signed as sell-up
        // (>=) and sell-down (<=). Going to buy restores two of each, with buy (<=) and
        // take-profit (>=) signs, and clears the sell-only collections. Stop-loss slots are kept
        // as they are.
        ConvertStrategyTypeCommand = new RelayCommand(async _ =>
        {
            // 반대 타입으로 설정 + 빈 가격 슬롯 구성
            if (StrategyType == "매수")
            {
                // 매수 → 매도 전환
                StrategyType = "매도";
                OrderStatus = "매도대기";

                RebuildSlots(BuySlots, 3, false);       // 상단매도 3슬롯
                RebuildSlots(TakeProfitSlots, 3, false); // 하단익절 3슬롯

                foreach (var slot in BuySlots) slot.PercentSign = 1;       // 상단매도 = >=
                foreach (var slot in TakeProfitSlots) slot.PercentSign = -1; // 하단익절 = <=
            }
            else
            {
                // 매도 → 매수 전환
                StrategyType = "매수";
                OrderStatus = "매수대기";

                RebuildSlots(BuySlots, 2, false);
                SellUpSlots.Clear();
                SellDnSlots.Clear();
                RebuildSlots(TakeProfitSlots, 2, false);

                foreach (var slot in BuySlots) slot.PercentSign = -1;       // 진입매수 = <=
                foreach (var slot in TakeProfitSlots) slot.PercentSign = 1;  // 익절매도 = >=

                var currentItem = _selectedStrategy;
                bool isOverseas = currentItem?.Market == MarketType.Overseas;
                if (!isOverseas)
                {
                    // Domestic buy mode starts with no prices (0, which validation treats as
                    // empty), so no made-up price is saved with the edit below.
                    if (BuySlots.Count > 1) BuySlots[1].Price = 0;
                    if (TakeProfitSlots.Count > 0) TakeProfitSlots[0].Price = 0;
                    if (TakeProfitSlots.Count > 1) TakeProfitSlots[1].Price = 0;
                }
            }

            // Saving right away writes the new type into BidAsk and the new slot layout into the
            // item, even while the slots are still empty.
            await SaveEditsAsync();
        });

        // This command only ever switches a slot to a limit price; it never turns market pricing
        // on.
        ToggleMarketCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot) slot.IsMarket = false;
        });

        // Converts a percentage typed into a slot into a price, as worked in
        // ConvertSlotPriceFromPercent.
        PercentConvertCommand = new RelayCommand(param => ConvertSlotPriceFromPercent(param), null);

        // New slots are numbered one past the current count. That stays correct only because each
        // remove calls ReIndex.
        AddBuySlotCommand = new RelayCommand(_ =>
        {
            BuySlots.Add(new PriceSlot { Index = BuySlots.Count + 1, PercentSign = -1 });
        });
        RemoveBuySlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot)
            {
                BuySlots.Remove(slot);
                // Renumbers the remaining slots 1..n so a later add does not repeat an index.
                ReIndex(BuySlots);
            }
        });

        AddStopLossSlotCommand = new RelayCommand(_ =>
        {
            StopLossSlots.Add(new PriceSlot { Index = StopLossSlots.Count + 1, PercentSign = -1 });
        });
        RemoveStopLossSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot)
            {
                StopLossSlots.Remove(slot);
                ReIndex(StopLossSlots);
            }
        });

        AddTakeProfitSlotCommand = new RelayCommand(_ =>
        {
            TakeProfitSlots.Add(new PriceSlot { Index = TakeProfitSlots.Count + 1, PercentSign = 1 });
        });
        RemoveTakeProfitSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot)
            {
                TakeProfitSlots.Remove(slot);
                ReIndex(TakeProfitSlots);
            }
        });

        // 상단매도 슬롯 (매도 전용, 퍼센트 부호 = >=)
        AddSellUpSlotCommand = new RelayCommand(_ =>
        {
            SellUpSlots.Add(new PriceSlot { Index = SellUpSlots.Count + 1, PercentSign = 1 });
        });
        RemoveSellUpSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot)
            {
                SellUpSlots.Remove(slot);
                ReIndex(SellUpSlots);
            }
        });

        // 하단익절 슬롯 (매도 전용, 퍼센트 부호 = <=)
        AddSellDnSlotCommand = new RelayCommand(_ =>
        {
            SellDnSlots.Add(new PriceSlot { Index = SellDnSlots.Count + 1, PercentSign = -1 });
        });
        RemoveSellDnSlotCommand = new RelayCommand(param =>
        {
            if (param is PriceSlot slot)
            {
                SellDnSlots.Remove(slot);
                ReIndex(SellDnSlots);
            }
        });

        // DB에서 추가된 전략 로드
        LoadAdminStrategiesFromDbAsync();
    }

    /// <summary>
    /// Merges the admin strategies into StrategyList by id. A listed item with the same id is
    /// removed and the database copy appended at the end, so a reload replaces items instead of
    /// duplicating them but moves them to the bottom. Each item is subscribed for prices; codes
    /// already subscribed only get a price snapshot.
    /// </summary>
    private async Task LoadAdminStrategiesFromDbAsync()
    {
        var items = await _strategyDbService.LoadAdminStrategiesAsync();
        foreach (var item in items)
        {
            // 재로드 시 이미 목록에 있는 전략은 DB 사본으로 교체 (중복 방지)
            var listed = StrategyList.FirstOrDefault(s => s.StrategyId == item.StrategyId);
            if (listed != null) StrategyList.Remove(listed);
            StrategyList.Add(item);
            SubscribeRealTimePrice(item);
        }
    }

    /// <summary>
    /// Replaces the collection with count slots numbered from 1; with firstIsMarket, only the first
    /// slot is a market slot. Every caller here passes false.
    /// </summary>
    private static void RebuildSlots(ObservableCollection<PriceSlot> slots, int count, bool firstIsMarket)
    {
        slots.Clear();
        for (int i = 0; i < count; i++)
            slots.Add(new PriceSlot { Index = i + 1, IsMarket = firstIsMarket && i == 0 });
    }

    /// <summary>
    /// Undoes unsent edits on an item being left. It reloads the whole admin list and copies the
    /// matching row's fields and all five slot lists onto the same object, so bindings to that
    /// instance stay valid. An item missing from the database is left as edited, and any exception
    /// is swallowed.
    /// </summary>
    private async Task RestoreFromDbAsync(StrategyItem item)
    {
        try
        {
            var allItems = await _strategyDbService.LoadAdminStrategiesAsync();
            var dbItem = allItems.FirstOrDefault(s => s.StrategyId == item.StrategyId);
            if (dbItem == null) return;

            item.StockCode = dbItem.StockCode;
            item.StockName = dbItem.StockName;
            item.Kind = dbItem.Kind;
            item.Reason = dbItem.Reason;
            item.BidAsk = dbItem.BidAsk;
            item.ExpiryAt = dbItem.ExpiryAt;
            item.Market = dbItem.Market;

            SyncSlots(item.BuySlots, dbItem.BuySlots);
            SyncSlots(item.StopLossSlots, dbItem.StopLossSlots);
            SyncSlots(item.TakeProfitSlots, dbItem.TakeProfitSlots);
            SyncSlots(item.SellUpSlots, dbItem.SellUpSlots);
            SyncSlots(item.SellDnSlots, dbItem.SellDnSlots);

            item.NotifySlotSummaryChanged();
        }
        catch { }
    }

    /// <summary>
    /// Keeps each Index equal to its position plus one after a removal.
    /// </summary>
    private static void ReIndex(ObservableCollection<PriceSlot> slots)
    {
        for (int i = 0; i < slots.Count; i++)
            slots[i].Index = i + 1;
    }

    /// <summary>
    /// Counts the digits after the decimal point in the general-format text. 12.34 gives "12.34",
    /// with the dot at index 2 and length 5, so 2; a whole number such as 12 gives 0.
    /// </summary>
    private static int GetDecimalPlaces(double value)
    {
        string s = value.ToString("G");
        int dotIndex = s.IndexOf('.');
        return dotIndex >= 0 ? s.Length - dotIndex - 1 : 0;
    }

    /// <summary>
    /// 한국 주식 가격 범위표 기반 호가 단위 반올림 계산
    /// 가격 범위 → 호가 단위:
    ///   1,000원 미만   → 1원
    ///   1,000 ~ 4,999원 → 5원
    ///   5,000 ~ 9,999원 → 10원
    ///   1만 ~ 4.99만원 → 50원
    ///   5만 ~ 9.99만원 → 100원
    ///  10만 ~ 49.9만원 → 500원
    ///  50만원 이상      → 1,000원
    /// </summary>
    private static double RoundToHogaUnit(double price)
    {
        // The unit comes from the absolute price; the signed price is then rounded to the nearest
        // multiple and negatives are clamped to 0. For 12,345 the unit is 50, and 12,345 / 50 =
        // 246.9 rounds to 247, giving 12,350. Math.Round rounds halves to even, so 12,325 (246.5)
        // gives 246, i.e. 12,300.
        double abs = Math.Abs(price);
        double unit = abs switch
        {
            < 1_000 => 1,
            < 5_000 => 5,
            < 10_000 => 10,
            < 50_000 => 50,
            < 100_000 => 100,
            < 500_000 => 500,
            _ => 1_000
        };
        return Math.Max(0, Math.Round(price / unit) * unit);
    }

    // ── 전략 상세 로드 ────────────────────────────────────────
    private void LoadStrategyDetail(StrategyItem? item)
    {
        // Copies a selected item into the editor. It leaves edit mode, disables publishing until
        // the next save, shows the expiry in KST, derives the buy or sell type from BidAsk and
        // loads the matching slot lists. A null item returns at once, leaving the previous values
        // on screen.
        if (item == null) return;

        IsPublishEnabled = false;
        IsEditMode = false;

        EditStockName = item.StockName;
        EditStockCode = item.StockCode;
        EditKind = item.Kind;
        Reason = item.Reason;

        // KST 시각으로 표시
        DateTime expiryKst = item.ExpiryAt.AddHours(9);
        // The backing fields are set directly and every part is announced, so the pickers update
        // without going through the ExpiryDateTime setter. A stored 01:00 UTC shows as 10:00.
        _expiryDateTime = expiryKst;
        _expiryHour = expiryKst.Hour;
        _expiryMinute = expiryKst.Minute;
        OnPropertyChanged(nameof(ExpiryDateTime));
        OnPropertyChanged(nameof(ExpiryDate));
        OnPropertyChanged(nameof(ExpiryHour));
        OnPropertyChanged(nameof(ExpiryMinute));

        // BidAsk 기반으로 타입 판별
        if (item.BidAsk == StrategyBidAsk.NewBid || item.BidAsk == StrategyBidAsk.ModBid)
        {
            // New and modified bid values mean a sell strategy; any other BidAsk loads as buy.
            StrategyType = "매도";
            OrderStatus = "매도대기";
        }
        else
        {
            StrategyType = "매수";
            OrderStatus = "매수대기";
        }

        // 손절 슬롯은 항상 StopLossSlots에서
        SyncSlots(StopLossSlots, item.StopLossSlots);

        // 매수 → BuySlots + TakeProfitSlots
        // 매도 → SellUpSlots(상단매도=BuySlots뷰) + SellDnSlots(하단익절=TakeProfitSlots뷰)
        if (StrategyType == "매도")
        {
            // For sell items, the stored sell-up and sell-down lists appear in the BuySlots and
            // TakeProfitSlots editors.
            SyncSlots(BuySlots, item.SellUpSlots);
            SyncSlots(TakeProfitSlots, item.SellDnSlots);
        }
        else
        {
            SyncSlots(BuySlots, item.BuySlots);
            SyncSlots(TakeProfitSlots, item.TakeProfitSlots);
        }

        // Signs are set after copying because SyncSlots carries over whatever sign was stored, and
        // the sign decides the direction of percent conversion.
        foreach (var slot in BuySlots)
            slot.PercentSign = StrategyType == "매도" ? 1 : -1;   // 상단매도 = >=, 진입매수 = <=
        foreach (var slot in StopLossSlots)
            slot.PercentSign = -1;                                  // 손절 = <=
        foreach (var slot in TakeProfitSlots)
            slot.PercentSign = StrategyType == "매도" ? -1 : 1;   // 하단익절 = <=, 익절매도 = >=

        IsConvertVisible = true;
    }

    // ── 저장 ──────────────────────────────────────────────────
    private async Task SaveEditsAsync()
    {
        // Writes the editor back into the selected item after validation. BidAsk is always set to
        // a new bid or new ask here, never a modified one. Buy items receive buy and take-profit
        // slots, plus a copy of take-profit as sell-up, with sell-down cleared. Sell items receive
        // sell-up and sell-down, with buy and take-profit cleared.
        if (_selectedStrategy == null) return;

        if (!ValidateSlots()) return;

        _selectedStrategy.Kind = EditKind;
        // Subtracting nine hours turns the KST editor value back into UTC, so 10:00 KST is stored
        // as 01:00.
        _selectedStrategy.ExpiryAt = ExpiryDateTime.AddHours(-9); // KST → UTC
        _selectedStrategy.Reason = Reason;

        // StrategyType → BidAsk 동기화
        _selectedStrategy.BidAsk = StrategyType == "매도"
            ? StrategyBidAsk.NewBid
            : StrategyBidAsk.NewAsk;

        // 손절 슬롯은 항상 StopLossSlots에 저장
        SyncSlots(_selectedStrategy.StopLossSlots, StopLossSlots);

        if (StrategyType == "매도")
        {
            // 매도: BuySlots뷰 = 상단매도(SellUpSlots), TakeProfitSlots뷰 = 하단익절(SellDnSlots)
            _selectedStrategy.BuySlots.Clear();
            _selectedStrategy.TakeProfitSlots.Clear();
            SyncSlots(_selectedStrategy.SellUpSlots, BuySlots);
            SyncSlots(_selectedStrategy.SellDnSlots, TakeProfitSlots);
        }
        else
        {
            // 매수: BuySlots = 매수가, TakeProfitSlots = 익절 (SellUpSlots 미러링)
            SyncSlots(_selectedStrategy.BuySlots, BuySlots);
            SyncSlots(_selectedStrategy.TakeProfitSlots, TakeProfitSlots);
            SyncSlots(_selectedStrategy.SellUpSlots, TakeProfitSlots);
            _selectedStrategy.SellDnSlots.Clear();
        }

        // Lets the item refresh its derived slot summaries after its collections were replaced.
        _selectedStrategy.NotifySlotSummaryChanged();

        // 미송출 상태면 DB에 임시저장 (재접속 시 유지)
        if (_selectedStrategy.Status != StrategyStatus.Published)
            await _strategyDbService.SaveDraftAsync(_selectedStrategy);

        // 송출 완료 후 편집했으면 미송출 표시

        if (_selectedStrategy.Status == StrategyStatus.Published)
        {
            // A published item keeps its published status, and only this flag shows that the
            // screen differs from what was sent. It stays set until Publish succeeds or another
            // item is selected.
            _selectedStrategy.HasLocalEdits = true;
            OnPropertyChanged(nameof(HasLocalEdits));
        }

        // Reached only when validation passed; the early returns above leave publishing unchanged.
        IsPublishEnabled = true;
    }

    /// <summary>
    /// Checks the working slots, fills the error properties and, on failure, shows every message in
    /// one warning box. Only limit slots with a positive price count, so market and empty (0) slots
    /// are skipped. Buy type needs buy and stop-loss strictly falling, take-profit strictly rising,
    /// the first stop-loss below the lowest buy and the first take-profit above the first buy. Sell
    /// type needs sell-up rising and sell-down and stop-loss falling, with no cross checks.
    /// </summary>
    private bool ValidateSlots()
    {
        BuySlotsError = string.Empty;
        StopLossSlotsError = string.Empty;
        TakeProfitSlotsError = string.Empty;
        CrossFieldError = string.Empty;

        bool valid = true;

        if (StrategyType == "매수")
        {
            // 매수 슬롯 내림차순 검증
            var buyPrices = BuySlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            // The ordinals in the message are positions in the filtered list, so an empty slot in
            // between shifts them. With prices 10,000, empty, 10,500, the message names the 1st
            // and 2nd prices.
            for (int i = 1; i < buyPrices.Count; i++)
            {
                if (buyPrices[i] >= buyPrices[i - 1])
                {
                    BuySlotsError = $"매수 {i}차 가격({buyPrices[i - 1]:N0})이 {i + 1}차({buyPrices[i]:N0})보다 낮거나 같습니다. 분할 매수는 낮은 가격 순이어야 합니다.";
                    valid = false;
                    break;
                }
            }

            // 익절 슬롯 오름차순 검증
            var tpPrices = TakeProfitSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < tpPrices.Count; i++)
            {
                if (tpPrices[i] <= tpPrices[i - 1])
                {
                    TakeProfitSlotsError = $"익절 {i}차 가격({tpPrices[i - 1]:N0})이 {i + 1}차({tpPrices[i]:N0})보다 높거나 같습니다. 익절은 오름차순이어야 합니다.";
                    valid = false;
                    break;
                }
            }

            // 손절 슬롯 내림차순 검증
            var slPrices = StopLossSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < slPrices.Count; i++)
            {
                if (slPrices[i] >= slPrices[i - 1])
                {
                    StopLossSlotsError = $"손절 {i}차 가격({slPrices[i - 1]:N0})이 {i + 1}차({slPrices[i]:N0})보다 낮거나 같습니다. 손절은 내림차순이어야 합니다.";
                    valid = false;
                    break;
                }
            }

            // 손절 1차 < 매수 최하단 가격
            if (buyPrices.Count > 0 && slPrices.Count > 0)
            {
                // The last filtered buy price is taken as the lowest. For example, buys of 10,000
                // and 9,500 with a first stop-loss of 9,600 fail, because 9,600 >= 9,500.
                double lowestBuy = buyPrices[^1];
                double firstStop = slPrices[0];
                if (firstStop >= lowestBuy)
                {
                    CrossFieldError = $"손절 1차 가격({firstStop:N0})이 매수 최하단 가격({lowestBuy:N0})보다 높거나 같습니다.";
                    valid = false;
                }
            }

            // 익절 1차 > 매수 1차
            if (buyPrices.Count > 0 && tpPrices.Count > 0)
            {
                // With buys of 10,000 and 9,500, a first take-profit of 10,000 fails (it is not
                // strictly above), while 10,050 passes.
                double firstBuy = buyPrices[0];
                double firstTp = tpPrices[0];
                if (firstTp <= firstBuy)
                {
                    CrossFieldError = $"익절 1차 가격({firstTp:N0})이 매수 1차 가격({firstBuy:N0})보다 낮거나 같습니다.";
                    valid = false;
                }
            }
        }
        else // 매도
        {
            // 상단매도 슬롯 오름차순 검증 (BuySlots 뷰 = SellUpSlots 데이터)
            var upPrices = BuySlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            // In sell mode BuySlots holds the sell-up prices, so BuySlotsError carries their
            // message.
            for (int i = 1; i < upPrices.Count; i++)
            {
                if (upPrices[i] <= upPrices[i - 1])
                {
                    BuySlotsError = $"상단매도 {i}차 가격({upPrices[i - 1]:N0})이 {i + 1}차({upPrices[i]:N0})보다 높거나 같습니다. 상단매도는 오름차순이어야 합니다.";
                    valid = false;
                    break;
                }
            }

            // 하단익절 슬롯 내림차순 검증 (TakeProfitSlots 뷰 = SellDnSlots 데이터)
            var dnPrices = TakeProfitSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < dnPrices.Count; i++)
            {
                if (dnPrices[i] >= dnPrices[i - 1])
                {
                    TakeProfitSlotsError = $"하단익절 {i}차 가격({dnPrices[i - 1]:N0})이 {i + 1}차({dnPrices[i]:N0})보다 낮거나 같습니다. 하단익절은 내림차순이어야 합니다.";
                    valid = false;
                    break;
                }
            }

            // 손절 슬롯 내림차순 검증
            var slPrices = StopLossSlots.Where(s => !s.IsMarket && s.Price > 0).Select(s => s.Price).ToList();
            for (int i = 1; i < slPrices.Count; i++)
            {
                if (slPrices[i] >= slPrices[i - 1])
                {
                    StopLossSlotsError = $"손절 {i}차 가격({slPrices[i - 1]:N0})이 {i + 1}차({slPrices[i]:N0})보다 낮거나 같습니다. 손절은 내림차순이어야 합니다.";
                    valid = false;
                    break;
                }
            }
        }

        // Messages are gathered after all checks, so every failing group is reported together;
        // each group stops at its first out-of-order pair.
        if (!valid)
        {
            var errors = new[] { BuySlotsError, StopLossSlotsError, TakeProfitSlotsError, CrossFieldError }
                .Where(e => !string.IsNullOrEmpty(e));
            MessageBox.Show(string.Join("\n", errors), "가격 검증 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return valid;
    }

    /// <summary>
    /// Deep-copies the slots, sign included, after clearing the target, so later edits on one side
    /// do not reach the other; an empty source leaves the target empty.
    /// </summary>
    private static void SyncSlots(ObservableCollection<PriceSlot> target, ObservableCollection<PriceSlot> source)
    {
        target.Clear();
        foreach (var slot in source)
            target.Add(new PriceSlot { Index = slot.Index, IsMarket = slot.IsMarket, Price = slot.Price, PercentSign = slot.PercentSign });
    }

    // ── Publish ───────────────────────────────────────────────
    private async void Publish()
    {
        // Validates and saves through SaveEditsAsync, marks the selected item published and of
        // system kind, then calls the database publish. On failure the status goes back, a warning
        // is shown and the admin list is reloaded from the database. On success the local-edit
        // flag is cleared and publishing is disabled until the next save.
        if (_selectedStrategy == null) return;

        // 수정사항이 있으면 저장 후 송출 (검증 실패 시 송출하지 않음)
        if (!ValidateSlots()) return;
        await SaveEditsAsync();

        // 송출 실패 시 되돌릴 항목과 상태 (대기 중 선택이 바뀔 수 있음)
        var publishing = _selectedStrategy;
        // Kept so a failed send restores exactly the status the item had before publishing.
        var previousStatus = publishing.Status;
        _selectedStrategy.Status = StrategyStatus.Published;
        _selectedStrategy.StrategyItemKind = StrategyKind.System;

        // Status is set to Published before the DB call, which sends it. If the call fails, the
        // status goes back and the reload below puts the DB copies in place of the listed items.
        var (dbSaved, dbMessage) = await _strategyDbService.PublishStrategyAsync(_selectedStrategy);
        if (!dbSaved)
        {
            publishing.Status = previousStatus;
            AlertDialog.Show(
                dbMessage,
                $"송출 실패",
                AlertType.Warning);
            // 시스템 전략: 송출 실패 시 관리자 목록에서 제거하지 않음
            _ = LoadAdminStrategiesFromDbAsync(); // 실패 시 DB에서 다시 로드
            return;
        }

        // 전송에 실제 반영된 값으로 표시 상태 갱신
        _selectedStrategy.HasLocalEdits = false;
        OnPropertyChanged(nameof(HasLocalEdits));

        IsPublishEnabled = false;
    }

    /// <summary>
    /// 운용 중인 전략에 수정사항 반영
    /// - 익절, 손절, 상단매도 슬롯: 운영상태가 미실행일 때만 가격 반영
    /// </summary>
    private static void ApplyModifiedStrategyToActiveExecution(StrategyItem updated)
    {
        // Copies edited prices into the running execution with the same strategy id, pairing slots
        // by position up to the shorter list. Only slots still Waiting change, so other slots keep
        // their prices. Buy and sell-down slots are not touched, and no matching execution means
        // no change.
        var activeExec = StrategyContext.ActiveExecutions
            .FirstOrDefault(e => e.StrategyId == updated.StrategyId);
        if (activeExec == null) return;

        // 익절, 손절, 상단매도: 미실행 상태만 수정 반영
        for (int i = 0; i < updated.TakeProfitSlots.Count && i < activeExec.TakeProfitSlots.Count; i++)
        {
            if (activeExec.TakeProfitSlots[i].Status == SplitStatus.Waiting)
                activeExec.TakeProfitSlots[i].Price = updated.TakeProfitSlots[i].Price;
        }
        for (int i = 0; i < updated.StopLossSlots.Count && i < activeExec.StopLossSlots.Count; i++)
        {
            if (activeExec.StopLossSlots[i].Status == SplitStatus.Waiting)
                activeExec.StopLossSlots[i].Price = updated.StopLossSlots[i].Price;
        }
        for (int i = 0; i < updated.SellUpSlots.Count && i < activeExec.SellUpSlots.Count; i++)
        {
            if (activeExec.SellUpSlots[i].Status == SplitStatus.Waiting)
                activeExec.SellUpSlots[i].Price = updated.SellUpSlots[i].Price;
        }
    }

    // ── 실시간 시세 구독 ──
    private async void SubscribeRealTimePrice(StrategyItem entry)
    {
        // Ensures price updates for the item's code. A code already in _priceCallbacks only gets a
        // fresh snapshot pushed through its existing callback. Otherwise a callback is registered,
        // a snapshot requested and the real-time feed subscribed; the callback is removed if the
        // subscription fails, so a later call retries in full.
        var code = entry.StockCode;
        if (_priceCallbacks.ContainsKey(code))
        {
            var existItem = StockContext.StockItems.FirstOrDefault(s => s.Code == code);
            // JangType from the stock list is used when positive. Otherwise it falls back to 88
            // for codes containing letters and 1 for all-digit codes, the same letter test
            // StrategyFilter uses for markets.
            int existJangType = existItem?.JangType > 0 ? existItem.JangType
                : (code.Any(char.IsLetter) ? 88 : 1);
            await _yuantaService.RequestStockPrice(code, existJangType, _priceCallbacks[code]);
            return;
        }

        _priceCallbacks[code] = (stockCode, tick) =>
        {
            // Updates run through the dispatcher so list items bound to the UI change on its
            // thread. Every listed strategy with this code is updated, which is why one callback
            // per code is enough; nothing happens when there is no current Application.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                foreach (var s in StrategyList.Where(s => s.StockCode == stockCode))
                {
                    s.CurrentPrice = tick.Close;
                    s.Rate = tick.Rate;
                }
            });
        };

        var stockItem = StockContext.StockItems.FirstOrDefault(s => s.Code == code);
        int jangType = stockItem?.JangType > 0 ? stockItem.JangType
            : (code.Any(char.IsLetter) ? 88 : 1);
        await _yuantaService.RequestStockPrice(code, jangType, _priceCallbacks[code]);

        var (success, _) = await _yuantaService.RequestRealTimePrice(code, _priceCallbacks[code]);
        if (!success)
            _priceCallbacks.TryRemove(code, out _);
    }

    /// <summary>
    /// 퍼센트 → 계산 → 무조건 슬롯 가격 덮어쓰기.
    /// - 슬롯 값에는 퍼센트 부호(+/-)를 포함하지 않음
    /// - PercentSign은 UI 색상(부등호 기호) 표시에만 사용
    /// - 계산 시점의 PercentSign으로 방향을 결정하여 StrategyType으로 오전환 방지
    /// - 해외 종목은 소수 2자리 이상이면 트리거 스킵
    /// </summary>
    private void ConvertSlotPriceFromPercent(object? param)
    {
        // Treats a slot price strictly between 0 and 100 as a percentage of the selected item's
        // current price and overwrites it with the computed price, using the slot's sign for
        // direction. Nothing happens without a sign, a selected item or a positive current price.
        if (param is not PriceSlot slot) return;
        if (slot.Price <= 0 || slot.Price >= 100) return;
        if (slot.PercentSign == 0) return;

        var refItem = _selectedStrategy;
        if (refItem == null || refItem.CurrentPrice <= 0) return;

        bool isUS = _selectedStrategy.Market == MarketType.Overseas;
        // For US items, a value with two or more decimals, such as 12.34, is taken as a real price
        // and left alone, while 5 or 2.5 is converted.
        if (isUS && GetDecimalPlaces(slot.Price) >= 2) return;

        // PercentSign 기반 방향 결정: 오전환 방지
        double raw = refItem.CurrentPrice * (1 + slot.PercentSign * slot.Price / 100.0);
        slot.Price = isUS ? Math.Round(raw, 2) : RoundToHogaUnit(raw);
        // PercentSign 원본 유지 (UI 색상용)
    }
}
