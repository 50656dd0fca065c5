/*
 * Drives the right-hand strategy panel of the main trading view model, along with the self-order
 * correction options and the portfolio allocation settings. Selecting a bottom tab, selecting a
 * right-panel tab, or a change to the strategy collection all lead to ApplyRightPanelState. That
 * method resolves the stock code for the current selection, chooses a right-panel tab, and hands
 * off to the watch-alert, self-strategy or system-strategy content builders. Each builder first
 * resets the shared panel flags and order groups through ClearStrategyPanel. LoadStrategyFromItem
 * then fills OrderLevelContext with price slots and builds a StrategyCardViewModel, and chart
 * strategy lines are updated last. Pending server updates load in the background and re-render the
 * panel only if the same item is still shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Services;
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Models.Order;
using HtsClient.Models.Strategy;
using HtsClient.ViewModels.Chart;

namespace HtsClient.ViewModels;

public partial class MainHtsViewModel : ObservableObject
{
    /// <summary>
    /// Market and normal correction modes share one flag seen from two sides, so both properties
    /// are raised on each change. Entering market mode also resets SelfCorrPrice to 0.
    /// </summary>
    public bool IsCorrMarketOrder
    {
        get => _isCorrMarketOrder;
        set
        {
            if (_isCorrMarketOrder == value) return;
            _isCorrMarketOrder = value;
            OnPropertyChanged(nameof(IsCorrMarketOrder));
            OnPropertyChanged(nameof(IsCorrNormalOrder));
            if (value)
                SelfCorrPrice = 0;
        }
    }

    /// <summary>
    /// Setting true clears the market flag. Setting false is ignored, so this mode is left only by
    /// setting IsCorrMarketOrder to true.
    /// </summary>
    public bool IsCorrNormalOrder
    {
        get => !_isCorrMarketOrder;
        set
        {
            if (value)
                IsCorrMarketOrder = false;
        }
    }

    public ICommand SelfCorrActionCommand { get; }
    public ICommand SelfCorrCancelCommand { get; }

    public ObservableCollection<PortfolioDonutItem> DonutSegmentViewModels => _portfolioSegments;

    /// <summary>
    /// AutoPerStockAmount and HoldingPortDisplay both read PortCount, so they are raised together
    /// with it.
    /// </summary>
    public int PortCount
    {
        get => _portCount;
        set
        {
            if (_portCount == value) return;
            _portCount = value;
            OnPropertyChanged(nameof(PortCount));
            OnPropertyChanged(nameof(AutoPerStockAmount));
            OnPropertyChanged(nameof(HoldingPortDisplay));
        }
    }

    /// <summary>
    /// CashRate is read as a percentage held back from the per-stock allocation, so
    /// AutoPerStockAmount is raised with it.
    /// </summary>
    public int CashRate
    {
        get => _cashRate;
        set
        {
            if (_cashRate == value) return;
            _cashRate = value;
            OnPropertyChanged(nameof(CashRate));
            OnPropertyChanged(nameof(AutoPerStockAmount));
        }
    }

    public bool IsManualBuyAmount
    {
        get => _isManualBuyAmount;
        set
        {
            if (_isManualBuyAmount == value) return;
            _isManualBuyAmount = value;
            OnPropertyChanged(nameof(IsManualBuyAmount));
        }
    }

    public double ManualBuyAmount
    {
        get => _manualBuyAmount;
        set
        {
            if (_manualBuyAmount.Equals(value)) return;
            _manualBuyAmount = value;
            OnPropertyChanged(nameof(ManualBuyAmount));
        }
    }

    /// <summary>
    /// Splits free cash over the unused portfolio slots after reserving CashRate percent. It
    /// returns 0 when no slot is free or cash is not positive. Domestic example: PortCount 10 with
    /// 4 used gives 6 slots, and d2_dpo 1,000,000 minus 100,000 pending leaves 900,000. At CashRate
    /// 10 that becomes 810,000, and 810,000 / 6 = 135,000.
    /// </summary>
    public double AutoPerStockAmount
    {
        get
        {
            if (IsUSA)
            {
                // The overseas branch uses the overseas used-slot count and USD cash minus USD
                // pending money, and keeps the fractional result.
                int portA = PortCount - PortfolioContext.OverseasUsedPortCount;
                if (portA <= 0) return 0;
                double usdA = AccountContext.MyAccountBalance.UsdCashBalance - PortfolioContext.UsdPendingMoney;
                if (usdA <= 0) return 0;
                return usdA * (1.0 - CashRate / 100.0) / portA;
            }

            int portD = PortCount - PortfolioContext.DomesticUsedPortCount;
            if (portD <= 0) return 0;
            long depD = (long)AccountContext.MyAccountBalance.d2_dpo - PortfolioContext.PendingMoney;
            if (depD <= 0) return 0;
            // The cast and the long-by-int division both truncate, so the domestic amount is whole
            // units. For example, 1,000,000 over 3 slots gives 333,333.
            return (long)(depD * (1.0 - CashRate / 100.0)) / portD;
        }
    }

    public ICommand ApplyPortSettingCommand { get; }

    public string PendingUpdateLabel
    {
        get => _pendingUpdateLabel;
        set
        {
            // SetProperty returns true only on a real change, so HasPendingUpdate is re-raised
            // only when the label actually changes.
            if (SetProperty(ref _pendingUpdateLabel, value))
                OnPropertyChanged(nameof(HasPendingUpdate));
        }
    }
    public bool HasPendingUpdate => !string.IsNullOrEmpty(_pendingUpdateLabel);

    public StrategyCardViewModel CurrentStrategy
    {
        get => _currentStrategy;
        set
        {
            // IsSystemStrategy is derived from the card's kind, so it is raised whenever the card
            // is replaced.
            if (_currentStrategy == value) return;
            _currentStrategy = value;
            OnPropertyChanged(nameof(CurrentStrategy));
            OnPropertyChanged(nameof(IsSystemStrategy));
        }
    }

    public bool IsSystemStrategy
    {
        get => CurrentStrategy.StrategyKind == StrategyKind.System;
    }

    public int SelectedRightPanelTab
    {
        get => _selectedRightPanelTab;
        // The setter does not store the value directly. It reruns ApplyRightPanelState with the
        // value as forcedTab, so the stored tab can differ from the requested one, for example 0
        // when bottom tab 1 or 2 is active and 0 is requested.
        set => ApplyRightPanelState(forcedTab: value);
    }

    public ICommand SelectWatchAlertTabCommand => new RelayCommand(_ =>
        ApplyRightPanelState(forcedTab: 0));

    public ICommand SelectSelfStrategyTabCommand => new RelayCommand(_ =>
        ApplyRightPanelState(forcedTab: 1));

    /// <summary>
    /// Runs when the strategy collection changes. The refresh is queued on the UI dispatcher and
    /// skipped while a strategy is being edited. It keeps the current right tab (allowTabSwitch
    /// false), so a background update neither jumps tabs nor changes the displayed stock.
    /// </summary>
    private void OnAllStrategiesChangedForRightPanelTab(
        object sender,
        NotifyCollectionChangedEventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isEditingStrategy) return;
            ApplyRightPanelState(allowTabSwitch: false);
        }));
    }

    /// <summary>
    /// Rebuilds the whole right panel from the current bottom-tab selection. It decides the tab,
    /// fills the panel content for that tab, stores the tab, and then shows the chart lines of the
    /// same strategy.
    /// </summary>
    private void ApplyRightPanelState(int? forcedTab = null, bool allowTabSwitch = true)
    {
        // Bottom tabs 1 and 2 never show a strategy card. Only a forced tab 1 opens the
        // add-self-strategy panel on tab 1; every other request lands on tab 0.
        if (_selectedBottomTabIndex is 1 or 2)
        {
            ClearStrategyPanel();
            CurrentStrategy = new StrategyCardViewModel
            {
                StrategyKind = StrategyKind.None
            };
            IsStrategyContentHidden = true;

            if (forcedTab == 1)
            {
                ShowAddSelfStrategyPanel = true;
                SetRightPanelTab(1);
                return;
            }
            SetRightPanelTab(0);
            return;
        }

        var currentCodeForCheck = GetCurrentCodeForRightPanel();
        var runningExec = string.IsNullOrEmpty(currentCodeForCheck)
            ? null
            : StrategyContext.GetExecution(currentCodeForCheck);
        // A strategy counts as running only when an execution exists for the code and reports
        // IsRunning. Its item is then found in AllStrategies by StrategyId and may still be null.
        var runningStrategy = runningExec != null && runningExec.IsRunning
            ? StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == runningExec.StrategyId)
            : null;

        int tab;
        if (!allowTabSwitch)
        {
            tab = _selectedRightPanelTab;
        }
        else
        {
            // A forced tab wins. Otherwise bottom tab 3 maps to 0 and bottom tab 4 maps to 1. Any
            // other bottom tab opens tab 1 only when a strategy is running for the current code,
            // for example a holding whose stock has a running execution.
            tab = forcedTab ?? _selectedBottomTabIndex switch
            {
                3 => 0,
                4 => 1,
                _ => runningStrategy != null ? 1 : 0
            };
        }

        StrategyItem lineSource = null;
        if (tab == 1)
        {
            // On bottom tab 4 the item is the selected self strategy, or the sole entry when the
            // view holds exactly one. On other tabs it is the running strategy, which may be null.
            var selfItem = _selectedBottomTabIndex == 4
                ? _selectedSelfStrategy
                    ?? (_selfStrategiesView.Count == 1 ? _selfStrategiesView.GetItemAt(0) as StrategyItem : null)
                : runningStrategy;
            // allowStockSwitch follows allowTabSwitch, so refreshes queued from collection changes
            // never change StockCode.
            ApplySelfStrategyContent(selfItem, allowStockSwitch: allowTabSwitch);
            lineSource = selfItem;
        }
        else if (_selectedBottomTabIndex == 3)
        {
            ApplySystemStrategyPanel(_selectedSystemStrategy, allowTabSwitch);
            // Prefers the subscribed entry for the same stock code and falls back to the selected
            // system strategy itself.
            lineSource = (_selectedSystemStrategy != null
                ? StrategyContext.SubscribedStrategies.FirstOrDefault(s => s.StockCode == _selectedSystemStrategy.StockCode)
                : null) ?? _selectedSystemStrategy;
        }
        else
        {
            var code = currentCodeForCheck;
            ApplyWatchAlertContent(code);
            // Uses the same query as ApplyWatchAlertContent, so the chart lines match the watched
            // strategy shown in the panel.
            lineSource = string.IsNullOrEmpty(code)
                ? null
                : StrategyContext.AllStrategies.FirstOrDefault(s =>
                    s.StockCode == code
                    && s.StrategyItemKind == StrategyKind.System
                    && (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));
        }

        SetRightPanelTab(tab);
        // Chart lines follow the item resolved above, and this step is skipped while StockChartVM
        // is null.
        StockChartVM?.ShowStrategyLines(lineSource);
    }

    /// <summary>
    /// Stores the tab without rerunning ApplyRightPanelState, which keeps the public setter from
    /// recursing. It raises the change only when the value differs.
    /// </summary>
    private void SetRightPanelTab(int value)
    {
        if (_selectedRightPanelTab == value) return;
        _selectedRightPanelTab = value;
        OnPropertyChanged(nameof(SelectedRightPanelTab));
    }

    /// <summary>
    /// Maps each bottom tab to the stock code of its current selection. An unknown index or an
    /// empty selection yields null.
    /// </summary>
    private string GetCurrentCodeForRightPanel() => _selectedBottomTabIndex switch
    {
        0 => _selectedMyBalance?.code,
        1 => _selectedChegyolItem?.code,
        2 => _selectedNoChegyolItem?.code,
        3 => _selectedSystemStrategy?.StockCode,
        4 => _selectedSelfStrategy?.StockCode,
        5 => _selectedWatchlistItem?.Code,
        _ => null
    };

    /// <summary>
    /// Shows the first System strategy for the code that is Subscribed or AlertFired. An empty code
    /// hides the content. A code with no such strategy also shows the no-strategy text.
    /// </summary>
    private void ApplyWatchAlertContent(string code)
    {
        ClearStrategyPanel();

        if (string.IsNullOrEmpty(code)) {
            CurrentStrategy = new StrategyCardViewModel
            {
                StrategyKind = StrategyKind.None
            };
            IsStrategyContentHidden = true;
            return;
        }

        var watch = StrategyContext.AllStrategies.FirstOrDefault(s =>
            s.StockCode == code
            && s.StrategyItemKind == StrategyKind.System
            && (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));

        if (watch != null)
        {
            LoadStrategyFromItem(watch);
        }
        else {
            CurrentStrategy = new StrategyCardViewModel
            {
                StrategyKind = StrategyKind.None
            };
            IsStrategyContentHidden = true;
            ShowNoStrategyText = true;
        }
    }

    /// <summary>
    /// Fills tab 1 from a self strategy. With no item, it shows the selection hint when self
    /// strategies exist, refreshing the summary text, or the add panel when none exist.
    /// </summary>
    private void ApplySelfStrategyContent(StrategyItem selfItem, bool allowStockSwitch = true)
    {
        ClearStrategyPanel();

        if (selfItem == null)
        {
            CurrentStrategy = new StrategyCardViewModel
            {
                StrategyKind = StrategyKind.None
            };
            IsStrategyContentHidden = true;

            if (StrategyContext.SelfStrategies.Any())
            {
                ShowSelectStrategyHint = true;
                OnPropertyChanged(nameof(SelfStrategySummaryText));
            }
            else
            {
                ShowAddSelfStrategyPanel = true;
            }
            return;
        }

        // Keeps the bottom-list selection in line with the item shown, raising the change only
        // when it actually differs.
        if (_selectedSelfStrategy != selfItem)
        {
            _selectedSelfStrategy = selfItem;
            OnPropertyChanged(nameof(SelectedSelfStrategy));
        }

        LoadStrategyFromItem(selfItem);

        // Moves the main stock to the strategy's stock unless the caller forbids it or the
        // strategy has no stock code.
        if (allowStockSwitch && !string.IsNullOrEmpty(selfItem.StockCode))
        {
            StockName = selfItem.StockName;
            StockCode = selfItem.StockCode;
        }

        // Both NewBid and ModBid count as sell strategies.
        bool isSell = selfItem.BidAsk == StrategyBidAsk.NewBid
                    || selfItem.BidAsk == StrategyBidAsk.ModBid;
        // Sets the sell label for NewBid or ModBid and the buy label otherwise, then rechecks
        // whether conversion to sell is allowed.
        SelfStrategyType = isSell ? "매도" : "매수";
        RefreshCanConvertToSell();
    }

    public int SelectedBottomTabIndex
    {
        get => _selectedBottomTabIndex;
        set
        {
            // SetProperty returns false when the index is unchanged, so reselecting the same tab
            // skips both the per-tab work and the panel rebuild.
            if (!SetProperty(ref _selectedBottomTabIndex, value)) return;
            switch (value)
            {
                case 0:
                    if (_selectedMyBalance != null && !string.IsNullOrEmpty(_selectedMyBalance.code))
                    {
                        StockName = _selectedMyBalance.codename;
                        StockCode = _selectedMyBalance.code;
                    }

                    // Entering tab 0 reloads domestic and overseas balances for the first
                    // logged-in account, if there is one.
                    var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
                    if (account != null)
                    {
                        _yuantaService.LoadAccountBalance(account);
                        _yuantaService.LoadOverseasBalance(account);
                    }

                    break;

                case 1:
                    if (_selectedChegyolItem != null && !string.IsNullOrEmpty(_selectedChegyolItem.code))
                        StockCode = _selectedChegyolItem.code;
                    RequestChegyolRefresh();
                    break;

                case 2:
                    if (_selectedNoChegyolItem != null && !string.IsNullOrEmpty(_selectedNoChegyolItem.code))
                        StockCode = _selectedNoChegyolItem.code;
                    RequestNoChegyolRefresh();
                    // The tab 2 list also switches the order tab to index 2.
                    SelectedOrderTabIndex = 2;
                    break;

                case 3:
                    // With nothing selected, a system list holding exactly one entry selects it
                    // automatically. Entering the tab clears the new-strategy flag and schedules
                    // the per-item new marks to reset.
                    var sysSel = _selectedSystemStrategy
                        ?? (_systemStrategiesView.Count == 1
                            ? _systemStrategiesView.GetItemAt(0) as StrategyItem
                            : null);
                    _selectedSystemStrategy = sysSel;
                    OnPropertyChanged(nameof(SelectedSystemStrategy));
                    HasNewSystemStrategy = false;
                    ResetSystemStrategyIsNewAfterDelay();
                    break;

                case 4:
                    // Applies the same single-entry auto-selection to self strategies and moves
                    // the main stock to the selected strategy's stock.
                    var selfSel = _selectedSelfStrategy
                        ?? (_selfStrategiesView.Count == 1
                            ? _selfStrategiesView.GetItemAt(0) as StrategyItem
                            : null);
                    _selectedSelfStrategy = selfSel;
                    OnPropertyChanged(nameof(SelectedSelfStrategy));

                    if (selfSel != null && !string.IsNullOrEmpty(selfSel.StockCode))
                    {
                        StockName = selfSel.StockName;
                        StockCode = selfSel.StockCode;
                    }
                    break;

                case 5:
                    if (_selectedWatchlistItem != null)
                    {
                        StockName = _selectedWatchlistItem.Name;
                        StockCode = _selectedWatchlistItem.Code;
                    }

                    break;
            }
            // Rebuilds the panel after the per-tab selection is settled, so the code lookup sees
            // the new selection.
            ApplyRightPanelState();
        }
    }

    /// <summary>
    /// Loads a strategy into the order-level view and builds its card. A running self execution
    /// supplies live slots and allocation. Every other case uses the item's price slots.
    /// Pending-update slots are then loaded or cleared.
    /// </summary>
    private void LoadStrategyFromItem(StrategyItem item)
    {
        CurrentStrategyItem = item;

        bool isSystem = item.StrategyItemKind == StrategyKind.System;
        // System items never consult executions, so they always take the price-slot path.
        var exec = isSystem ? null : StrategyContext.GetExecutionById(item.StrategyId);

        if (exec != null && exec.IsRunning && !isSystem)
        {
            bool isExecSell = exec.IsSellStrategy;

            if (isExecSell)
            {
                // A sell execution supplies its sell-up, stop-loss and sell-down slots with
                // isSellStrategy set.
                OrderLevelContext.LoadFromExecutionSlots(
                    exec.SellUpSlots,
                    exec.StopLossSlots,
                    exec.SellDnSlots,
                    isSellStrategy: true);
            }
            else if (item.BidAsk == StrategyBidAsk.NewBid || item.BidAsk == StrategyBidAsk.ModBid)
            {
                // When the execution is not a sell but the item is NewBid or ModBid, the item's
                // sell price slots are shown instead.
                OrderLevelContext.LoadSellFromPriceSlots(
                    item.SellUpSlots, item.StopLossSlots, item.SellDnSlots, false);
            }
            else
            {
                OrderLevelContext.LoadFromExecutionSlots(
                    exec.BuySlots,
                    exec.StopLossSlots,
                    exec.TakeProfitSlots);
            }

            // Purchased amount is the held count times the execution's average buy price. For
            // example, 10 shares at 50,000 give 500,000. With no balance row for the code, it is
            // 0.
            var exBalance = AccountContext.MyAccountBalance.MyBalances
                .FirstOrDefault(b => b.code == exec.StockCode);
            int exHasCount = exBalance != null ? (int)exBalance.hasCount : 0;

            CurrentStrategy = new StrategyCardViewModel
            {
                StockName = exec.StockName,
                StockCode = exec.StockCode,
                CreatedAtText = item.CreatedAtShort,
                StrategyKind = exec.Kind,
                AllocatedAmount = exec.AllocatedMoney,
                PurchasedAmount = exHasCount * exec.AvgBuyPrice
            };
        }
        else
        {
            // Only System items that are Subscribed or AlertFired are passed to the loaders as
            // watching.
            bool isWatchingState = item.StrategyItemKind == StrategyKind.System
                && (item.Status == StrategyStatus.Subscribed || item.Status == StrategyStatus.AlertFired);

            if (item.BidAsk == StrategyBidAsk.NewBid || item.BidAsk == StrategyBidAsk.ModBid)
            {
                OrderLevelContext.LoadSellFromPriceSlots(item.SellUpSlots, item.StopLossSlots, item.SellDnSlots, isWatchingState);
            }
            else
            {
                OrderLevelContext.LoadFromPriceSlots(
                    item.BuySlots, item.StopLossSlots, item.TakeProfitSlots, isWatchingState);
            }

            // Self strategies show no allocation. System strategies show the per-stock amount of
            // the current market from PortfolioContext.
            bool isSelfStrategy = item.StrategyItemKind == StrategyKind.Self;
            CurrentStrategy = new StrategyCardViewModel
            {
                StockName = item.StockName,
                StockCode = item.StockCode,
                CreatedAtText = item.CreatedAtShort,
                StrategyKind = item.StrategyItemKind,
                AllocatedAmount = isSelfStrategy ? 0 : (IsUSA ? PortfolioContext.OverseasPerStockAmount : PortfolioContext.DomesticPerStockAmount),
                PurchasedAmount = 0
            };
        }

        // Fires a background database load only when an update is flagged, not yet loaded, and
        // newer than the accepted version. When the load finishes, this method runs again with
        // PendingUpdate set if the item is still the one shown.
        if (item.HasPendingUpdate && item.PendingUpdate == null && item.ServerVersion > item.AcceptedVersion && StrategyDb != null)
            _ = LoadPendingUpdateFromDbAsync(item);

        // A pending update is shown only once its slots are loaded. The label names the incoming
        // side when the pending and current sides differ, and marks a modification otherwise. Sell
        // slots load when the pending side is sell and buy slots otherwise, with crossType true
        // only when the sides differ.
        if (item.HasPendingUpdate && item.PendingUpdate != null)
        {
            var pending = item.PendingUpdate;

            bool pendingIsSell = pending.BidAsk == StrategyBidAsk.NewBid
                              || pending.BidAsk == StrategyBidAsk.ModBid;
            bool currentIsSell = item.BidAsk == StrategyBidAsk.NewBid
                              || item.BidAsk == StrategyBidAsk.ModBid;
            bool isSideZero = pendingIsSell != currentIsSell;

            bool sideSwitch = pendingIsSell != currentIsSell;
            if (sideSwitch)
            {
                PendingUpdateLabel = pendingIsSell ? "매도 전략 수신" : "매수 전략 수신";

                if (pendingIsSell)
                    OrderLevelContext.LoadPendingFromPriceSlots(
                        pending.SellUpSlots, pending.StopLossSlots, pending.SellDnSlots,
                        isSellStrategy: true, crossType: isSideZero);
                else
                    OrderLevelContext.LoadPendingFromPriceSlots(
                        pending.BuySlots, pending.StopLossSlots, pending.TakeProfitSlots,
                        isSideZero);
            }
            else
            {
                PendingUpdateLabel = "수정 전략 수신";

                if (pendingIsSell)
                    OrderLevelContext.LoadPendingFromPriceSlots(
                        pending.SellUpSlots, pending.StopLossSlots, pending.SellDnSlots,
                        isSellStrategy: true, crossType: isSideZero);
                else
                    OrderLevelContext.LoadPendingFromPriceSlots(
                        pending.BuySlots, pending.StopLossSlots, pending.TakeProfitSlots,
                        isSideZero);
            }
        }
        else
        {
            // Without a loaded pending update, the label is emptied and any pending prices from
            // the previous item are cleared.
            PendingUpdateLabel = string.Empty;
            OrderLevelContext.ClearPendingPrices();
        }
    }

    /// <summary>
    /// Clones the item and loads the slots of ServerVersion into the clone. On success it stamps
    /// the version, takes BidAsk from the broadcast copy when one exists, and attaches the clone as
    /// PendingUpdate. A false result leaves PendingUpdate null, so the next LoadStrategyFromItem
    /// tries again.
    /// </summary>
    private async Task LoadPendingUpdateFromDbAsync(StrategyItem item)
    {
        var pending = StrategyStorageService.CloneStrategy(item);
        if (await StrategyDb.LoadVersionSlotsAsync(pending, item.ServerVersion))
        {
            pending.Version = item.ServerVersion;
            var broadcast = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == item.StrategyId);
            if (broadcast != null) pending.BidAsk = broadcast.BidAsk;
            // PendingUpdate is set before the re-render, so the rerun no longer meets the load
            // condition and does not start another load.
            item.PendingUpdate = pending;
            // 로드 중 다른 종목/전략으로 바뀌었으면 패널은 그대로 둔다.
            if (CurrentStrategyItem == item) LoadStrategyFromItem(item);
        }
    }

    /// <summary>
    /// A system strategy that is currently selected is reloaded whatever stock is shown. Any other
    /// strategy is reloaded only when its stock matches the displayed stock code.
    /// </summary>
    public void RefreshFocusedStrategyPanel(string strategyId)
    {
        if (_selectedSystemStrategy?.StrategyId == strategyId)
        {
            var sys = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
            if (sys != null) LoadStrategyFromItem(sys);
            return;
        }

        var focused = StrategyContext.AllStrategies.FirstOrDefault(s =>
            s.StrategyId == strategyId && s.StockCode == _stockCode);
        if (focused != null) LoadStrategyFromItem(focused);
    }

    /// <summary>
    /// These return OrderLevelContext's own collections, so the in-place clears and loads done
    /// there reach the bound views.
    /// </summary>
    public ObservableCollection<OrderLevelGroup> OrderGroups => OrderLevelContext.OrderGroups;
    public ObservableCollection<OrderLevelGroup> PendingOrderGroups => OrderLevelContext.PendingOrderGroups;

    public ICollectionView SystemStrategies => _systemStrategiesView;

    public bool HasNewSystemStrategy
    {
        get => _hasNewSystemStrategy;
        set => SetProperty(ref _hasNewSystemStrategy, value);
    }

    public bool IsSelectedSystemStrategyStockHeld
    {
        get => _isSelectedSystemStrategyStockHeld;
        set
        {
            // ShowMiboyuWarning also follows the selection, which can change while this flag
            // keeps its value, so it is raised on every set.
            SetProperty(ref _isSelectedSystemStrategyStockHeld, value);
            OnPropertyChanged(nameof(ShowMiboyuWarning));
        }
    }

    /// <summary>
    /// True only when a system strategy is selected and its stock is flagged as not held.
    /// </summary>
    public bool ShowMiboyuWarning
        => _selectedSystemStrategy != null && !_isSelectedSystemStrategyStockHeld;

    public bool ShowStrategyOverlay
    {
        get => _showStrategyOverlay;
        private set => SetProperty(ref _showStrategyOverlay, value);
    }

    public bool IsWatchActivatable
    {
        get => _isWatchActivatable;
        private set => SetProperty(ref _isWatchActivatable, value);
    }

    public bool IsStrategyReplaceable
    {
        get => _isStrategyReplaceable;
        private set => SetProperty(ref _isStrategyReplaceable, value);
    }

    public bool ShowExpiredOverlay
    {
        get => _showExpiredOverlay;
        private set => SetProperty(ref _showExpiredOverlay, value);
    }

    public bool IsAdmin => UserContext.IsAdmin;

    public bool ShowModifiedOverlay
    {
        get => _showModifiedOverlay;
        private set => SetProperty(ref _showModifiedOverlay, value);
    }

    public bool ShowNoStrategyText
    {
        get => _showNoStrategyText;
        private set => SetProperty(ref _showNoStrategyText, value);
    }

    /// <summary>
    /// The content builders set this to true whenever no strategy card is shown; ClearStrategyPanel
    /// sets it back to false.
    /// </summary>
    public bool IsStrategyContentHidden
    {
        get => _isStrategyContentHidden;
        private set => SetProperty(ref _isStrategyContentHidden, value);
    }

    public bool ShowAddSelfStrategyPanel
    {
        get => _showAddSelfStrategyPanel;
        private set => SetProperty(ref _showAddSelfStrategyPanel, value);
    }

    public bool ShowSelectStrategyHint
    {
        get => _showSelectStrategyHint;
        private set => SetProperty(ref _showSelectStrategyHint, value);
    }

    /// <summary>
    /// JsonIgnore keeps this computed text out of JSON output.
    /// </summary>
    [JsonIgnore]
    public string SelfStrategySummaryText
    {
        get
        {
            // Counts all self strategies and those whose stock code IsRunning reports as running.
            // For example, 5 and 0 give the short form, and 5 and 2 give the form that adds the
            // running count.
            var total = StrategyContext.SelfStrategies.Count();
            var running = StrategyContext.SelfStrategies.Count(s => StrategyContext.IsRunning(s.StockCode));
            if (running <= 0)
                return $"등록된 전략 {total}개";
            return $"등록된 전략 {total}개, 실행중 {running}개";
        }
    }

    public StrategyItem CurrentStrategyItem
    {
        get => _currentStrategyItem;
        private set => SetProperty(ref _currentStrategyItem, value);
    }

    /// <summary>
    /// Resets every overlay and hint flag, ends editing, drops CurrentStrategyItem, and empties
    /// both order-group collections in place. Each content builder calls it first, so no state from
    /// the previous selection remains when the new one is drawn.
    /// </summary>
    private void ClearStrategyPanel()
    {
        ShowStrategyOverlay = false;
        IsWatchActivatable = false;
        IsStrategyReplaceable = false;
        ShowExpiredOverlay = false;
        ShowModifiedOverlay = false;
        ShowNoStrategyText = false;
        IsStrategyContentHidden = false;
        ShowAddSelfStrategyPanel = false;
        ShowSelectStrategyHint = false;
        IsEditingStrategy = false;
        CurrentStrategyItem = null;
        OrderLevelContext.OrderGroups.Clear();
        OrderLevelContext.PendingOrderGroups.Clear();
    }
}
