/*
 * Brings the local updater files up to a server version by downloading a manifest and fetching
 * only files whose CRC-32 differs or that are missing. Each download is written to a .tmp file,
 * checked against the manifest CRC, and only then moved over the installed file. The local version
 * file is rewritten only after every entry has succeeded. Any failure is swallowed, so the next
 * call retries from the start.
 */
using System.IO;
using System.IO.Hashing;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HtsClient.Services;

/// <summary>서버의 Updater 버전과 비교해 차이 나는 파일만 받는다.</summary>
public static class UpdaterPatchService
{
    /// <summary>
    /// One shared client for all calls, with relative request paths resolved against
    /// ServerConfig.BaseUrl and a five-minute timeout per request.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(Globals.ServerConfig.BaseUrl),
        Timeout = TimeSpan.FromMinutes(5),
    };

    private const string UpdaterExe = "HtsClientUpdater.exe";
    private const string UpdaterVersionFile = "updater_version.txt";

    public static async Task CheckAndPatchAsync(string serverUpdaterVersion)
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var localVersion = ReadLocalVersion(baseDir);
            // Exact string comparison; a missing version file reads as "", so any non-empty server
            // version starts a patch.
            if (localVersion == serverUpdaterVersion) return; // 최신

            // manifest 가져오기
            var json = await _http.GetStringAsync($"/updates/updater/{serverUpdaterVersion}/manifest");
            var manifest = JsonConvert.DeserializeObject<JObject>(json);
            // A manifest without "files" yields an empty list, and the new version is then
            // recorded without downloading anything.
            var files = manifest?["files"]?.ToObject<List<FileEntry>>() ?? new();

            foreach (var fi in files)
            {
                var localPath = Path.GetFullPath(Path.Combine(baseDir, fi.Path));
                // Entries whose resolved path falls outside the base directory, such as
                // "..\\x.dll", are skipped.
                if (!IsInsideDirectory(baseDir, localPath)) continue;
                var needDownload = !File.Exists(localPath) ||
                                   !ComputeCrc32(localPath).Equals(fi.Crc32, StringComparison.OrdinalIgnoreCase);
                if (!needDownload) continue;

                var url = $"/updates/updater/{serverUpdaterVersion}/files/{fi.Path.Replace('\\', '/')}";
                // The installed file stays untouched until the downloaded copy passes the CRC
                // check below.
                var tmpPath = localPath + ".tmp";
                var dir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                using (var fs = File.Create(tmpPath))
                    await response.Content.CopyToAsync(fs);
                // 받은 내용이 매니페스트의 CRC와 다르면 설치된 파일을 바꾸지 않음
                if (!ComputeCrc32(tmpPath).Equals(fi.Crc32, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmpPath);
                    throw new InvalidDataException($"받은 파일이 업데이트 정보와 다릅니다: {fi.Path}");
                }

                // The existing file is deleted first because File.Move here does not overwrite.
                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(tmpPath, localPath);
            }

            // Reached only when no entry threw; an earlier failure leaves the old version
            // recorded.
            WriteLocalVersion(baseDir, serverUpdaterVersion);
        }
        catch
        {
            // 패치 실패해도 HtsClient는 기동 가능
        }
    }

    private static bool IsInsideDirectory(string baseDir, string fullPath)
    {
        var root = Path.GetFullPath(baseDir);
        // The trailing separator stops a sibling folder such as "C:\\app2" from matching the root
        // "C:\\app".
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadLocalVersion(string baseDir)
    {
        var vf = Path.Combine(baseDir, UpdaterVersionFile);
        return File.Exists(vf) ? File.ReadAllText(vf).Trim() : "";
    }

    private static void WriteLocalVersion(string baseDir, string version)
    {
        File.WriteAllText(Path.Combine(baseDir, UpdaterVersionFile), version);
    }

    private static string ComputeCrc32(string filePath)
    {
        var crc = new Crc32();
        using var fs = File.OpenRead(filePath);
        crc.Append(fs);
        // ToHexString gives uppercase hex, which is why the callers compare CRC strings ignoring
        // case.
        return Convert.ToHexString(crc.GetCurrentHash());
    }

    private class FileEntry
    {
        [JsonProperty("path")] public string Path { get; set; } = "";
        [JsonProperty("crc32")] public string Crc32 { get; set; } = "";
        /// <summary>
        /// Size is deserialized but not used by this class.
        /// </summary>
        [JsonProperty("size")] public long Size { get; set; }
    }
}
