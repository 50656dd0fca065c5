using System.Windows;

namespace HtsClient.Views
{
    /// <summary>알림 대화상자 (종류별 아이콘)</summary>
    public static class AlertDialog
    {
        public static void Show(string message, string title, AlertType type) =>
            MessageBox.Show(message, title, MessageBoxButton.OK, type switch
            {
                AlertType.Error => MessageBoxImage.Error,
                AlertType.Warning => MessageBoxImage.Warning,
                _ => MessageBoxImage.Information
            });
    }
}
