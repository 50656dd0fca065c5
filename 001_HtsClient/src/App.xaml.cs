using System.Windows;
using HtsClient.Globals;
using HtsClient.Services;
using HtsClient.ViewModels;

namespace HtsClient;

public partial class App : Application
{
    private MainViewModel? _mainViewModel;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Updater가 "--updater-version X"로 실행하면 Updater 자신의 파일을 갱신한다 (실패해도 기동은 계속)
        var index = Array.IndexOf(e.Args, "--updater-version");
        if (index >= 0 && index + 1 < e.Args.Length)
            _ = UpdaterPatchService.CheckAndPatchAsync(e.Args[index + 1]);

        // MainViewModel 생성 시 저장 설정(SaveContext)을 읽으므로 테마는 그 뒤에 적용한다
        _mainViewModel = new MainViewModel();
        ThemeService.ApplyTheme(SaveContext.Data.Theme == nameof(ThemeService.AppTheme.Dark)
            ? ThemeService.AppTheme.Dark : ThemeService.AppTheme.Light);

        MainWindow = new MainWindow { DataContext = _mainViewModel };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _mainViewModel?.Shutdown();
        base.OnExit(e);
    }
}
