/*
 * Shows a modal confirm/cancel window and reports whether the user confirmed. ShowConfirm sets the
 * main window as owner or centres the window on screen, and turns the dialog result into a plain
 * bool.
 */
using System.Windows;
using System.Windows.Input;

namespace HtsClient.Views;

/// <summary>확인/취소 대화상자. 확인을 누르면 true.</summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string message, string title, string? confirmButtonText)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        // A null or empty text keeps the button caption set in XAML.
        if (!string.IsNullOrEmpty(confirmButtonText))
            ConfirmButton.Content = confirmButtonText;
    }

    public static bool ShowConfirm(string message, string title, string? confirmButtonText = null)
    {
        var dialog = new ConfirmDialog(message, title, confirmButtonText);
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog gives false or null on any close other than Confirm_Click.
        return dialog.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
