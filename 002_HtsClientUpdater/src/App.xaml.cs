/*
 * Runs the update check at startup and then starts the client program. It fetches the latest
 * version record. If the local version file already matches, it launches at once. Otherwise it
 * fetches the manifest, compares local files by CRC, downloads the differing ones and records the
 * new version. A failed fetch or download shows a modal alert and shuts down without launching.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using HtsClientUpdater.Models;
using HtsClientUpdater.Services;

namespace HtsClientUpdater;

public partial class App : Application
{
    const string HtsClientExe = "HtsClient.exe";
    const string VersionFile = "version.txt";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var baseDir = AppContext.BaseDirectory;

        var latest = await ManifestService.FetchLatestAsync();
        if (latest is null)
        {
            CustomAlert.Show("서버 연결 실패",
                "업데이트 서버에 연결할 수 없습니다.\n\n" +
                "네트워크 상태를 확인하시거나,\n" +
                "문제가 지속되면 프로그램을 재설치해 주세요.");
            Shutdown();
            return;
        }

        // When the version file is missing, ReadLocalVersion returns an empty string, which
        // differs from any non-empty server version and so forces the file check.
        if (ReadLocalVersion(baseDir) == latest.AppVersion)
        {
            LaunchHtsClient(baseDir, latest.UpdaterVersion);
            Shutdown();
            return;
        }

        var manifest = await ManifestService.FetchManifestAsync("hts", latest.AppVersion);
        if (manifest is null)
        {
            CustomAlert.Show("업데이트 정보 오류",
                "업데이트 파일 정보를 가져올 수 없습니다.\n\n" +
                "문제가 지속되면 프로그램을 재설치해 주세요.");
            Shutdown();
            return;
        }

        var window = new MainWindow();
        window.SetVersionInfo(latest.AppVersion, latest.UpdaterVersion);
        window.Show();

        // Progress<T> captures the UI thread's synchronization context when created here, so
        // reports raised inside GetChangedFilesAsync's Task.Run loop are posted back to the thread
        // that owns the window.
        var checkProgress = new Progress<(string FileName, int Done, int Total)>(p =>
        {
            window.SetStatus("파일을 확인하고 있습니다...");
            window.SetProgress(p.FileName, p.Done, p.Total);
        });

        var changedFiles = await FileUpdateService.GetChangedFilesAsync(manifest, baseDir, checkProgress);

        // The version differed but every file already matches the manifest, so only the version
        // file is rewritten before launching.
        if (changedFiles.Count == 0)
        {
            WriteLocalVersion(baseDir, latest.AppVersion);
            window.Close();
            LaunchHtsClient(baseDir, latest.UpdaterVersion);
            Shutdown();
            return;
        }

        var downloadProgress = new Progress<(string FileName, int Done, int Total)>(p =>
        {
            window.SetStatus(p.Done < p.Total ? "업데이트 중입니다..." : "업데이트 완료!");
            window.SetProgress(p.FileName, p.Done, p.Total);
        });

        try
        {
            await FileUpdateService.DownloadFilesAsync(
                changedFiles, baseDir, "hts", latest.AppVersion, downloadProgress);

            // The version is recorded only after every changed file has been downloaded and
            // verified, so an interrupted update keeps the old version and the next start checks
            // again.
            WriteLocalVersion(baseDir, latest.AppVersion);
        }
        catch (Exception ex)
        {
            window.Close();
            CustomAlert.Show("업데이트 실패",
                $"업데이트 중 오류가 발생했습니다.\n\n{ex.Message}\n\n" +
                "문제가 지속되면 프로그램을 재설치해 주세요.");
            Shutdown();
            return;
        }

        LaunchHtsClient(baseDir, latest.UpdaterVersion);
        window.Close();
        Shutdown();
    }

    static string ReadLocalVersion(string baseDir)
    {
        var path = Path.Combine(baseDir, VersionFile);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }

    static void WriteLocalVersion(string baseDir, string version)
        => File.WriteAllText(Path.Combine(baseDir, VersionFile), version);

    static void LaunchHtsClient(string baseDir, string updaterVersion)
    {
        var exePath = Path.Combine(baseDir, HtsClientExe);
        // A missing client executable skips the launch with no message, and the caller still shuts
        // down.
        if (!File.Exists(exePath)) return;

        // An empty updater version passes no arguments; for example "1.2" becomes
        // "--updater-version 1.2".
        var args = string.IsNullOrEmpty(updaterVersion)
            ? ""
            : $"--updater-version {updaterVersion}";

        Process.Start(new ProcessStartInfo
        {
            FileName         = exePath,
            Arguments        = args,
            UseShellExecute  = false,
            WorkingDirectory = baseDir,
        });
    }
}
