/*
 * Maintains the app-wide order ladder that the UI binds to. OrderGroups holds the three live
 * groups in fixed order: index 0 is buy or upper sell, 1 is stop loss, and 2 is take profit or
 * lower sell. PendingOrderGroups holds a preview in the same order for a strategy that has not
 * been applied yet. The Load methods rebuild all three groups from price or execution slots and
 * swap them in by index under _lock, while the Sync methods patch items that already exist, so a
 * Load or Initialize must come first. The pending loaders flag each preview item by comparing it
 * with the live group at the same index, and every new Items collection is registered on the
 * shared _lock so WPF bindings can follow changes made off the UI thread.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using HtsClient.Enums;
using HtsClient.Models.Order;

namespace HtsClient.Globals
{

    /// <summary>
    /// 현재 전략의 주문 분할 목록을 전역으로 관리하는 컨텍스트.
    /// </summary>
    public static class OrderLevelContext
    {


        // ── 전역 단일 인스턴스 (모든 VM이 이 컬렉션을 참조) ───────────────
        public static System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Order.OrderLevelGroup> OrderGroups { get; } = new System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Order.OrderLevelGroup>();
        /// <summary>
        /// Holds the preview groups built by LoadPendingFromPriceSlots. It starts empty, is padded
        /// to three entries on the first pending load, and is emptied again by ClearPendingGroups.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Order.OrderLevelGroup> PendingOrderGroups { get; } = new System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Order.OrderLevelGroup>();
        /// <summary>
        /// One lock object is shared by both outer collections and by every group Items collection
        /// registered in this class. WPF uses the same object when it accesses the registered
        /// collections, and the writers here hold it around their swaps.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>
        /// Set on the first Initialize call, so repeated calls neither register synchronization
        /// twice nor add a second set of three groups.
        /// </summary>
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            // This registers only the two outer collections; the Items collection of each group
            // built by the Load methods is registered separately as the group is created.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(OrderGroups, _lock);
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(PendingOrderGroups, _lock);

            // ── 빈 UI 그룹만 생성 (아이템 없음) ─────────────
            OrderGroups.Add(new OrderLevelGroup
            {
                Title = "매수 분할",
                BadgeBackground = new SolidColorBrush(Color.FromRgb(217, 59, 74)),  // 빨강
                BadgeForeground = Brushes.White
            });

            // The groups are added in the fixed index order the rest of the class relies on: 0
            // buy, 1 stop loss (this one), 2 take profit. The Sync methods do nothing until all
            // three exist.
            OrderGroups.Add(new OrderLevelGroup
            {
                Title = "손절 분할",
                BadgeBackground = new SolidColorBrush(Color.FromRgb(37, 99, 200)),   // 파랑
                BadgeForeground = Brushes.White
            });

            // These starting groups have no items and no split count in their titles; the first
            // Load call replaces all three with groups that carry their own brushes and item
            // lists.
            OrderGroups.Add(new OrderLevelGroup
            {
                Title = "익절 분할",
                BadgeBackground = new SolidColorBrush(Color.FromRgb(22, 163, 74)),   // 초록
                BadgeForeground = Brushes.White
            });

        }

        // =============================================
        // SplitStatus → OrderStatus 변환 헬퍼
        // =============================================
        public static OrderStatus ToOrderStatus(SplitStatus s) => s switch
        {
            SplitStatus.Filled => OrderStatus.Completed,
            SplitStatus.Ordered => OrderStatus.Watching,
            SplitStatus.Watching => OrderStatus.Watching,
            _ => OrderStatus.Waiting
        };

        // =============================================
        // 계좌전략 → OrderLevelGroup 변환 헬퍼
        // =============================================
        public static void SyncFromExecution(HtsClient.Models.Strategy.StrategyExecution exec)
        {
            // Until Initialize or a Load call has created the three groups there is nothing to
            // patch, and OrderGroups[2] below would be out of range, so the sync quietly returns.
            if (OrderGroups.Count < 3) return;

            // Sell strategies fill groups 0 and 2 from the upper and lower sell slots, and buy
            // strategies fill them from the buy and take-profit slots; stop-loss slots go to group
            // 1 in both branches.
            if (exec.IsSellStrategy)
            {
                SyncGroupFromExecution(OrderGroups[0].Items, exec.SellUpSlots);     // 상단매도 → 그룹0
                SyncGroupFromExecution(OrderGroups[1].Items, exec.StopLossSlots);   // 손절 → 그룹1
                SyncGroupFromExecution(OrderGroups[2].Items, exec.SellDnSlots);     // 하단매도 → 그룹2
            }
            else
            {
                SyncGroupFromExecution(OrderGroups[0].Items, exec.BuySlots);
                SyncGroupFromExecution(OrderGroups[1].Items, exec.StopLossSlots);
                SyncGroupFromExecution(OrderGroups[2].Items, exec.TakeProfitSlots);
            }
        }

        /// <summary>
        /// Patches existing UI items in place by pairing them with slots by position. It never adds
        /// or removes items, so a change in slot count needs a Load call instead.
        /// </summary>
        private static void SyncGroupFromExecution(
            System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Order.OrderLevelItem> uiItems,
            System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Strategy.ExecutionSlot> slots)
        {
            // The loop stops at the shorter list. With 3 UI items and 5 slots, only the first 3
            // items are patched; with 5 items and 3 slots, the last 2 items keep their old values.
            for (int i = 0; i < uiItems.Count && i < slots.Count; i++)
            {
                // Placeholder items are left as they are, but the index still advances, so each
                // later item stays paired with the slot at its own position.
                if (uiItems[i].IsPlaceholder) continue;
                // Filled becomes Completed, Ordered and Watching both become Watching, and any
                // other split status falls back to Waiting.
                var newStatus = ToOrderStatus(slots[i].Status);
                // The status is assigned only when it actually differs, so an unchanged item
                // receives no write on a sync pass.
                if (uiItems[i].Status != newStatus) uiItems[i].Status = newStatus;
                // A fill price replaces the planned price once it is positive. A slot planned at
                // 10500 with FilledPrice 0 shows 10500; after a fill at 10450 it shows 10450.
                var newPrice = slots[i].FilledPrice > 0 ? slots[i].FilledPrice : slots[i].Price;
                if (!uiItems[i].Price.Equals(newPrice)) uiItems[i].Price = newPrice;
            }
        }

        // =============================================
        // 관심순환매 → 주문분할 변환 헬퍼
        // =============================================
        public static void SyncFromWatch(HtsClient.Models.Strategy.StrategyItem item)
        {
            // Same guard as SyncFromExecution: the three groups must already exist.
            if (OrderGroups.Count < 3) return;

            // Only sell strategies (NewBid, ModBid) use the sell layout; every other BidAsk value is
            // synced as buy, stop-loss and take-profit.
            if (item.BidAsk is StrategyBidAsk.NewBid
                            or StrategyBidAsk.ModBid)
            {
                SyncGroupFromWatch(OrderGroups[0].Items, item.SellUpSlots);      // 상단매도 → 그룹0
                SyncGroupFromWatch(OrderGroups[1].Items, item.StopLossSlots);    // 손절 → 그룹1
                SyncGroupFromWatch(OrderGroups[2].Items, item.SellDnSlots);      // 하단매도 → 그룹2
            }
            else
            {
                SyncGroupFromWatch(OrderGroups[0].Items, item.BuySlots);
                SyncGroupFromWatch(OrderGroups[1].Items, item.StopLossSlots);
                SyncGroupFromWatch(OrderGroups[2].Items, item.TakeProfitSlots);
            }
        }

        /// <summary>
        /// Watch-mode counterpart of SyncGroupFromExecution. It uses the same positional pairing
        /// and placeholder skip, but only the status is updated, and prices stay as they were
        /// loaded.
        /// </summary>
        private static void SyncGroupFromWatch(
            System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Order.OrderLevelItem> uiItems,
            System.Collections.ObjectModel.ObservableCollection<HtsClient.Models.Strategy.PriceSlot> slots)
        {
            // The loop is bounded by the shorter of the two lists, as in the execution version.
            for (int i = 0; i < uiItems.Count && i < slots.Count; i++)
            {
                if (uiItems[i].IsPlaceholder) continue;
                // Same watch-mode rule as LoadFromPriceSlots: a slot whose alert has fired is
                // Reached, and every other slot is still Watching.
                var newStatus = slots[i].AlertFiredAt.HasValue
                    ? OrderStatus.Reached
                    : OrderStatus.Watching;
                if (uiItems[i].Status != newStatus) uiItems[i].Status = newStatus;
            }
        }

        // ── 개별 아이템 갱신 ──────────────────────────────────
        public static void UpdateStatus(int groupIndex, int itemIndex, OrderStatus status)
        {
            // An out-of-range group or item index makes this a silent no-op rather than an
            // exception. The value is written directly on the calling thread without taking _lock.
            if (!TryGetItem(groupIndex, itemIndex, out var item)) return;
            item.Status = status;
        }

        public static void UpdatePrice(int groupIndex, int itemIndex, double price)
        {
            // Same bounds rule as UpdateStatus. A later SyncFromExecution pass overwrites this
            // price whenever it differs from the slot's fill price or planned price.
            if (!TryGetItem(groupIndex, itemIndex, out var item)) return;
            item.Price = price;
        }


        /// <summary>
        /// 컬렉션을 clear하지 않고 그룹 단위로 교체 — Binding 끊김 없음
        /// </summary>
        public static void ReplaceGroup(int groupIndex, OrderLevelGroup newGroup)
        {
            // An out-of-range index is ignored. ReplaceGroup never grows the collection, so the
            // target group must already exist.
            if (groupIndex < 0 || groupIndex >= OrderGroups.Count) return;

            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null) return;  // WPF 없으면(테스트/headless) 조용히 스킵

            // On the UI thread the swap happens at once. From any other thread it is queued with
            // BeginInvoke, so the caller returns before the new group is in place.
            if (disp.CheckAccess())
            {
                // The lock is held across the swap so that WPF, which uses the same lock for this
                // collection, sees either the old group or the new one.
                lock (_lock) { OrderGroups[groupIndex] = newGroup; }
            }
            else
            {
                disp.BeginInvoke(new System.Action(() =>
                {
                    lock (_lock) { OrderGroups[groupIndex] = newGroup; }
                }));
            }
        }

        /// <summary>
        /// PriceSlot 리스트로 세 그룹(매수/손절/익절)을 한 번에 로드.
        /// </summary>
        public static void LoadFromPriceSlots(
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> buySlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> stopSlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> profitSlots,
            bool isWatchMode = false)
        {
            // Outside watch mode, every item starts as Waiting whatever the slot holds. In watch
            // mode, a slot with AlertFiredAt set becomes Reached and any other slot becomes
            // Watching.
            OrderStatus WatchStatus(HtsClient.Models.Strategy.PriceSlot s) =>
                !isWatchMode ? OrderStatus.Waiting
                : s.AlertFiredAt.HasValue ? OrderStatus.Reached
                : OrderStatus.Watching;
            // New brushes are created on each call. The same instance is used for a group's badge
            // and for its items' accent, so both always show one color.
            var redBrush = new SolidColorBrush(Color.FromRgb(217, 59, 74));
            var blueBrush = new SolidColorBrush(Color.FromRgb(37, 99, 200));
            var greenBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));

            // Each sequence is enumerated once into a list, so the count in the title and the
            // items built from it come from the same pass. Three buy slots, for example, give the
            // title 매수 3분할.
            var buyList = buySlots.ToList();
            var stopList = stopSlots.ToList();
            var profitList = profitSlots.ToList();

            var buyGroup = new OrderLevelGroup
            {
                Title = $"매수 {buyList.Count}분할",
                BadgeBackground = redBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in buyList)
            {
                // The label uses p.Index as given, so a slot with Index 1 is labelled 1차; the
                // ExecutionSlot loaders add 1 to a zero-based index instead.
                buyGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = redBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = WatchStatus(p),
                });
            }

            var stopGroup = new OrderLevelGroup
            {
                Title = $"손절 {stopList.Count}분할",
                BadgeBackground = blueBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in stopList)
            {
                stopGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = blueBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = WatchStatus(p)
                });
            }

            // The profit badge differs from the other two: it has a mostly transparent green
            // background (alpha 32 of 255) with solid green text, rather than a solid background
            // with white text.
            var profitGroup = new OrderLevelGroup
            {
                Title = $"익절 {profitList.Count}분할",
                BadgeBackground = new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)),
                BadgeForeground = greenBrush
            };
            foreach (var p in profitList)
            {
                profitGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = greenBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = WatchStatus(p)
                });
            }

            // The new Items collections are registered on the shared lock before the groups are
            // published, so they are already synchronized when bindings first reach them.
            lock (_lock)
            {
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(buyGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(stopGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(profitGroup.Items, _lock);

                // Padding with empty groups lets this work even if Initialize never ran. The three
                // index assignments then replace each entry instead of clearing the collection,
                // all under the lock rather than through the dispatcher.
                while (OrderGroups.Count < 3)
                    OrderGroups.Add(new OrderLevelGroup());
                OrderGroups[0] = buyGroup;
                OrderGroups[1] = stopGroup;
                OrderGroups[2] = profitGroup;
            }
        }

        // 매도전략 3그룹 로드 (상단매도=그룹0, 손절=그룹1, 하단매도=그룹2)
        public static void LoadSellFromPriceSlots(
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> sellUpSlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> stopSlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> sellDnSlots,
            bool isWatchMode = false)
        {
            // Same Waiting, Reached and Watching rule as in LoadFromPriceSlots.
            OrderStatus WatchStatus(HtsClient.Models.Strategy.PriceSlot s) =>
                !isWatchMode ? OrderStatus.Waiting
                : s.AlertFiredAt.HasValue ? OrderStatus.Reached
                : OrderStatus.Watching;
            var redBrush = new SolidColorBrush(Color.FromRgb(217, 59, 74));
            var blueBrush = new SolidColorBrush(Color.FromRgb(37, 99, 200));
            var greenBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));

            var sellUpList = sellUpSlots.ToList();
            var stopList = stopSlots.ToList();
            var sellDnList = sellDnSlots.ToList();

            // Mirrors LoadFromPriceSlots with sell titles: upper sell takes group 0's red style,
            // and lower sell takes group 2's translucent green style.
            var sellUpGroup = new OrderLevelGroup
            {
                Title = $"상단매도 {sellUpList.Count}분할",
                BadgeBackground = redBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in sellUpList)
                sellUpGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = redBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = WatchStatus(p)
                });

            var stopGroup = new OrderLevelGroup
            {
                Title = $"손절 {stopList.Count}분할",
                BadgeBackground = blueBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in stopList)
                stopGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = blueBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = WatchStatus(p)
                });

            var sellDnGroup = new OrderLevelGroup
            {
                Title = $"하단매도 {sellDnList.Count}분할",
                BadgeBackground = new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)),
                BadgeForeground = greenBrush
            };
            foreach (var p in sellDnList)
                sellDnGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = greenBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = WatchStatus(p)
                });

            // The groups are published exactly as in the buy layout. Because sell groups use the
            // same three indices, the Sync and pending methods choose the slot set by strategy
            // type rather than by position.
            lock (_lock)
            {
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(sellUpGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(stopGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(sellDnGroup.Items, _lock);

                while (OrderGroups.Count < 3)
                    OrderGroups.Add(new OrderLevelGroup());
                OrderGroups[0] = sellUpGroup;
                OrderGroups[1] = stopGroup;
                OrderGroups[2] = sellDnGroup;
            }
        }

        /// <summary>
        /// ExecutionSlot 기반 3그룹 로드 (매수/손절/익절)
        /// </summary>
        public static void LoadFromExecutionSlots(
            ObservableCollection<HtsClient.Models.Strategy.ExecutionSlot> buySlots,
            ObservableCollection<HtsClient.Models.Strategy.ExecutionSlot> stopLossSlots,
            ObservableCollection<HtsClient.Models.Strategy.ExecutionSlot> takeProfitSlots)
        {
            // Same mapping as the static ToOrderStatus; inside this method, this local function is
            // the one the calls below bind to.
            OrderStatus ToOrderStatus(SplitStatus s) => s switch
            {
                SplitStatus.Filled => OrderStatus.Completed,
                SplitStatus.Ordered => OrderStatus.Watching,
                SplitStatus.Watching => OrderStatus.Watching,
                _ => OrderStatus.Waiting
            };

            var redBrush = new SolidColorBrush(Color.FromRgb(217, 59, 74));
            var blueBrush = new SolidColorBrush(Color.FromRgb(37, 99, 200));
            var greenBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));

            // Execution slots are already collections with a Count, so no list copy is made; the
            // titles and loops read the collections that were passed in.
            var buyGroup = new OrderLevelGroup { Title = $"매수 {buySlots.Count}분할", BadgeBackground = redBrush, BadgeForeground = new SolidColorBrush(Colors.White) };
            // For each item, the label is the zero-based Index plus one (Index 0 gives 1차), the
            // market flag comes from ValueType, and the price is the fill price when positive,
            // otherwise the planned price.
            foreach (var sl in buySlots)
                buyGroup.Items.Add(new OrderLevelItem { Label = $"{sl.Index + 1}차", AccentBrush = redBrush, IsMarket = sl.ValueType == SplitValueType.Market, Price = sl.FilledPrice > 0 ? sl.FilledPrice : sl.Price, Status = ToOrderStatus(sl.Status) });

            var stopGroup = new OrderLevelGroup { Title = $"손절 {stopLossSlots.Count}분할", BadgeBackground = blueBrush, BadgeForeground = new SolidColorBrush(Colors.White) };
            foreach (var sl in stopLossSlots)
                stopGroup.Items.Add(new OrderLevelItem { Label = $"{sl.Index + 1}차", AccentBrush = blueBrush, IsMarket = sl.ValueType == SplitValueType.Market, Price = sl.FilledPrice > 0 ? sl.FilledPrice : sl.Price, Status = ToOrderStatus(sl.Status) });

            var profitGroup = new OrderLevelGroup { Title = $"익절 {takeProfitSlots.Count}분할", BadgeBackground = new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)), BadgeForeground = greenBrush };
            foreach (var sl in takeProfitSlots)
                profitGroup.Items.Add(new OrderLevelItem { Label = $"{sl.Index + 1}차", AccentBrush = greenBrush, IsMarket = sl.ValueType == SplitValueType.Market, Price = sl.FilledPrice > 0 ? sl.FilledPrice : sl.Price, Status = ToOrderStatus(sl.Status) });

            // Registered and published under the lock in the same order as the price-slot loaders,
            // padding OrderGroups first if it holds fewer than three groups.
            lock (_lock)
            {
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(buyGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(stopGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(profitGroup.Items, _lock);

                while (OrderGroups.Count < 3)
                    OrderGroups.Add(new OrderLevelGroup());
                OrderGroups[0] = buyGroup; OrderGroups[1] = stopGroup; OrderGroups[2] = profitGroup;
            }
        }

        /// <summary>
        /// ExecutionSlot 기반 매도전략 3그룹 로드 (상단매도=그룹0, 손절=그룹1, 하단매도=그룹2)
        /// </summary>
        public static void LoadFromExecutionSlots(
            ObservableCollection<HtsClient.Models.Strategy.ExecutionSlot> sellUpSlots,
            ObservableCollection<HtsClient.Models.Strategy.ExecutionSlot> stopLossSlots,
            ObservableCollection<HtsClient.Models.Strategy.ExecutionSlot> sellDnSlots,
            bool isSellStrategy)
        {
            // Passing false makes this overload do nothing at all. Buy layouts go through the
            // three-argument overload, which has no flag.
            if (!isSellStrategy) return;

            OrderStatus ToOrderStatus(SplitStatus s) => s switch
            {
                SplitStatus.Filled => OrderStatus.Completed,
                SplitStatus.Ordered => OrderStatus.Watching,
                SplitStatus.Watching => OrderStatus.Watching,
                _ => OrderStatus.Waiting
            };

            var redBrush = new SolidColorBrush(Color.FromRgb(217, 59, 74));
            var blueBrush = new SolidColorBrush(Color.FromRgb(37, 99, 200));
            var greenBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));

            // Brushes, labels and prices follow the buy overload, with upper sell in group 0's red
            // style and lower sell in group 2's translucent green style.
            var sellUpGroup = new OrderLevelGroup { Title = $"상단매도 {sellUpSlots.Count}분할", BadgeBackground = redBrush, BadgeForeground = new SolidColorBrush(Colors.White) };
            foreach (var sl in sellUpSlots)
                sellUpGroup.Items.Add(new OrderLevelItem { Label = $"{sl.Index + 1}차", AccentBrush = redBrush, IsMarket = sl.ValueType == SplitValueType.Market, Price = sl.FilledPrice > 0 ? sl.FilledPrice : sl.Price, Status = ToOrderStatus(sl.Status) });

            var stopGroup = new OrderLevelGroup { Title = $"손절 {stopLossSlots.Count}분할", BadgeBackground = blueBrush, BadgeForeground = new SolidColorBrush(Colors.White) };
            foreach (var sl in stopLossSlots)
                stopGroup.Items.Add(new OrderLevelItem { Label = $"{sl.Index + 1}차", AccentBrush = blueBrush, IsMarket = sl.ValueType == SplitValueType.Market, Price = sl.FilledPrice > 0 ? sl.FilledPrice : sl.Price, Status = ToOrderStatus(sl.Status) });

            var sellDnGroup = new OrderLevelGroup { Title = $"하단매도 {sellDnSlots.Count}분할", BadgeBackground = new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)), BadgeForeground = greenBrush };
            foreach (var sl in sellDnSlots)
                sellDnGroup.Items.Add(new OrderLevelItem { Label = $"{sl.Index + 1}차", AccentBrush = greenBrush, IsMarket = sl.ValueType == SplitValueType.Market, Price = sl.FilledPrice > 0 ? sl.FilledPrice : sl.Price, Status = ToOrderStatus(sl.Status) });

            lock (_lock)
            {
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(sellUpGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(stopGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(sellDnGroup.Items, _lock);

                while (OrderGroups.Count < 3)
                    OrderGroups.Add(new OrderLevelGroup());
                OrderGroups[0] = sellUpGroup; OrderGroups[1] = stopGroup; OrderGroups[2] = sellDnGroup;
            }
        }

        /// <summary>
        /// pending 전략의 가격 슬롯을 현재 그룹 아이템의 PendingPrice에 즉시 주입.
        /// isSellStrategy=true 이면 (그룹0=상단매도, 그룹2=하단매도), false 이면 (매수/익절)
        /// </summary>
        public static void ApplyPendingPrices(
            HtsClient.Models.Strategy.StrategyItem pending,
            bool isSellStrategy)
        {
            // A null pending strategy leaves every PendingPrice untouched.
            if (pending == null) return;

            // Only groups 0 and 2 switch between sources; group 1 always reads the pending
            // stop-loss slots.
            var firstSlots = isSellStrategy ? pending.SellUpSlots : pending.BuySlots;
            var thirdSlots = isSellStrategy ? pending.SellDnSlots : pending.TakeProfitSlots;

            void ApplyPendingToGroup(int groupIndex, ObservableCollection<HtsClient.Models.Strategy.PriceSlot> pendingSlots)
            {
                // A group index beyond the current count is skipped, so this is harmless before
                // the groups exist.
                if (groupIndex >= OrderGroups.Count) return;
                var group = OrderGroups[groupIndex];
                // Items and slots are paired by position up to the shorter list; extra pending
                // slots have no live item to attach to.
                for (int i = 0; i < group.Items.Count && i < pendingSlots.Count; i++)
                {
                    var item = group.Items[i];
                    // Completed items keep their filled state and are given no pending price.
                    if (item.Status == HtsClient.Enums.OrderStatus.Completed) continue;
                    var slot = pendingSlots[i];
                    // Only a differing price sets PendingPrice. An item at 10000 with a slot at
                    // 10200 gets 10200, while a slot equal to 10000 leaves whatever PendingPrice
                    // the item already had; stale values are removed only by ClearPendingPrices.
                    if (!item.Price.Equals(slot.Price))
                        item.PendingPrice = slot.Price;
                }
            }

            // The fixed indices 0, 1 and 2 match the group order set by Initialize and the Load
            // methods.
            ApplyPendingToGroup(0, firstSlots);
            ApplyPendingToGroup(1, pending.StopLossSlots);
            ApplyPendingToGroup(2, thirdSlots);
        }

        /// <summary>
        /// 모든 아이템의 PendingPrice를 초기화 (전략 전환 시 이전 pending 정리)
        /// </summary>
        public static void ClearPendingPrices()
        {
            // Zero is the cleared value. It is written to every live item, including Completed
            // ones that ApplyPendingPrices skips, without taking _lock.
            foreach (var group in OrderGroups)
                foreach (var item in group.Items)
                    item.PendingPrice = 0;
            // The preview groups are emptied next; if this runs off the UI thread, that part only
            // completes later, once the dispatcher runs it.
            ClearPendingGroups();

        }
        public static void ClearPendingGroups()
        {
            // Uses the same dispatcher pattern as ReplaceGroup, so when there is no WPF
            // Application nothing is cleared.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null) return;  // WPF 없으면(테스트/headless) 조용히 스킵

            // On the UI thread the clear is immediate; elsewhere it is queued. A pending load
            // written directly from a background thread right after this call can therefore be
            // emptied when the queued clear runs.
            if (disp.CheckAccess())
            {
                lock (_lock) { PendingOrderGroups.Clear(); }
            }
            else
            {
                // 백그라운드 스레드(WS 리스너 등)에서 호출돼도 안전
                disp.BeginInvoke(new System.Action(() =>
                {
                    lock (_lock) { PendingOrderGroups.Clear(); }
                }));
            }
        }

        public static void AlignOrderAndPendingGroups()
        {
        }

        // crossType=true 이면 현재 그룹과 비교하지 않고 모든 pending 아이템을 변경으로 표시
        public static void LoadPendingFromPriceSlots(
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> buySlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> stopSlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> profitSlots,
            bool crossType = false)
        {
            // Builds preview groups the same way as LoadFromPriceSlots, except that every item
            // starts as Waiting regardless of alerts or fills.
            var redBrush = new SolidColorBrush(Color.FromRgb(217, 59, 74));
            var blueBrush = new SolidColorBrush(Color.FromRgb(37, 99, 200));
            var greenBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));

            var buyList = buySlots.ToList();
            var stopList = stopSlots.ToList();
            var profitList = profitSlots.ToList();

            var buyGroup = new OrderLevelGroup
            {
                Title = $"매수 {buyList.Count}분할",
                BadgeBackground = redBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in buyList)
                buyGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = redBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = OrderStatus.Waiting,
                });

            var stopGroup = new OrderLevelGroup
            {
                Title = $"손절 {stopList.Count}분할",
                BadgeBackground = blueBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in stopList)
                stopGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = blueBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = OrderStatus.Waiting,
                });

            var profitGroup = new OrderLevelGroup
            {
                Title = $"익절 {profitList.Count}분할",
                BadgeBackground = new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)),
                BadgeForeground = greenBrush
            };
            foreach (var p in profitList)
                profitGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = greenBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = OrderStatus.Waiting,
                });

            // MarkModified compares each preview group with OrderGroups as they stand at this
            // moment, so the live groups should already hold the strategy being replaced. It runs
            // before publication, so the flags are in place when the preview appears.
            MarkModified(buyGroup, currentGroupIndex: 0, forceAll: crossType);
            MarkModified(stopGroup, currentGroupIndex: 1, forceAll: crossType);
            MarkModified(profitGroup, currentGroupIndex: 2, forceAll: crossType);

            lock (_lock)
            {
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(buyGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(stopGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(profitGroup.Items, _lock);

                // The preview collection is padded to three and replaced by index like
                // OrderGroups, and the live groups are not touched.
                while (PendingOrderGroups.Count < 3)
                    PendingOrderGroups.Add(new OrderLevelGroup());
                PendingOrderGroups[0] = buyGroup;
                PendingOrderGroups[1] = stopGroup;
                PendingOrderGroups[2] = profitGroup;
            }
        }

        // 매도전략 pending 로드 오버로드 (상단매도=그룹0, 손절=그룹1, 하단매도=그룹2)
        public static void LoadPendingFromPriceSlots(
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> sellUpSlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> stopSlots,
            IEnumerable<HtsClient.Models.Strategy.PriceSlot> sellDnSlots,
            bool isSellStrategy,
            bool crossType = false)
        {
            // A call with three sequences and one bool binds to the buy overload, which takes that
            // bool as crossType, because C# prefers the candidate that needs no default arguments.
            // This overload is reached only with five arguments or a named isSellStrategy, and
            // false returns at once.
            if (!isSellStrategy) return;

            var redBrush = new SolidColorBrush(Color.FromRgb(217, 59, 74));
            var blueBrush = new SolidColorBrush(Color.FromRgb(37, 99, 200));
            var greenBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));

            var sellUpList = sellUpSlots.ToList();
            var stopList = stopSlots.ToList();
            var sellDnList = sellDnSlots.ToList();

            var sellUpGroup = new OrderLevelGroup
            {
                Title = $"상단매도 {sellUpList.Count}분할",
                BadgeBackground = redBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in sellUpList)
                sellUpGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = redBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = OrderStatus.Waiting
                });

            var stopGroup = new OrderLevelGroup
            {
                Title = $"손절 {stopList.Count}분할",
                BadgeBackground = blueBrush,
                BadgeForeground = new SolidColorBrush(Colors.White)
            };
            foreach (var p in stopList)
                stopGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = blueBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = OrderStatus.Waiting
                });

            var sellDnGroup = new OrderLevelGroup
            {
                Title = $"하단매도 {sellDnList.Count}분할",
                BadgeBackground = new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)),
                BadgeForeground = greenBrush
            };
            foreach (var p in sellDnList)
                sellDnGroup.Items.Add(new OrderLevelItem
                {
                    Label = $"{p.Index}차",
                    AccentBrush = greenBrush,
                    IsMarket = p.IsMarket,
                    Price = p.Price,
                    Status = OrderStatus.Waiting
                });

            // Sell previews are compared index by index with whatever live groups exist, even ones
            // holding a buy layout, unless crossType forces every item to count as changed.
            MarkModified(sellUpGroup, currentGroupIndex: 0, forceAll: crossType);
            MarkModified(stopGroup, currentGroupIndex: 1, forceAll: crossType);
            MarkModified(sellDnGroup, currentGroupIndex: 2, forceAll: crossType);

            lock (_lock)
            {
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(sellUpGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(stopGroup.Items, _lock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(sellDnGroup.Items, _lock);

                while (PendingOrderGroups.Count < 3)
                    PendingOrderGroups.Add(new OrderLevelGroup());
                PendingOrderGroups[0] = sellUpGroup;
                PendingOrderGroups[1] = stopGroup;
                PendingOrderGroups[2] = sellDnGroup;
            }
        }


        // ── 내부 헬퍼 ────────────────────────────────────────
        private static bool TryGetItem(int gi, int ii,
            out OrderLevelItem? item)
        {
            // item is null on every false return, so callers read it only after a true result.
            item = null;
            // Both indices are range-checked, so negative or too-large values return false instead
            // of throwing.
            if (gi < 0 || gi >= OrderGroups.Count) return false;
            var group = OrderGroups[gi];
            if (ii < 0 || ii >= group.Items.Count) return false;
            item = group.Items[ii];
            return true;
        }

        /// <summary>
        /// 현재 그룹(OrderGroups[currentGroupIndex])과 비교해서 IsModified 세팅.
        /// 그룹 개수가 서로 달라도(개수 조정 등) 안전하게 동작하도록 인덱스 범위 체크.
        /// </summary>
        private static void MarkModified(OrderLevelGroup pendingGroup,
            int currentGroupIndex, bool forceAll = false)
        {
            // forceAll ignores the live group entirely and flags every preview item.
            if (forceAll)
            {
                foreach (var pp in pendingGroup.Items)
                    pp.IsModified = true;
                return;
            }
            // If there is no live group at this index, the preview flags are left as they are.
            if (currentGroupIndex >= OrderGroups.Count) return;
            var curGroup = OrderGroups[currentGroupIndex];

            for (int i = 0; i < pendingGroup.Items.Count; i++)
            {
                var pp = pendingGroup.Items[i];

                // 현재 그룹에 대응 아이템이 없으면(그룹 개수/슬롯 수가 다른 상황) 무조건 변경으로 간주.
                if (i >= curGroup.Items.Count) { pp.IsModified = true; continue; }

                var cur = curGroup.Items[i];
                // An item counts as changed when its market flag or its exact price differs. Live
                // prices [10000, 9800] against preview prices [10000, 9700, 9500] give false, true
                // and true; the last one is true because it has no live counterpart.
                pp.IsModified = cur.IsMarket != pp.IsMarket
                             || !cur.Price.Equals(pp.Price);
            }
        }
    }
}
