/*
 * Code-behind for the main trading view that turns user gestures into calls on the
 * MainHtsViewModel found in DataContext, and does nothing when the DataContext is of any other
 * type. It toggles and fills the stock popup, places reason tooltips above the mouse, and converts
 * edited slot prices to percentages. It also clears grid selections on empty clicks and tab
 * switches, cycles sort direction through three states, and opens a modal stock search whose
 * result goes back to the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HtsClient.Controls;
using HtsClient.Models;
using HtsClient.Models.Strategy;
using HtsClient.ViewModels;
using Window = System.Windows.Window;

namespace HtsClient.Views;

public partial class MainHtsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Matched exactly against a tab's string Header, so a tab in this set keeps its grid selection
    /// when the user leaves it.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _keepSelectionTabs =
        new() { "내 보유 종목", "자가 전략" };

    public MainHtsView()
    {
        InitializeComponent();
    }

    private void StockSelector_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainHtsViewModel vm)
            vm.IsStockPopupOpen = !vm.IsStockPopupOpen;
    }
    private void RecentStock_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is StockItem stock && DataContext is MainHtsViewModel vm)
            vm.SelectStock(stock);
    }


    // Popup 높이를 측정한 후 마우스 위치 기준으로 정확히 배치
    private void ReasonCell_ToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBlock tb) return;
        if (tb.ToolTip is not System.Windows.Controls.ToolTip tooltip) return;
        tooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
        tooltip.PlacementTarget = tb;
        // The popup is centered horizontally on the mouse and sits 8 px above it, e.g. a 200x40
        // popup with the mouse at (50,30) is placed at (-50,-18) relative to tb.
        tooltip.CustomPopupPlacementCallback = (popupSize, _, _) =>
        {
            var mousePos = System.Windows.Input.Mouse.GetPosition(tb);
            return new[]
            {
                new System.Windows.Controls.Primitives.CustomPopupPlacement(
                    new System.Windows.Point(
                        mousePos.X - popupSize.Width / 2,
                        mousePos.Y - popupSize.Height - 8),
                    System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)
            };
        };
    }


    // 분봉 t포인트 가격 입력 완료 시 nn% → 실가격 변환
    private void SlotPrice_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not PriceSlot slot) return;
        if (DataContext is not MainHtsViewModel vm) return;
        if (!vm.IsEditingStrategy) return; // 전략 편집 모드 아닐 때 무시
        // Writes the typed text to the slot now, so the range check below reads the edited Price.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Only values strictly between 0 and 100 with a nonzero sign count as percentages, so 5
        // converts while 0 or 100 are kept as prices.
        if (slot.Price > 0 && slot.Price < 100 && slot.PercentSign != 0)
            vm.PercentConvertCommand.Execute(slot);
    }

    // DataGrid 빈 영역 클릭 시 선택 해제
    private void BottomDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        // 클릭된 요소가 Row(또는 자식)인지 확인
        var dep = e.OriginalSource as DependencyObject;
        // Walks up the visual parents from the clicked element until it reaches the grid, and any
        // DataGridRow on the way counts as a row click.
        while (dep != null && dep != grid)
        {
            if (dep is DataGridRow) return; // Row 클릭 → 해제하지 않음
            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
        }
        // Reached for clicks on headers or empty space, and the event is not handled, so the click
        // still goes on.
        grid.SelectedItem = null;
    }

    // 탭 전환 시 이전 탭의 선택 해제
    private void BottomTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first removed item is checked.
        if (e.RemovedItems.Count == 0) return;
        if (e.RemovedItems[0] is not TabItem removed) return;
        var headerText = removed.Header as string;
        if (headerText != null && _keepSelectionTabs.Contains(headerText)) return;
        var grid = FindDataGrid(removed.Content as DependencyObject);
        if (grid != null) grid.SelectedItem = null;
    }

    /// <summary>
    /// Depth-first search that returns the first DataGrid found, with parent itself counting, or
    /// null if there is none.
    /// </summary>
    private static DataGrid? FindDataGrid(DependencyObject? parent)
    {
        if (parent is DataGrid g) return g;
        if (parent == null) return null;
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var result = FindDataGrid(System.Windows.Media.VisualTreeHelper.GetChild(parent, i));
            if (result != null) return result;
        }
        return null;
    }

    // ── 3단계 정렬 토글: 없음 → 오름차순 → 내림차순 → 해제 ──
    private void ThreeStateSort_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Cycle: null becomes Ascending, Ascending becomes Descending, Descending becomes null.
        var dir = e.Column.SortDirection;
        var newDir = dir == null
            ? ListSortDirection.Ascending
            : dir == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : (ListSortDirection?)null;

        // Other columns are reset so that only one column shows a sort arrow.
        if (sender is DataGrid g)
            foreach (var col in g.Columns)
                if (col != e.Column) col.SortDirection = null;

        e.Column.SortDirection = newDir;

        if (DataContext is MainHtsViewModel vm)
        {
            var source = (sender as DataGrid)?.ItemsSource;
            // The target is chosen by collection identity, and any grid bound to another source
            // falls through to the balance sort.
            if (ReferenceEquals(source, vm.SelfStrategies))
                vm.ApplySelfStrategySort(e.Column.SortMemberPath, newDir);
            else if (ReferenceEquals(source, vm.SystemStrategies))
                vm.ApplySystemStrategySort(e.Column.SortMemberPath, newDir);
            else
                vm.ApplyMyBalanceSort(e.Column.SortMemberPath, newDir);
        }

        // Marking the event handled stops the DataGrid's built-in sort, so only the view model
        // orders the rows.
        e.Handled = true;
    }

    // ── 주식종목 검색 창 ──────────────────────────────────────────────────

    private void OpenStockSearch_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainHtsViewModel vm) return;
        vm.IsStockPopupOpen = false;
        // A new search view model is made for each open, seeded with the current Market.
        var searchVm = new StockSearchViewModel(vm.Market);
        var win = new StockSearchWindow(searchVm)
        {
            Owner = Window.GetWindow(this)
        };
        // ShowDialog blocks, and the stock changes only on a true result with an item selected.
        if (win.ShowDialog() == true && searchVm.SelectedItem != null)
            vm.SelectStock(searchVm.SelectedItem);
    }
}
