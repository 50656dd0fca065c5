/*
 * Drives the bottom strategy lists (system, self and watchlist), the right strategy panel, the
 * account summary figures and the handling of engine strategy-step events. Each selection setter
 * stores the new value and rebuilds the right panel through ApplyRightPanelState only while its
 * own bottom tab is open. The summary getters recompute from AccountContext.MyAccountBalance on
 * every read and branch on IsUSA, so RefreshAccountSummary has to raise their change notifications
 * before bindings show new values. OnStrategyStateChanged pushes each step change into the stored
 * strategy item, the matching balance rows and a notification. Self strategies are created with
 * default slots and started either through _strategyOps or by building a StrategyExecution for
 * Engine.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using HtsClient.Globals;
using HtsClient.Enums;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Models.Strategy;
using HtsClient.Operations;
using HtsClient.Services;
using HtsClient.Views;

namespace HtsClient.ViewModels;

public partial class MainHtsViewModel : ObservableObject
{
    // ======================================================================
    // 하단 탭 상태와 전략 토글 상태
    // ======================================================================
    // 시스템 전략 리스트의 선택과 신규 항목 강조를 관리한다.
    private void ApplySystemStrategyPanel(StrategyItem? item, bool allowStockSwitch = true)
    {
        // Panel state is reset first, so every branch below starts from ClearStrategyPanel's state
        // and sets only the card, overlay or flags of its own case.
        ClearStrategyPanel();

        // With no selection the card becomes an empty None-kind strategy, the content is hidden
        // and the no-strategy text is shown.
        if (item == null)
        {
            IsSelectedSystemStrategyStockHeld = false;
            CurrentStrategy = new StrategyCardViewModel { StrategyKind = StrategyKind.None };
            IsStrategyContentHidden = true;
            ShowNoStrategyText = true;
            return;
        }

        // When allowStockSwitch is false, or the item has a null or empty code, the current stock
        // stays, but the checks below still use item.StockCode.
        if (allowStockSwitch && !string.IsNullOrEmpty(item.StockCode))
        {
            StockName = item.StockName;
            StockCode = item.StockCode;
        }

        // A stock counts as held only when the first balance row with the same code has hasCount
        // above zero.
        MyBalance? balance = AccountContext.MyAccountBalance.MyBalances
            .FirstOrDefault(b => b.code == item.StockCode);
        IsSelectedSystemStrategyStockHeld = balance != null && balance.hasCount > 0;

        // ExpiryAt is compared with UtcNow, so it is treated as UTC, and a strategy is already
        // expired at exactly ExpiryAt.
        bool isExpired = DateTime.UtcNow >= item.ExpiryAt;
        bool isModified = item.IsModifiedStrategy;

        // The subscription is looked up by stock code only, so at most one subscribed strategy per
        // stock is considered here, and its StrategyId decides between the two cases below.
        var subscribed = StrategyContext.SubscribedStrategies.FirstOrDefault(s => s.StockCode == item.StockCode);
        bool isSameSubscribed = subscribed != null && subscribed.StrategyId == item.StrategyId;
        bool isOtherSubscribed = subscribed != null && subscribed.StrategyId != item.StrategyId;

        // The selected strategy is the one already subscribed: it is shown as is and the hold,
        // expiry and modified checks are skipped.
        if (isSameSubscribed)
        {
            LoadStrategyFromItem(subscribed!);
            return;
        }

        // Another strategy is subscribed on this stock: the card shows that subscribed strategy,
        // and the checks run in the order not held, expired, modified, with the first match
        // winning. For example, a stock that is not held and whose strategy has expired shows only
        // the strategy overlay.
        if (isOtherSubscribed)
        {
            LoadStrategyFromItem(subscribed!);

            if (!_isSelectedSystemStrategyStockHeld)
            {
                ShowStrategyOverlay = true;
                return;
            }

            if (isExpired)
            {
                ShowExpiredOverlay = true;
                return;
            }

            if (isModified)
            {
                ShowModifiedOverlay = true;
                return;
            }

            // Replacing the subscribed strategy is offered only when the stock is held and the
            // selected strategy is neither expired nor modified.
            IsStrategyReplaceable = true;
            IsWatchActivatable = true;
            return;
        }

        // Nothing is subscribed on this stock: the same ordered checks apply, but the card is left
        // as an empty None-kind strategy in every case.
        if (!_isSelectedSystemStrategyStockHeld)
        {
            CurrentStrategy = new StrategyCardViewModel { StrategyKind = StrategyKind.None };
            ShowStrategyOverlay = true;
            return;
        }

        if (isExpired)
        {
            CurrentStrategy = new StrategyCardViewModel { StrategyKind = StrategyKind.None };
            ShowExpiredOverlay = true;
            return;
        }

        if (isModified)
        {
            CurrentStrategy = new StrategyCardViewModel { StrategyKind = StrategyKind.None };
            ShowModifiedOverlay = true;
            return;
        }

        // All checks passed and nothing is subscribed, so the card stays empty and only watch
        // activation is enabled.
        CurrentStrategy = new StrategyCardViewModel { StrategyKind = StrategyKind.None };
        IsWatchActivatable = true;
    }

    public StrategyItem? SelectedSystemStrategy
    {
        get => _selectedSystemStrategy;
        set
        {
            // SetProperty returns false when the same item is selected again, so reselecting
            // neither clears flags nor rebuilds the panel.
            if (SetProperty(ref _selectedSystemStrategy, value))
            {
                if (value != null)
                {
                    // Selecting an item marks it as seen. The global new flag is cleared only when
                    // none of the items the view currently enumerates is still new.
                    value.IsNew = false;

                    if (_systemStrategiesView.Cast<StrategyItem>().All(s => !s.IsNew))
                        HasNewSystemStrategy = false;
                }

                // The right panel is rebuilt only while bottom tab 3 is selected.
                if (_selectedBottomTabIndex == 3)
                    ApplyRightPanelState(allowTabSwitch: true);
            }
        }
    }

    // 3초 뒤 신규 표시(IsNew)를 모두 해제하고 저장한다.
    private async Task ResetSystemStrategyIsNewAfterDelay()
    {
        // Each call cancels the pending delay of the previous call, so only the latest call's 3000
        // ms timer clears the flags, and repeated calls restart the wait.
        _resetIsNewCts?.Cancel();
        _resetIsNewCts = new CancellationTokenSource();
        var token = _resetIsNewCts.Token;

        try
        {
            // A cancelled delay throws TaskCanceledException, and the method then returns without
            // touching any flag.
            await Task.Delay(3000, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // The flags are cleared on the dispatcher thread; when Application.Current or its
        // Dispatcher is null, nothing is cleared or saved.
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            foreach (var item in _systemStrategiesView)
                ((StrategyItem)item).IsNew = false;

            // The whole AllStrategies list is saved, so the cleared flags persist, including those
            // of items the view filters out.
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
        });
    }

    // ======================================================================
    // 관심종목 영역
    // ======================================================================
    public ICollectionView WatchlistItems => _watchlistView;

    public WatchlistDisplayItem? SelectedWatchlistItem
    {
        get => _selectedWatchlistItem;
        set
        {
            // A null selection is stored but changes neither the stock nor the panel; only tab 5
            // triggers a panel rebuild.
            if (SetProperty(ref _selectedWatchlistItem, value) && value != null)
            {
                StockName = value.Name;
                StockCode = value.Code;

                if (_selectedBottomTabIndex == 5)
                    ApplyRightPanelState(allowTabSwitch: true);
            }
        }
    }

    // ======================================================================
    // 자가전략 편집/선택 상태
    // ======================================================================
    public ICollectionView SelfStrategies => _selfStrategiesView;

    public StrategyItem? SelectedSelfStrategy
    {
        get => _selectedSelfStrategy;
        set
        {
            if (SetProperty(ref _selectedSelfStrategy, value))
            {
                // The panel is rebuilt from the new self-strategy selection only while bottom tab
                // 4 is open.
                if (_selectedBottomTabIndex == 4)
                    ApplyRightPanelState(allowTabSwitch: true);
            }
        }
    }

    /// <summary>
    /// Recomputed on each read from the current EditBuySlots; true when at least one slot is
    /// locked.
    /// </summary>
    public bool HasLockedBuySlots => EditBuySlots.Any(s => s.IsLocked);

    public bool IsEditingStrategy
    {
        get => _isEditingStrategy;
        set => SetProperty(ref _isEditingStrategy, value);
    }

    public string SelfStrategyType
    {
        get => _selfStrategyType;
        set => SetProperty(ref _selfStrategyType, value);
    }

    /// <summary>선택된 자가전략의 실행 단계가 매수완료(BuyEnd)일 때만 true</summary>
    public bool CanConvertToSell
    {
        get => _canConvertToSell;
        set => SetProperty(ref _canConvertToSell, value);
    }

    private void RefreshCanConvertToSell()
    {
        // False when there is no selection, no execution with that id, or an execution whose step
        // is anything other than BuyEnd.
        if (_selectedSelfStrategy == null) { CanConvertToSell = false; return; }
        var exec = StrategyContext.GetExecutionById(_selectedSelfStrategy.StrategyId);
        CanConvertToSell = exec != null && exec.Step == StrategyStep.BuyEnd;
    }

    // ======================================================================
    // 브로커 계좌 요약 (내 잔고의 전략 선택 체크 + D+2/계좌 요약용 데이터)
    // ======================================================================
    // UI에서 내 잔고 리스트를 직접 바인딩할 때 사용하는 뷰
    public ICollectionView MyBalances => _myBalancesView;

    /// <summary>DataGrid 정렬 방향을 내 잔고 뷰에 적용</summary>
    public void ApplyMyBalanceSort(string propertyName, ListSortDirection? direction)
    {
        // Clearing first leaves at most one sort key. A null direction or an empty property name
        // leaves the view unsorted, which matches a DataGrid column cycling back to no sort.
        _myBalancesView.SortDescriptions.Clear();
        if (direction.HasValue && !string.IsNullOrEmpty(propertyName))
            _myBalancesView.SortDescriptions.Add(new SortDescription(propertyName, direction.Value));
    }

    /// <summary>DataGrid 정렬 방향을 자가전략 뷰에 적용</summary>
    public void ApplySelfStrategySort(string propertyName, ListSortDirection? direction)
    {
        _selfStrategiesView.SortDescriptions.Clear();
        if (direction.HasValue && !string.IsNullOrEmpty(propertyName))
            _selfStrategiesView.SortDescriptions.Add(new SortDescription(propertyName, direction.Value));
    }

    /// <summary>DataGrid 정렬 방향을 시스템 전략 뷰에 적용</summary>
    public void ApplySystemStrategySort(string propertyName, ListSortDirection? direction)
    {
        _systemStrategiesView.SortDescriptions.Clear();
        if (direction.HasValue && !string.IsNullOrEmpty(propertyName))
            _systemStrategiesView.SortDescriptions.Add(new SortDescription(propertyName, direction.Value));
    }

    public MyAccountBalance MyAccountBalance => AccountContext.MyAccountBalance;

    // ======================================================================
    // 브로커 계좌 요약 영역
    // ======================================================================
    public double TotalProfit
    {
        // Domestic profit is the sum of profit over the balance rows of the current market; US
        // profit is total evaluation minus total book amount, so 1,200 against 1,000 gives 200.
        get
        {
            if (!IsUSA)
                return AccountContext.MyAccountBalance.MyBalances.Where(b => MatchesCurrentMarket(b.code)).Sum(x => x.profit);
            return AccountContext.MyAccountBalance.UsdTotalEvalAmt - AccountContext.MyAccountBalance.UsdTotalBookAmt;
        }
    }

    public double TotalProfitRate
    {
        get
        {
            // The rate is profit divided by a base times 100, and a zero base yields 0 instead of
            // dividing. Example: 200 / 1,000 × 100 = 20. The domestic base is the summed useMoney
            // of the current-market rows.
            if (IsUSA)
            {
                var total = AccountContext.MyAccountBalance.UsdTotalBookAmt;
                return total == 0 ? 0 : (TotalProfit / total) * 100.0;
            }
            var totalAmount = AccountContext.MyAccountBalance.MyBalances.Where(b => MatchesCurrentMarket(b.code)).Sum(x => x.useMoney);
            return totalAmount == 0 ? 0 : (TotalProfit / totalAmount) * 100.0;
        }
    }

    public double EstimatedAsset
    {
        get
        {
            // US assets are evaluation plus UsdBal2; domestic assets are d2_dpo plus the summed
            // profitMoney of the current-market rows.
            if (IsUSA)
                return AccountContext.MyAccountBalance.UsdTotalEvalAmt + AccountContext.MyAccountBalance.UsdBal2;
            double unusedAmount = AccountContext.MyAccountBalance.MyBalances.Where(b => MatchesCurrentMarket(b.code)).Sum(x => x.profitMoney);
            return AccountContext.MyAccountBalance.d2_dpo + unusedAmount;
        }
    }

    public string EstimatedAssetDisplay
    {
        get
        {
            // #,0 groups thousands with no decimals for won; dollars keep two decimals.
            if (!IsUSA) return $"{EstimatedAsset:#,0}원";
            return $"${EstimatedAsset:#,0.00}";
        }
    }

    public double OrderableCash
    {
        get
        {
            if (!IsUSA) return AccountContext.MyAccountBalance.OrderableCash;
            return AccountContext.MyAccountBalance.UsdCashBalance;
        }
    }

    /// <summary>
    /// For negative US values the sign goes before the dollar sign by formatting Math.Abs, so
    /// -1234.5 shows as "-$1,234.50". Domestic negatives get their minus from the number format
    /// itself.
    /// </summary>
    public string TotalProfitDisplay => IsUSA
        ? (TotalProfit >= 0 ? $"+${TotalProfit:#,0.00}" : $"-${Math.Abs(TotalProfit):#,0.00}")
        : (TotalProfit >= 0 ? $"+{TotalProfit:#,0}" : $"{TotalProfit:#,0}");

    /// <summary>
    /// F2 rounds to two decimals, and zero shows as "(+0.00%)".
    /// </summary>
    public string TotalProfitRateDisplay => TotalProfitRate >= 0 ? $"(+{TotalProfitRate:F2}%)" : $"({TotalProfitRate:F2}%)";

    public string TotalAssetDisplay => EstimatedAssetDisplay;

    public string DPlus2Label =>
        !IsUSA ? "D+2" : "USD";

    public string DPlus2Display =>
            !IsUSA ? $"{AccountContext.MyAccountBalance.d2_dpo:#,0}" : $"${AccountContext.MyAccountBalance.UsdBal2:#,0.00}";

    // 현재 시장 기준 포트폴리오 사용 수량을 계산한다.
    public string HoldingPortDisplay
    {
        get
        {
            // Both the used and the maximum port counts come from the market selected by IsUSA.
            int used = IsUSA
                ? PortfolioContext.OverseasUsedPortCount
                : PortfolioContext.DomesticUsedPortCount;
            int max = IsUSA
                ? PortfolioContext.OverseasPortMaxCount
                : PortfolioContext.DomesticPortMaxCount;
            return $"보유 {used}포트/{max}포트";
        }
    }

    /// <summary>
    /// Zero profit maps to the flat brush.
    /// </summary>
    public SolidColorBrush TotalProfitBrush =>
        TotalProfit > 0 ? _summaryRaiseBrush : TotalProfit < 0 ? _summaryFallBrush : _summaryFlatBrush;

    public void RefreshAccountSummary()
    {
        // The balance model is notified first. Each derived getter recomputes on read, so raising
        // these names is what makes bindings fetch the new figures.
        AccountContext.MyAccountBalance.NotifyAccountSummaryChanged();

        OnPropertyChanged(nameof(TotalProfit));
        OnPropertyChanged(nameof(TotalProfitRate));
        OnPropertyChanged(nameof(TotalProfitDisplay));
        OnPropertyChanged(nameof(TotalProfitRateDisplay));
        OnPropertyChanged(nameof(TotalProfitBrush));
        OnPropertyChanged(nameof(SelfHoldingVolume));
        OnPropertyChanged(nameof(EstimatedAsset));
        OnPropertyChanged(nameof(EstimatedAssetDisplay));
        OnPropertyChanged(nameof(OrderableCash));
        OnPropertyChanged(nameof(TotalAssetDisplay));
        OnPropertyChanged(nameof(DPlus2Display));
        OnPropertyChanged(nameof(HoldingPortDisplay));
    }

    // ======================================================================
    // 전략 상태 갱신 엔트리
    // ======================================================================
    public void RefreshCurrentStrategy()
    {
        // Tabs 1 and 2 and edit mode skip the refresh, so an open edit isn't overwritten.
        // allowTabSwitch false keeps the current tab.
        if (_selectedBottomTabIndex == 1 || _selectedBottomTabIndex == 2) return;
        if (_isEditingStrategy) return;

        ApplyRightPanelState(allowTabSwitch: false);
    }

    private void OnStrategyStateChanged(string stockCode, StrategyStep step, StrategyExecution exec)
    {
        // Only an event for the stock on screen refreshes the panel, and only one for the selected
        // self strategy's stock re-evaluates the sell conversion.
        if (stockCode == StockCode)
            RefreshCurrentStrategy();

        if (_selectedSelfStrategy?.StockCode == stockCode)
            RefreshCanConvertToSell();

        // The stored item is found by StrategyId, and its status text is derived from the step.
        // BuyEnd reads "실행중" for sell strategies, and unlisted steps give an empty string.
        var item = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == exec.StrategyId);
        if (item != null)
        {
            item.ExecutionStatus = exec.Step switch
            {
                StrategyStep.WaitBuy => "매수감시",
                StrategyStep.Buying => "매수진행",
                StrategyStep.BuyEnd => exec.IsSellStrategy ? "실행중" : "매수완료",
                StrategyStep.Selling => "매도진행",
                StrategyStep.SellEnd => "매도완료",
                StrategyStep.Stop => "손절",
                StrategyStep.Profit => "익절",
                StrategyStep.Cancel => "중지됨",
                StrategyStep.End => "종료",
                _ => string.Empty
            };
        }

        // Order levels are synced only when the event's stock is on screen and the selected self
        // strategy is this same execution.
        if (stockCode == StockCode && _selectedSelfStrategy?.StrategyId == exec.StrategyId)
            OrderLevelContext.SyncFromExecution(exec);

        // Every balance row for this stock is updated. The buy type is SystemStrategy only when
        // Kind is System, and every other kind maps to COW.
        foreach (var balance in AccountContext.MyAccountBalance.MyBalances.Where(b => b.code == stockCode))
        {
            balance.byStrategy = exec.IsRunning;
            balance.StockBuyType = exec.Kind == StrategyKind.System ? StockBuyType.SystemStrategy : StockBuyType.COW;
            // Step None clears the step text shown on the balance row.
            balance.StrategyStepText = step == StrategyStep.None ? string.Empty : exec.StepText;
        }

        // The summary is refreshed only on steps where a buy or sell has finished or the strategy
        // has ended.
        if (step is StrategyStep.BuyEnd or StrategyStep.SellEnd or StrategyStep.Stop or StrategyStep.Profit or StrategyStep.End)
            RefreshAccountSummary();

        // ── 전략 알림 ────────────────────────────────────
        var stockName = item?.StockName ?? stockCode;
        // alertStep starts as the reported step and is set to None in the cases below before it is
        // passed to NotifyStrategyState.
        var alertStep = step;

        if (step == StrategyStep.BuyEnd && exec != null)
        {
            // A BuyEnd that arrives after any sell-side slot was already filled or ordered gets no
            // buy-complete alert.
            bool hasSellLegacy =
                exec.StopLossSlots.Any(s => s.IsFilled || s.Status == SplitStatus.Ordered)
                || exec.TakeProfitSlots.Any(s => s.IsFilled || s.Status == SplitStatus.Ordered)
                || exec.SellUpSlots.Any(s => s.IsFilled || s.Status == SplitStatus.Ordered)
                || exec.SellDnSlots.Any(s => s.IsFilled || s.Status == SplitStatus.Ordered);

            if (hasSellLegacy)
                alertStep = StrategyStep.None;
        }

        // Stop and Profit alerts are kept only when at least one slot of that kind has actually
        // filled.
        if (step == StrategyStep.Stop && exec != null)
        {
            if (!exec.StopLossSlots.Any(s => s.IsFilled))
                alertStep = StrategyStep.None;
        }

        if (step == StrategyStep.Profit && exec != null)
        {
            if (!exec.TakeProfitSlots.Any(s => s.IsFilled))
                alertStep = StrategyStep.None;
        }

        // The slot number is the count of filled slots of the alerted kind; with two of three
        // stop-loss slots filled it is 2. Every other step sends 0.
        var slotNo = 0;
        if (alertStep == StrategyStep.Stop && exec != null)
            slotNo = exec.StopLossSlots.Count(s => s.IsFilled);
        else if (alertStep == StrategyStep.Profit && exec != null)
            slotNo = exec.TakeProfitSlots.Count(s => s.IsFilled);

        NotificationService.NotifyStrategyState(stockName, alertStep, slotNo);
    }

    private void OnCreateSelfStrategy()
    {
        // The search dialog is modal; cancelling it or selecting nothing returns without creating
        // anything.
        var vm = new StockSearchViewModel(Market);
        var window = new Views.StockSearchWindow(vm)
        {
            Owner = Application.Current.MainWindow
        };

        if (window.ShowDialog() != true || vm.SelectedItem == null) return;

        var selected = vm.SelectedItem;

        // A running strategy on the stock only triggers an info message, and creation continues
        // anyway.
        if (StrategyContext.IsRunning(selected.Code))
        {
            AlertDialog.Show(
                $"{selected.Name}({selected.Code})은 이미 전략이 실행 중입니다.\n" +
                "새 전략을 생성할 수 있지만, 실행은 기존 전략 중지 후 가능합니다.",
                "안내",
                AlertType.Info);
        }

        // New self strategies start Pending and expire 6 hours after creation in UTC, which
        // ApplySystemStrategyPanel-style checks compare against UtcNow.
        var item = new StrategyItem
        {
            StockName = selected.Name,
            StockCode = selected.Code,
            Kind = "단기",
            Reason = string.Empty,
            Status = StrategyStatus.Pending,
            StrategyItemKind = StrategyKind.Self,
            CreatedAt = DateTime.UtcNow,
            ExpiryAt = DateTime.UtcNow.AddHours(6),
            Market = IsUSA ? MarketType.Overseas : MarketType.Domestic
        };

        // 기본 슬롯: 매수 1차(시장가), 2차(지정가)
        item.BuySlots.Add(new PriceSlot { Index = 1, IsMarket = true, Price = 0, PercentSign = -1 });
        // Prices start at 0. PercentSign is -1 for the buy and stop-loss slots and +1 for the
        // take-profit slot.
        item.BuySlots.Add(new PriceSlot { Index = 2, IsMarket = false, Price = 0, PercentSign = -1 });

        // 기본 슬롯: 손절 1차, 익절 1차
        item.StopLossSlots.Add(new PriceSlot { Index = 1, Price = 0, PercentSign = -1 });
        item.TakeProfitSlots.Add(new PriceSlot { Index = 1, Price = 0, PercentSign = 1 });

        // The item is inserted at index 0 and saved before it is selected, so it is already in the
        // list when the selection is made.
        StrategyContext.AllStrategies.Insert(0, item);
        StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);

        // 생성된 항목을 선택하고 하단 탭을 전환한 뒤 편집 모드로 진입한다.
        StockName = selected.Name;
        StockCode = selected.Code;
        // The selection is set before the tab switches to 4, and edit mode is turned on last,
        // after which RefreshCurrentStrategy skips panel updates until editing ends.
        SelectedSelfStrategy = item;
        SelectedBottomTabIndex = 4;

        IsEditingStrategy = true;
        LoadEditSlots();
    }

    private void OnExecuteSelfStrategy(StrategyItem item)
    {
        // A null item or a null Engine returns silently, even when _strategyOps is available.
        if (item == null || Engine == null) return;

        // Declining the consent dialog stops here, before anything is executed.
        if (!ConfirmDialog.ShowConfirm(
            "본 서비스는 사용자가 직접 선택한 종목과 직접 설정한 " +
            "매수 가격, 손절 가격, 익절 가격, 수량 및 기타 주문 조건을 기준으로 " +
            "해당 조건 충족 시 주문 실행(예약주문)을 보조하는 서비스입니다.\n\n" +
            "회사는 종목 선택, 매수·매도 시점, 가격 및 수량을 결정하지 않으며, " +
            "사용자가 직접 입력한 조건에 따라 주문 전달 및 조건 감시 기능만 제공합니다.\n\n" +
            "사용자는 주문 조건을 충분히 확인한 후 직접 동의하여 실행해야 합니다.\n\n" +
            "※ 자가전략은 KRX 정규장 기준으로 운영되며, KRX 시장에만 적용됩니다.\n\n" +
            "※ 자가전략의 생성 및 실행에 따른 최종 투자 판단과 손익에 대한 모든 책임은 사용자 본인에게 있습니다.\n\n" +
            "동의하십니까?",
            "자가전략 실행 안내"))
        {
            return;
        }

        // When _strategyOps exists it handles execution entirely, and the Engine path below is
        // used only when it is null.
        if (_strategyOps != null)
        {
            var result = _strategyOps.ExecuteStrategy(item.StrategyId);
            if (result.Success)
                RefreshCurrentStrategy();
            else
                AlertDialog.Show("전략 실행 실패:\n" + result.Message, "전략 실행 오류", AlertType.Warning);
            return;
        }

        // 주문 방식 추론
        bool isSell = item.BidAsk is StrategyBidAsk.NewBid or StrategyBidAsk.ModBid;
        bool isMarketMode = isSell
            ? item.SellUpSlots.Concat(item.SellDnSlots).Any(s => s.IsMarket)
            : item.BuySlots.Any(s => s.IsMarket);

        var exec = new StrategyExecution
        {
            StrategyId = item.StrategyId,
            StockCode = item.StockCode,
            StockName = item.StockName,
            Kind = item.StrategyItemKind,
            Method = isMarketMode ? StrategyMethod.RealTime : StrategyMethod.PriceWatch,
            BidAsk = item.BidAsk,
            ExpiryAt = item.ExpiryAt,
            Description = item.Reason,
            Market = item.Market
        };

        // ExecutionSlot 합성
        if (isSell)
        {
            // Sell strategies copy only the sell-up and sell-down slots, and buy strategies copy
            // the buy and take-profit slots. Stop-loss slots are copied in both cases.
            foreach (var s in item.SellUpSlots) exec.SellUpSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.SellUpSplit));
            foreach (var s in item.SellDnSlots) exec.SellDnSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.SellDnSplit));
        }
        else
        {
            foreach (var s in item.BuySlots) exec.BuySlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.BuySplit));
            foreach (var s in item.TakeProfitSlots) exec.TakeProfitSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.Profit));
        }

        foreach (var s in item.StopLossSlots) exec.StopLossSlots.Add(ExecutionSlot.FromPriceSlot(s, SplitType.Stop));

        // A zero or negative item price is passed to the engine as 0.
        exec.CurrentPrice = item.CurrentPrice > 0 ? item.CurrentPrice : 0d;

        // The strategies are saved and the panel refreshed only when the engine reports success; a
        // failure only shows its message.
        var startResult = Engine.StartStrategy(exec, exec.CurrentPrice);
        if (startResult.Success)
        {
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            RefreshCurrentStrategy();
        }
        else
            AlertDialog.Show("전략 실행 실패:\n" + startResult.Message, "전략 실행 오류", AlertType.Warning);
    }
}
