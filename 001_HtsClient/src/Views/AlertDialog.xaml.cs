/*
 * Shows a modal window with one confirm button, whose icon glyph and icon colour follow the alert
 * kind. The static Show builds the window, sets the main window as its owner or centres it on
 * screen, and blocks until the user confirms or closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HtsClient.Views;

/// <summary>확인 버튼 하나인 알림 대화상자. 종류(AlertType)에 따라 아이콘과 색이 다르다.</summary>
public partial class AlertDialog : Window
{
    public AlertDialog(string message, string title, AlertType type)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        // Any kind without its own case, including Info, falls back to the "i" glyph.
        IconText.Text = type switch
        {
            AlertType.Success => "✓",
            AlertType.Warning => "!",
            AlertType.Error => "✕",
            _ => "i",
        };
        // InfoBrush / SuccessBrush / WarningBrush / ErrorBrush (테마 색상)
        IconText.SetResourceReference(TextBlock.ForegroundProperty, $"{type}Brush");
    }

    public static void Show(string message, string title, AlertType type)
    {
        var dialog = new AlertDialog(message, title, type);
        // 메인 창이 떠 있으면 그 위 가운데, 아니면 화면 가운데
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog blocks until Confirm_Click sets DialogResult or the window is closed; its
        // result is not used.
        dialog.ShowDialog();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, so the drag is guarded by the pressed
        // state.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
