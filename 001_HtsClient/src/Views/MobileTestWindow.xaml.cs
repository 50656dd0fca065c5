/*
 * Test window that sends a chosen event type and priority, with the stock code, name and message,
 * through the mobile bridge, or asks the bridge to send a snapshot. Its status line shows the
 * connection state next to the last result.
 */
using System.Windows;
using HtsClient.Services;

namespace HtsClient.Views;

/// <summary>모바일 브릿지로 테스트 이벤트와 스냅샷을 보내는 창</summary>
public partial class MobileTestWindow : Window
{
    private readonly MobileBridgeService _bridge;

    public MobileTestWindow(MobileBridgeService bridge)
    {
        InitializeComponent();
        _bridge = bridge;
        EventTypeCombo.ItemsSource = Enum.GetValues<EventType>();
        EventTypeCombo.SelectedItem = EventType.WatchAlert;
        PriorityCombo.ItemsSource = Enum.GetValues<EventPriority>();
        PriorityCombo.SelectedItem = EventPriority.Normal;
        ShowStatus("대기");
    }

    private async void SendEvent_Click(object sender, RoutedEventArgs e)
    {
        // If either combo has no valid selection, the click does nothing.
        if (EventTypeCombo.SelectedItem is not EventType type || PriorityCombo.SelectedItem is not EventPriority priority) return;
        try
        {
            // Send failures are caught and shown in the status line rather than escaping this
            // async void handler.
            await _bridge.SendMobileEventAsync(type, priority,
                new { StockCode = StockCodeBox.Text, StockName = StockNameBox.Text, Message = MessageTextBox.Text });
            ShowStatus($"{type} 전송 완료");
        }
        catch (Exception ex)
        {
            ShowStatus($"전송 실패: {ex.Message}");
        }
    }

    private async void SendSnapshot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _bridge.SendSnapshotAsync();
            ShowStatus("스냅샷 전송 완료");
        }
        catch (Exception ex)
        {
            ShowStatus($"전송 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// The connection state is read on each call.
    /// </summary>
    private void ShowStatus(string text) =>
        StatusText.Text = $"{(_bridge.IsConnected ? "연결됨" : "연결 안 됨")} · {text}";
}
