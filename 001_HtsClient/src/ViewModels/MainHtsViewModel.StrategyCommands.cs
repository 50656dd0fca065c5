/*
 * Binds the holdings, filled-order and unfilled-order grids of the main view model, and handles
 * the order tabs plus the stop, delete, subscribe, unsubscribe, accept-update and reject-update
 * actions for self and system strategies. Picking a grid row pushes its stock code into StockCode
 * and refreshes the strategy panel. Each strategy action changes the shared
 * StrategyContext.AllStrategies list, and sometimes BroadcastStrategies entries and holdings rows,
 * then saves the whole list through StrategyStorageService.SaveAllStrategies. Subscription changes
 * are also reported to StrategyWatchAlertService.Current. The static slot helpers compare, copy,
 * renumber and lock PriceSlot lists: LoadEditSlots fills the Edit* buffers from the selected self
 * strategy, and ApplyEditSlotsToStrategy writes them back.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models.Account;
using HtsClient.Models.Strategy;
using HtsClient.Services;

namespace HtsClient.ViewModels
{
    public partial class MainHtsViewModel : ObservableObject
    {
        // ═══ NoChegyol(미체결) 바인딩 ═══
        public System.ComponentModel.ICollectionView NoChegyolBalances => _noChegyolView;

        /// <summary>
        /// Picking a holdings row copies its name and code into the stock fields and switches the
        /// order tab to index 1. That tab switch prefills SelfSellVolume with the full holding.
        /// </summary>
        public MyBalance SelectedMyBalance
        {
            get => _selectedMyBalance;
            set
            {
                // Reference-equality guard: picking the same row again raises no notification and
                // does not switch tabs a second time.
                if (_selectedMyBalance == value) return;
                _selectedMyBalance = value;
                OnPropertyChanged(nameof(SelectedMyBalance));

                // A null row, or one with no code (for example a cleared selection), changes only
                // the selection and leaves StockName and StockCode as they were.
                if (value != null && !string.IsNullOrEmpty(value.code))
                {
                    StockName = value.codename;
                    StockCode = value.code;
                    // 정정/취소 탭으로 자동 전환
                    SelectedOrderTabIndex = 1;
                }

                // 보유잔고 탭: 참고시트 표시를 위해 오른쪽 패널 갱신 (강제)
                if (_selectedBottomTabIndex == 0)
                    ApplyRightPanelState();
            }
        }

        // ═══ Chegyol(체결) 바인딩 ═══
        public System.ComponentModel.ICollectionView ChegyolBalances => _chegyolView;

        // ═══ 체결탭 선택 ═══
        public ChegyolBalance SelectedChegyolItem
        {
            get => _selectedChegyolItem;
            // Unlike the holdings grid, only StockCode is switched here, not StockName, and the
            // strategy panel is then refreshed for that code.
            set
            {
                if (_selectedChegyolItem == value) return;
                _selectedChegyolItem = value;
                OnPropertyChanged(nameof(SelectedChegyolItem));

                if (value != null && !string.IsNullOrEmpty(value.code))
                {
                    StockCode = value.code;
                    RefreshCurrentStrategy();
                }
            }
        }

        // ═══ 미체결탭 선택 ═══
        public NoChegyolBalance SelectedNoChegyolItem
        {
            get => _selectedNoChegyolItem;
            // Besides switching the stock, this copies the order's number, price and micheCount
            // into the SelfCorr* fields, so the correction/cancel form opens prefilled for that
            // exact order.
            set
            {
                if (_selectedNoChegyolItem == value) return;
                _selectedNoChegyolItem = value;
                OnPropertyChanged(nameof(SelectedNoChegyolItem));

                if (value != null && !string.IsNullOrEmpty(value.code))
                {
                    StockCode = value.code;
                    RefreshCurrentStrategy();
                    SelfCorrOrderNo = value.orderNo;
                    SelfCorrPrice = value.orderPrice;
                    SelfCorrVolume = value.micheCount;
                }
            }
        }

        // ═══ 정정/취소 탭 ═══
        public int SelectedOrderTabIndex
        {
            get => _selectedOrderTabIndex;
            // Side effects run only on a real change of index. Index 1 copies the holding into
            // SelfSellVolume when the holding is positive (holding 30 gives sell volume 30;
            // holding 0 leaves it alone). Index 2 also moves the bottom tab to index 2.
            set
            {
                if (_selectedOrderTabIndex != value)
                {
                    _selectedOrderTabIndex = value;
                    OnPropertyChanged(nameof(SelectedOrderTabIndex));
                    if (value == 1 && SelfHoldingVolume > 0)
                        SelfSellVolume = SelfHoldingVolume;
                    if (value == 2)
                        SelectedBottomTabIndex = 2;
                }
            }
        }
        /// <summary>
        /// These are get-only auto-properties, so each command can be assigned only during
        /// construction, and bindings always see the same instance.
        /// </summary>
        public ICommand NoCheCorrectCommand { get; }
        public ICommand NocheCancelCommand { get; }
        public ICommand HoldingBuyStopCommand { get; }
        public ICommand HoldingResetStrategyCommand { get; }
        public ICommand HoldingLiquidateCommand { get; }
        public ICommand UnsubscribeWatchCommand { get; }
        public ICommand CreateSelfStrategyCommand { get; }
        public ICommand ExecuteSelfStrategyCommand { get; }
        public ICommand StopSelfStrategyCommand { get; }
        public ICommand BuyEndSelfStrategyCommand { get; }
        public ICommand DeleteSelfStrategyCommand { get; }
        public ICommand SaveWatchAlertCommand { get; }
        public ICommand ActivateWatchAlertCommand { get; }
        public ICommand AdminBypassSubscribeCommand { get; }
        public ICommand ExecuteSystemStrategyCommand { get; }
        public ICommand StopSystemStrategyCommand { get; }
        public ICommand DeleteSystemStrategyCommand { get; }
        public ICommand UnsubscribeSystemStrategyCommand { get; }
        public ICommand ApplyPendingUpdateCommand { get; }
        public ICommand RejectPendingUpdateCommand { get; }
        public ICommand EditStrategyCommand { get; }
        public ICommand SaveStrategyEditsCommand { get; }
        public ICommand ToggleMarketCommand { get; }
        public ICommand PercentConvertCommand { get; }
        public ICommand AddBuySlotCommand { get; }
        public ICommand RemoveBuySlotCommand { get; }
        public ICommand AddStopLossSlotCommand { get; }
        public ICommand RemoveStopLossSlotCommand { get; }
        public ICommand AddTakeProfitSlotCommand { get; }

        // 탭 1: 자체 전략 — 중지
        private void OnStopSelfStrategy(StrategyItem item)
        {
            // The engine stops the strategy by stock code, not by strategy id. The full list is
            // saved afterwards so that any state the stop changed on the items is persisted.
            if (item == null || Engine == null) return;
            Engine.ForceStopSelfStrategy(item.StockCode);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);

            // The panel is refreshed only when the stopped strategy belongs to the stock currently
            // shown.
            if (item.StockCode == StockCode) RefreshCurrentStrategy();
        }

        // 탭 1: 자체 전략 — 삭제
        private void OnDeleteSelfStrategy(StrategyItem item)
        {
            if (item == null) return;
            // A running execution blocks deletion. An item with no execution (GetExecutionById
            // returns null) counts as not running, because of the ?. == true check.
            var exec = StrategyContext.GetExecutionById(item.StrategyId);
            if (exec?.IsRunning == true)
            {
                Views.AlertDialog.Show("실행 중인 전략은 삭제할 수 없습니다.\n중지 버튼으로 전략을 먼저 중지해주세요.",
                    "전략 삭제", Views.AlertType.Warning);
                return;
            }
            StrategyContext.AllStrategies.Remove(item);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            // Clearing the selection stops the detail panel from staying bound to an item that is
            // no longer in the list.
            if (SelectedSelfStrategy == item) SelectedSelfStrategy = null;

            if (item.StockCode == _stockCode) RefreshCurrentStrategy();
        }

        // 탭 2: 시스템 전략 — 중지
        private void OnStopSystemStrategy(StrategyItem item)
        {
            if (item == null) return;
            // Stopping a system strategy only deregisters it from the watch-alert service; the
            // item stays in AllStrategies. If no service instance exists, only the save happens.
            StrategyWatchAlertService.Current?.OnStrategyUnsubscribed(item);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);

            if (item.StockCode == StockCode) RefreshCurrentStrategy();
        }

        // 탭 2: 시스템 전략 — 삭제
        private void OnDeleteSystemStrategy(StrategyItem item)
        {
            if (item == null) return;
            var exec = StrategyContext.GetExecutionById(item.StrategyId);
            if (exec?.IsRunning == true)
            {
                Views.AlertDialog.Show("실행 중인 전략은 삭제할 수 없습니다.\n중지 버튼으로 전략을 먼저 중지해주세요.",
                    "전략 삭제", Views.AlertType.Warning);
                return;
            }
            // Only Subscribed or AlertFired items are deregistered from the watch-alert service
            // before removal. Other statuses are simply removed.
            if (item.Status == StrategyStatus.Subscribed || item.Status == StrategyStatus.AlertFired)
                StrategyWatchAlertService.Current?.OnStrategyUnsubscribed(item);
            StrategyContext.AllStrategies.Remove(item);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            if (SelectedSystemStrategy == item) SelectedSystemStrategy = null;

            if (item.StockCode == _stockCode) RefreshCurrentStrategy();
        }

        // 탭 2: 시스템 전략 — 구독 취소
        private void OnUnsubscribeSystemStrategy(StrategyItem item)
        {
            if (item == null) return;
            // The subscribed entry is looked up by StrategyId and can be a different object from
            // item. That entry (sub) is deregistered and removed, while item is the one reset to
            // Published below. No match, or a declined confirmation, changes nothing.
            var sub = StrategyContext.AllStrategies.FirstOrDefault(s =>
                s.StrategyId == item.StrategyId &&
                (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));
            if (sub == null) return;
            if (!Views.ConfirmDialog.ShowConfirm(
                    $"[{item.StockName}] 전략 구독을 취소합니다.\n감시 알림이 중지됩니다.\n\n구독을 취소하시겠습니까?",
                    "구독 취소 확인"))
                return;
            StrategyWatchAlertService.Current?.OnStrategyUnsubscribed(sub);
            StrategyContext.AllStrategies.Remove(sub);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);

            // 원본(BroadcastStrategies) 상태도 Published로 복원
            item.Status = StrategyStatus.Published;
            item.SubscribedAt = null;
            item.HasPendingUpdate = false;
            // Holdings rows for the stock lose their subscription flag, matching the removal
            // above.
            SyncBalanceSubscriptionStatus(sub.StockCode, false);
            RefreshCurrentStrategy();
        }

        private void OnActivateWatchAlert()
        {
            // OnSaveWatchAlert is async void, so it returns at its first await (or when it
            // finishes). IsWatchActivatable is cleared at that point, whether or not the user
            // confirmed in its dialogs.
            if (_selectedSystemStrategy == null) return;
            OnSaveWatchAlert(_selectedSystemStrategy);
            IsWatchActivatable = false;
        }


        // 셋업 참조 명시 구독(관리자 패스): 가드를 우회하여 구독 한 번에 처리
        private void OnAdminBypassSubscribe()
        {
            // The bypass skips only the CanSubscribe check in OnSaveWatchAlert. The
            // already-subscribed check and the replace-confirmation still apply.
            if (_selectedSystemStrategy == null) return;
            Views.AlertDialog.Show($"관리자 패스", "관리자", Views.AlertType.Info);
            OnSaveWatchAlert(_selectedSystemStrategy, adminBypass: true);
        }
        /// <summary>
        /// Flow: eligibility check, duplicate/replace handling, confirmation, then the subscribed
        /// entry is built, stored, saved, registered for alerts and shown. Because it is async
        /// void, exceptions after the await do not reach the command caller.
        /// </summary>
        private async void OnSaveWatchAlert(StrategyItem item, bool adminBypass = false)
        {
            if (item == null) return;

            if (!adminBypass && !item.CanSubscribe)
            {
                // The reason is picked in order: expiry (UtcNow at or past ExpiryAt) first, then a
                // modified strategy, then a generic message. An item that is both expired and
                // modified gets the expiry message.
                var reason = DateTime.UtcNow >= item.ExpiryAt   ? "만료된 전략입니다."
                           : item.IsModifiedStrategy            ? "수정된 전략은 신규 구독이 불가합니다."
                           : "구독할 수 없는 상태입니다.";
                HtsClient.Views.AlertDialog.Show($"[{item.StockName}] {reason}",
                    "구독 불가", HtsClient.Views.AlertType.Warning);
                return;
            }

            // existingByCode finds any system subscription on the same stock, whatever its id, so
            // a stock holds one system subscription at a time. existingById finds any entry with
            // the same id in any status; it is used later to replace that entry in place.
            var existingByCode = StrategyContext.AllStrategies.FirstOrDefault(s =>
                s.StockCode == item.StockCode &&
                s.StrategyItemKind == StrategyKind.System &&
                (s.Status == StrategyStatus.Subscribed || s.Status == StrategyStatus.AlertFired));

            var existingById = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == item.StrategyId);
            // The same strategy is already subscribed, so a warning is shown and nothing changes.
            if (existingByCode != null && existingByCode.StrategyId == item.StrategyId)
            {
                HtsClient.Views.AlertDialog.Show($"[{item.StockName}] 이미 구독 중인 전략입니다.",
                    "구독 알림", HtsClient.Views.AlertType.Warning);
                return;
            }

            // A different strategy is subscribed on this stock. After confirmation the old one is
            // deregistered and removed, and its broadcast original goes back to Published with no
            // subscription time or pending flag.
            if (existingByCode != null)
            {
                if (!Views.ConfirmDialog.ShowConfirm(
                    $"[{item.StockName}] 종목에 이미 구독 중인 전략이 있습니다.\n" +
                    "기존 전략을 해제하고 새 전략으로 교체하시겠습니까?", "전략 교체 확인"))
                    return;
                StrategyWatchAlertService.Current?.OnStrategyUnsubscribed(existingByCode);
                StrategyContext.AllStrategies.Remove(existingByCode);
                var oldBroadcast = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == existingByCode.StrategyId);
                if (oldBroadcast != null)
                {
                    oldBroadcast.Status = StrategyStatus.Published;
                    oldBroadcast.SubscribedAt = null;
                    oldBroadcast.HasPendingUpdate = false;
                }
            }
            else
            {
                if (!Views.ConfirmDialog.ShowConfirm(
                    $"{item.StockName}({item.StockCode}) 종목의 감시가 알림을 구독합니다.\n설정한 감시가에 도달할 경우 알림을 받게 됩니다.\n\n※ 감시 알림은 KRX 시세 기준으로만 적용되며, KRX 정규장 운영 시간에 한해 제공됩니다.\n\n구독하시겠습니까?",
                    "전략 구독"))
                    return;
            }

            // The stored entry is the result of CloneStrategy, set to Subscribed with a local
            // timestamp. Item itself is not marked subscribed here.
            var subscribedItem = StrategyStorageService.CloneStrategy(item);
            subscribedItem.Status = StrategyStatus.Subscribed;
            subscribedItem.SubscribedAt = DateTime.Now;
            subscribedItem.IsNew = false;
            if (StrategyDb != null)
            {
                // The server version is preferred when it is positive; otherwise the item's own
                // version is used. Example: ServerVersion 0 and Version 3 load the version-3
                // slots, and Version, AcceptedVersion and LatestSeenVersion all become 3.
                var targetVersion = item.ServerVersion > 0 ? item.ServerVersion : item.Version;
                await StrategyDb.LoadVersionSlotsAsync(subscribedItem, targetVersion);
                subscribedItem.Version = targetVersion;
                subscribedItem.AcceptedVersion = targetVersion;
                subscribedItem.LatestSeenVersion = targetVersion;
            }
            // Fired markers are cleared across all five slot lists, so a new subscription starts
            // with no slot shown as already alerted.
            foreach (var s in subscribedItem.BuySlots.Concat(subscribedItem.StopLossSlots)
                         .Concat(subscribedItem.TakeProfitSlots).Concat(subscribedItem.SellUpSlots)
                         .Concat(subscribedItem.SellDnSlots))
                s.AlertFiredAt = null;

            // An entry with the same id is replaced at its position; otherwise the new
            // subscription is inserted at the top of the list.
            if (existingById != null)
            {
                var idx = StrategyContext.AllStrategies.IndexOf(existingById);
                StrategyContext.AllStrategies[idx] = subscribedItem;
            }
            else
                StrategyContext.AllStrategies.Insert(0, subscribedItem);

            // Order: persist, register with the watch-alert service, flag the holdings rows,
            // confirm to the user, then rebuild the system panel with stock switching allowed.
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            StrategyWatchAlertService.Current?.OnStrategySubscribed(subscribedItem);
            SyncBalanceSubscriptionStatus(subscribedItem.StockCode, true);

            HtsClient.Views.AlertDialog.Show(
                $"[{item.StockName}] 구독이 완료되었습니다.\n감시가 도달 시 알림을 드립니다.",
                "구독 완료", HtsClient.Views.AlertType.Info);
            ApplySystemStrategyPanel(_selectedSystemStrategy, allowStockSwitch: true);
        }

        // 탭 2: 시스템 전략 - 대체결재 반영
        private async void OnApplyPendingUpdate(StrategyItem item)
        {
            if (item == null) return;
            // Two sources of update exist. A newer server version (for example ServerVersion 5
            // with AcceptedVersion 4) takes priority over a PendingUpdate object. With neither,
            // the method does nothing.
            var hasNewVersion = item.ServerVersion > item.AcceptedVersion;
            var hasPending = item.HasPendingUpdate && item.PendingUpdate != null;
            if (!hasNewVersion && !hasPending) return;

            // 대체결재가 매수/매도 구조를 전환하는 경우, 선행 조건에 따라 차단한다.
            // BuyEnd에서만 매도로 전환할 수 있다.
            var exec = item.StrategyItemKind == StrategyKind.Self
                ? StrategyContext.GetExecutionById(item.StrategyId)
                : null;

            // Only self strategies have an execution to check (exec stays null for system ones).
            // If StrategyDb is null, a newer version cannot be loaded, and the pending-update
            // branch runs instead when a pending update exists.
            if (hasNewVersion && StrategyDb != null)
            {
                if (!await StrategyDb.LoadVersionSlotsAsync(item, item.ServerVersion))
                {
                    // 새 버전 슬롯을 받지 못하면 버전을 수락하지 않고 다시 적용할 수 있게 둔다.
                    HtsClient.Views.AlertDialog.Show("새 버전의 전략을 불러오지 못했습니다.", "반영 실패",
                        HtsClient.Views.AlertType.Warning);
                    return;
                }
                // All three version markers move to the loaded server version, and any pending
                // update is dropped, since the new version replaces it.
                item.Version = item.ServerVersion;
                item.AcceptedVersion = item.ServerVersion;
                item.LatestSeenVersion = item.ServerVersion;
                item.HasPendingUpdate = false;
                item.PendingUpdate = null;
                item.IsNew = false;
                // BidAsk and Kind are copied from the matching broadcast entry when one exists;
                // otherwise they keep their current values.
                var bc = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == item.StrategyId);
                if (bc != null)
                {
                    item.BidAsk = bc.BidAsk;
                    item.Kind = bc.Kind;
                }
                item.NotifySlotSummaryChanged();

                // 실행 중 전략이면 엔진에 새 슬롯 반영
                if (exec != null && exec.IsRunning && Engine != null)
                    Engine.ApplySlotEdits(item);
            }
            else if (hasPending)
            {
                var pending = item.PendingUpdate;

                // For a running execution the engine is updated first. If the engine is missing or
                // refuses the update, the method returns before the item, its pending update or
                // any flags change, so the update can be applied later.
                if (exec != null && exec.IsRunning)
                {
                    if (Engine == null) return;
                    // NewBid and ModBid count as sell-side here. Switching a buy execution to sell
                    // is allowed only at step BuyEnd.
                    bool pendingIsSell = pending.BidAsk == StrategyBidAsk.NewBid || pending.BidAsk == StrategyBidAsk.ModBid;
                    (bool success, string message) result;

                    if (pendingIsSell && !exec.IsSellStrategy)
                    {
                        if (exec.Step != StrategyStep.BuyEnd)
                        {
                            HtsClient.Views.AlertDialog.Show($"매도 전환은 매수완료 상태에서만 가능합니다.\n(현재: {exec.StepText})", "반영 실패",
                                HtsClient.Views.AlertType.Warning);
                            return;
                        }

                        // Only the pending SellUp, SellDn and StopLoss slots are converted, each
                        // tagged with its split type. The pending BuySlots and TakeProfitSlots are
                        // not passed to ConvertToSellStrategy.
                        var convertedBuy      = pending.SellUpSlots.Select(s => ExecutionSlot.FromPriceSlot(s, SplitType.SellUpSplit)).ToList();
                        var convertedDn       = pending.SellDnSlots.Select(s => ExecutionSlot.FromPriceSlot(s, SplitType.SellDnSplit)).ToList();
                        var convertedStopLoss = pending.StopLossSlots.Select(s => ExecutionSlot.FromPriceSlot(s, SplitType.Stop)).ToList();
                        result = Engine.ConvertToSellStrategy(item.StockCode, convertedBuy, convertedDn, convertedStopLoss);
                    }
                    else
                    {
                        // In every other case (edits on the same side, or sell to buy) the pending
                        // strategy is handed to the engine unchanged.
                        result = Engine.ApplySlotEdits(pending);
                    }

                    if (!result.success)
                    {
                        HtsClient.Views.AlertDialog.Show(result.message, "반영 실패",
                            HtsClient.Views.AlertType.Warning);
                        return;
                    }
                }

                // The item takes the pending direction and slots. SyncPriceSlots keeps fired
                // markers only where the index and price are both unchanged.
                item.BidAsk = pending.BidAsk;
                SyncPriceSlots(item.BuySlots, pending.BuySlots);
                SyncPriceSlots(item.StopLossSlots, pending.StopLossSlots);
                SyncPriceSlots(item.TakeProfitSlots, pending.TakeProfitSlots);
                SyncPriceSlots(item.SellUpSlots, pending.SellUpSlots);
                SyncPriceSlots(item.SellDnSlots, pending.SellDnSlots);
                item.NotifySlotSummaryChanged();
                item.HasPendingUpdate = false;
                item.PendingUpdate = null;
                item.IsNew = false;
            }

            // Pending badges are also cleared on the broadcast entry and the holdings row for the
            // stock. Then the list is saved and the panel reloaded from the updated item.
            var broadcast = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == item.StrategyId);
            if (broadcast != null) broadcast.HasPendingUpdate = false;
            var holdingRow = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == item.StockCode);
            if (holdingRow != null) holdingRow.HasPendingUpdate = false;

            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            LoadStrategyFromItem(item);
            RefreshCurrentStrategy();
        }

        // 탭 2: 시스템 전략 - 대체결재 무시
        private void OnRejectPendingUpdate(StrategyItem item)
        {
            if (item == null) return;
            // Rejecting moves LatestSeenVersion up but leaves AcceptedVersion alone. Example:
            // server 5 and accepted 4 give latest-seen 5 and accepted 4, so the version counts as
            // seen but not applied.
            if (item.ServerVersion > item.AcceptedVersion)
                item.LatestSeenVersion = item.ServerVersion;

            item.HasPendingUpdate = false;
            item.PendingUpdate = null;
            item.IsNew = false;

            var broadcast = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == item.StrategyId);
            if (broadcast != null) broadcast.HasPendingUpdate = false;
            var holdingRow = AccountContext.MyAccountBalance.MyBalances.FirstOrDefault(b => b.code == item.StockCode);
            if (holdingRow != null) holdingRow.HasPendingUpdate = false;

            // Unlike the accept path, this clears the pending label directly and reloads the panel
            // before saving.
            PendingUpdateLabel = string.Empty;
            LoadStrategyFromItem(item);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
            RefreshCurrentStrategy();
        }

        /// <summary>
        /// Rebuilds target from source as new PriceSlot objects. Target indexes must be unique, or
        /// ToDictionary throws before anything is cleared. Example: the old slot at index 2 with
        /// price 100 fired at time T keeps T if the source has index 2 at 100, and loses it at 105.
        /// PercentSign and IsLocked are not carried over.
        /// </summary>
        private static void SyncPriceSlots(ObservableCollection<PriceSlot> target, ObservableCollection<PriceSlot> source)
        {
            var existing = target.ToDictionary(s => s.Index);
            target.Clear();
            foreach (var s in source)
            {
                existing.TryGetValue(s.Index, out var prev);
                // fired 표시는 idx와 가격이 같을 때만 유지한다.
                var firedAt = (prev != null && prev.Price == s.Price) ? prev.AlertFiredAt : null;
                target.Add(new PriceSlot
                {
                    Index = s.Index,
                    IsMarket = s.IsMarket,
                    Price = s.Price,
                    AlertFiredAt = firedAt,
                });
            }
        }

        /// <summary>
        /// True as soon as any of the five slot lists differs between the two strategies.
        /// </summary>
        private static bool AreSlotsModified(StrategyItem a, StrategyItem b)
            => !SlotsEqual(a.BuySlots, b.BuySlots) ||
               !SlotsEqual(a.StopLossSlots, b.StopLossSlots) ||
               !SlotsEqual(a.TakeProfitSlots, b.TakeProfitSlots) ||
               !SlotsEqual(a.SellUpSlots, b.SellUpSlots) ||
               !SlotsEqual(a.SellDnSlots, b.SellDnSlots);

        /// <summary>
        /// Slots are compared by position on Price and IsMarket only; Index, PercentSign, lock
        /// state and fired time are ignored. Example: [100, 110] against [100, 115] differs at
        /// position 1.
        /// </summary>
        private static bool SlotsEqual(ObservableCollection<PriceSlot> a, ObservableCollection<PriceSlot> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Price != b[i].Price || a[i].IsMarket != b[i].IsMarket) return false;
            return true;
        }

        // ═══ 수정 슬롯 관리 ═══

        private static void ReIndexSlots(ObservableCollection<PriceSlot> slots)
        {
            // Renumbers the slots 1-based in list order, so after a removal [1, 3, 4] becomes [1,
            // 2, 3].
            for (int i = 0; i < slots.Count; i++)
                slots[i].Index = i + 1;
        }


        /// <summary>
        /// Copies into the edit buffers as new objects, so editing does not touch the strategy's
        /// own slots until they are applied. IsLocked is copied so filled slots stay locked in the
        /// editor; AlertFiredAt and Status are not.
        /// </summary>
        private static void CopySlots(ObservableCollection<PriceSlot> source, ObservableCollection<PriceSlot> target)
        {
            target.Clear();
            foreach (var s in source)
                target.Add(new PriceSlot { Index = s.Index, Price = s.Price, IsMarket = s.IsMarket, PercentSign = s.PercentSign, IsLocked = s.IsLocked });
        }

        /// <summary>
        /// Same as CopySlots except IsLocked is not copied, so slots written back to the strategy
        /// start unlocked.
        /// </summary>
        private static void ApplyEditSlots(ObservableCollection<PriceSlot> target, ObservableCollection<PriceSlot> source)
        {
            target.Clear();
            foreach (var s in source)
                target.Add(new PriceSlot { Index = s.Index, Price = s.Price, IsMarket = s.IsMarket, PercentSign = s.PercentSign });
        }

        /// <summary>
        /// With no selected self strategy, the buffers keep whatever they held before.
        /// </summary>
        private void LoadEditSlots()
        {
            if (_selectedSelfStrategy == null) return;
            CopySlots(_selectedSelfStrategy.BuySlots, EditBuySlots);
            CopySlots(_selectedSelfStrategy.StopLossSlots, EditStopLossSlots);
            CopySlots(_selectedSelfStrategy.TakeProfitSlots, EditTakeProfitSlots);
            CopySlots(_selectedSelfStrategy.SellUpSlots, EditSellUpSlots);
            CopySlots(_selectedSelfStrategy.SellDnSlots, EditSellDnSlots);
        }

        private void ClearEditSlots()
        {
            EditBuySlots.Clear();
            EditStopLossSlots.Clear();
            EditTakeProfitSlots.Clear();
            EditSellUpSlots.Clear();
            EditSellDnSlots.Clear();
        }

        /// <summary>
        /// Replaces each of the strategy's five slot lists with new objects built from the buffers.
        /// Fired times, status text and locks on the old slots are dropped.
        /// </summary>
        private void ApplyEditSlotsToStrategy()
        {
            if (_selectedSelfStrategy == null) return;
            ApplyEditSlots(_selectedSelfStrategy.BuySlots, EditBuySlots);
            ApplyEditSlots(_selectedSelfStrategy.StopLossSlots, EditStopLossSlots);
            ApplyEditSlots(_selectedSelfStrategy.TakeProfitSlots, EditTakeProfitSlots);
            ApplyEditSlots(_selectedSelfStrategy.SellUpSlots, EditSellUpSlots);
            ApplyEditSlots(_selectedSelfStrategy.SellDnSlots, EditSellDnSlots);
        }

        /// <summary>
        /// Counts the digits after the first '.' in the "G" text. Example: 8.5 gives "8.5", with
        /// the dot at 1 and length 3, so 1. A value printed in exponent form, such as 0.00001 as
        /// "1E-05", has no dot and returns 0.
        /// </summary>
        private static int GetDecimalPlaces(double value)
        {
            var str = value.ToString("G"); // 8 → "8", 8.50 → "8.5"
            int dotIndex = str.IndexOf('.');
            return dotIndex >= 0 ? str.Length - dotIndex - 1 : 0;
        }

        /// <summary>체결된 슬롯(Ordered/Filled)은 잠그고, 미체결 슬롯만 잠금 해제.</summary>
        private static void LockFilledSlots(ObservableCollection<PriceSlot> priceSlots, ObservableCollection<ExecutionSlot> execSlots)
        {
            // Price slots and execution slots are matched by position. Price slots beyond the last
            // execution slot are unlocked. Example: 3 price slots and 2 execution slots with only
            // the first filled lock slot 1 and unlock slots 2 and 3. Status text is set only on
            // locked slots and is not cleared on unlock.
            for (int i = 0; i < priceSlots.Count; i++)
            {
                if (i < execSlots.Count && execSlots[i].IsOrderedOrFilled)
                {
                    priceSlots[i].IsLocked = true;
                    priceSlots[i].Status = execSlots[i].StatusText;
                }
                else
                {
                    priceSlots[i].IsLocked = false;
                }
            }
        }
    }
}
