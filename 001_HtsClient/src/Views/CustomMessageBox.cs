/*
 * Thin wrappers over the WPF MessageBox, each with an OK button and a warning or error icon.
 */
using System.Windows;

namespace HtsClient.Views;

/// <summary>경고/오류 메시지 상자</summary>
public static class CustomMessageBox
{
    public static void ShowWarning(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void ShowError(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
}
