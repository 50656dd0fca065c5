/*
 * Tests the updater's client side against the folder the in-process server serves. Publish writes
 * files under UpdatesDir/product/version. ManifestService reads the latest versions and
 * per-version manifests carrying CRC32 values. FileUpdateService compares those values with a
 * local folder and downloads what differs. Downloads must replace a file only when its content
 * matches the manifest and must leave no .tmp files. The last test loads a second copy of the
 * updater assembly so it reads a different server address.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Loader;
using HtsClientUpdater.Helpers;
using HtsClientUpdater.Models;
using HtsClientUpdater.Services;

namespace HtsClient.Tests.Updater;

[Collection("server")]
public class UpdaterTests(ServerFixture server)
{
    /// <summary>
    /// A Progress with no handler, passed where the services require a progress sink.
    /// </summary>
    static readonly IProgress<(string, int, int)> NoProgress = new Progress<(string, int, int)>();

    /// <summary>
    /// Returns the version folder so a test can rewrite a served file after its manifest was
    /// fetched.
    /// </summary>
    string Publish(string product, string version, params (string Path, string Text)[] files)
    {
        var dir = Path.Combine(server.UpdatesDir, product, version);
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return dir;
    }

    [Fact]
    public async Task Latest_and_manifest_come_from_the_published_folder()
    {
        // 1.0.10 has to win over 1.0.9, so versions are compared part by part as numbers. As plain
        // text, "1.0.9" would sort after "1.0.10".
        Publish("hts", "1.0.9", ("HtsClient.dll", "old"));
        Publish("hts", "1.0.10", ("HtsClient.dll", "new"), ("data/x.json", "{}"));
        Publish("updater", "2.0.0", ("HtsClientUpdater.exe", "u"));

        var latest = await ManifestService.FetchLatestAsync();
        Assert.Equal("1.0.10", latest!.AppVersion);
        Assert.Equal("2.0.0", latest.UpdaterVersion);

        var manifest = await ManifestService.FetchManifestAsync("hts", "1.0.10");
        Assert.Equal("1.0.10", manifest!.Version);
        // The nested path comes back with a forward slash. The list is sorted ordinally because
        // the manifest order is not asserted.
        Assert.Equal(["HtsClient.dll", "data/x.json"], manifest.Files.Select(f => f.Path).Order(StringComparer.Ordinal));
        // An unpublished version gives null rather than an exception.
        Assert.Null(await ManifestService.FetchManifestAsync("hts", "9.9.9"));
    }

    [Fact]
    public async Task Only_changed_and_missing_files_are_listed_and_downloaded()
    {
        // The updater executable and api.dll are absent locally yet do not appear among the
        // changed files, so the comparison leaves them out.
        var served = Publish("hts", "0.5.0",
            ("same.txt", "same"), ("changed.txt", "server"), (@"sub/missing.txt", "missing"),
            ("HtsClientUpdater.exe", "updater"), ("YuantaAPI/api.dll", "api"));
        var local = Directory.CreateTempSubdirectory("hts-local-").FullName;
        File.WriteAllText(Path.Combine(local, "same.txt"), "same");
        File.WriteAllText(Path.Combine(local, "changed.txt"), "local");

        var manifest = await ManifestService.FetchManifestAsync("hts", "0.5.0");
        // The manifest's CRC32 equals Crc32Helper's value for the served file, which is the value
        // the local comparison checks against.
        Assert.Equal(Crc32Helper.ComputeFile(Path.Combine(served, "same.txt")),
            manifest!.Files.Single(f => f.Path == "same.txt").Crc32);

        var changed = await FileUpdateService.GetChangedFilesAsync(manifest, local, NoProgress);
        Assert.Equal(["changed.txt", "sub/missing.txt"], changed.Select(f => f.Path).Order(StringComparer.Ordinal));

        await FileUpdateService.DownloadFilesAsync(changed, local, "hts", "0.5.0", NoProgress);
        Assert.Equal("server", File.ReadAllText(Path.Combine(local, "changed.txt")));
        Assert.Equal("missing", File.ReadAllText(Path.Combine(local, "sub", "missing.txt")));
        // No .tmp file is left in any subfolder, and a second comparison finds nothing to do.
        Assert.Empty(Directory.GetFiles(local, "*.tmp", SearchOption.AllDirectories));
        Assert.Empty(await FileUpdateService.GetChangedFilesAsync(manifest, local, NoProgress));
    }

    [Fact]
    public async Task A_file_that_differs_from_its_manifest_is_not_installed()
    {
        var served = Publish("hts", "0.7.0", ("app.dll", "new"));
        var local = Directory.CreateTempSubdirectory("hts-local-").FullName;
        File.WriteAllText(Path.Combine(local, "app.dll"), "old");
        var manifest = await ManifestService.FetchManifestAsync("hts", "0.7.0");
        File.WriteAllText(Path.Combine(served, "app.dll"), "republished");   // changed after the manifest was read

        // The served bytes no longer match the manifest's CRC32, so the download throws. The old
        // local file stays and its temporary file is removed.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            FileUpdateService.DownloadFilesAsync(manifest!.Files, local, "hts", "0.7.0", NoProgress));
        Assert.Equal("old", File.ReadAllText(Path.Combine(local, "app.dll")));
        Assert.Empty(Directory.GetFiles(local, "*.tmp"));
    }

    [Fact]
    public async Task Download_of_a_file_the_server_lacks_throws()
    {
        var local = Directory.CreateTempSubdirectory("hts-local-").FullName;
        // This entry carries only a path, under a version never published, so the server's failure
        // surfaces as HttpRequestException.
        var ghost = new List<FileEntry> { new() { Path = "ghost.txt" } };
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            FileUpdateService.DownloadFilesAsync(ghost, local, "hts", "0.0.1", NoProgress));
    }

    [Fact]
    public async Task Unreachable_server_gives_null()
    {
        // Binding port 0 and then stopping gives a port that was free a moment ago and now has no
        // listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // A fresh copy of the updater reads the address anew, here a closed port.
        var context = new AssemblyLoadContext("unreachable", isCollectible: true);
        // The same assembly file loaded into a collectible context has its own statics, so this
        // copy reads HTS_SERVER_URL anew.
        var assembly = context.LoadFromAssemblyPath(typeof(ManifestService).Assembly.Location);
        var service = assembly.GetType(typeof(ManifestService).FullName!)!;
        Environment.SetEnvironmentVariable("HTS_SERVER_URL", $"http://127.0.0.1:{port}");
        Task latestTask;
        // The variable is changed only around the call that starts the fetch and is restored in
        // finally, so the fixture's address returns for other tests even if Invoke throws.
        try { latestTask = (Task)service.GetMethod(nameof(ManifestService.FetchLatestAsync))!.Invoke(null, null)!; }
        finally { Environment.SetEnvironmentVariable("HTS_SERVER_URL", server.Url); }
        await latestTask;
        // The result is read by reflection because the Task's type comes from the other load
        // context. A refused connection yields null.
        Assert.Null(latestTask.GetType().GetProperty("Result")!.GetValue(latestTask));
    }
}
