/*
 * Switches the application between light and dark colour resources by replacing one merged
 * resource dictionary, and records which theme was applied.
 */
using System.Linq;
using System.Windows;

namespace HtsClient.Services;

/// <summary>
/// 라이트/다크 테마를 적용한다. Application.xaml의
/// MergedDictionaries 중 경로에 Themes/Colors.가 포함된
/// 항목을 찾아 교체한다. 
/// 기존 컨트롤들은 DynamicResource로 색상을 참조하므로 런타임 전환이 가능하다.
/// </summary>
public static class ThemeService
{
    public enum AppTheme { Light, Dark }

    /// <summary>
    /// Defaults to Light, the first enum value, until ApplyTheme runs, whatever dictionary the XAML
    /// loaded at startup.
    /// </summary>
    public static AppTheme CurrentTheme { get; private set; }

    public static void ApplyTheme(AppTheme theme)
    {
        var app = Application.Current;
        // Without a running Application nothing changes, including CurrentTheme.
        if (app == null) return;

        var merged = app.Resources.MergedDictionaries;
        // Only the first dictionary whose Source contains "Themes/Colors." (in any letter case) is
        // replaced.
        var existing = merged.FirstOrDefault(x =>
            x.Source != null &&
            x.Source.OriginalString.Contains("Themes/Colors.", StringComparison.OrdinalIgnoreCase));

        var uri = theme == AppTheme.Dark
            ? new Uri("Themes/Colors.Dark.xaml", UriKind.Relative)
            : new Uri("Themes/Colors.Light.xaml", UriKind.Relative);

        var newDict = new ResourceDictionary { Source = uri };

        if (existing != null)
        {
            var index = merged.IndexOf(existing);
            merged[index] = newDict;
        }
        else
        {
            // With no existing colour dictionary the new one goes first, so same-key resources in
            // later merged dictionaries take precedence over it.
            merged.Insert(0, newDict);
        }

        CurrentTheme = theme;
    }

    public static void ToggleTheme()
    {
        ApplyTheme(CurrentTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
    }
}
