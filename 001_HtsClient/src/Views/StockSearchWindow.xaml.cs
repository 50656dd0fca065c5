/*
 * Code-behind for a modal stock search dialog. The view model is the DataContext and receives two
 * callbacks that set DialogResult to true or false and then close the window. Double-click, the
 * buttons and Enter all forward to the view model's confirm or cancel methods.
 */
using System.Windows;
using System.Windows.Input;
using HtsClient.ViewModels;

namespace HtsClient.Views;

public partial class StockSearchWindow : Window
{
    public StockSearchWindow(StockSearchViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The view model decides when to confirm and then invokes this callback, so the window
        // itself holds no selection logic.
        vm.CloseConfirmed  = () => { DialogResult = true;  Close(); };
        vm.CloseCancelled  = () => { DialogResult = false; Close(); };
        // Focus waits for Loaded so the search box exists in the visual tree and typing can start
        // immediately.
        Loaded += (_, _) => SearchBox.Focus();
    }

    // 結果一覧ダブルクリック → 確定
    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is StockSearchViewModel vm)
            vm.ConfirmSelection();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StockSearchViewModel vm)
            vm.ConfirmSelection();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StockSearchViewModel vm)
            vm.CancelSelection();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter → 選択を確定
        if (e.Key == Key.Return)
        {
            // Other keys are left unhandled so the text box still receives them as input.
            if (DataContext is StockSearchViewModel vm)
                vm.ConfirmSelection();
        }
    }

    /// <summary>
    /// DragMove needs the left button held down, which this event guarantees.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => DragMove();
}
