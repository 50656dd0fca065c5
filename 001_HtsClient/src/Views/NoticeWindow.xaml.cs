using System.Windows;
using HtsClient.Services;

namespace HtsClient.Views;

/// <summary>
/// 서비스 공지 창. "오늘 하루 보지 않기"를 체크하고 닫으면 그날 날짜를 settings.json 옆 파일에 남긴다.
/// </summary>
public partial class NoticeWindow : Window
{
    private static readonly string _dismissPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notice_dismissed.txt");

    public NoticeWindow(List<NoticeData> notices)
    {
        InitializeComponent();
        NoticeList.ItemsSource = notices;
    }

    /// <summary>오늘 "오늘 하루 보지 않기"로 닫았으면 true</summary>
    public static bool IsDismissedToday()
    {
        try
        {
            return File.Exists(_dismissPath) && File.ReadAllText(_dismissPath).Trim() == DateTime.Today.ToString("yyyy-MM-dd");
        }
        catch (Exception)
        {
            return false;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DismissTodayCheckBox.IsChecked == true)
        {
            try { File.WriteAllText(_dismissPath, DateTime.Today.ToString("yyyy-MM-dd")); }
            catch (Exception) { }
        }
        base.OnClosed(e);
    }
}
