/*
 * Modal message dialog with a title, a message, a confirm button and a header that can be dragged
 * to move the window.
 */
using System.Windows;
using System.Windows.Input;

namespace HtsClientUpdater;

public partial class CustomAlert : Window
{
    public CustomAlert(string title, string message)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// ShowDialog blocks until the dialog closes, so a caller's following Shutdown runs only after
    /// the user dismisses it.
    /// </summary>
    public static void Show(string title, string message)
        => new CustomAlert(title, message).ShowDialog();
}
