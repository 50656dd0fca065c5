/*
 * Compares installed files with a manifest and downloads the ones that differ.
 * GetChangedFilesAsync drops excluded paths. Then, on a worker thread, it marks each entry whose
 * local file is missing or whose CRC-32 differs. DownloadFilesAsync takes that list and fetches
 * each file into a .tmp file beside its target. It checks the CRC and only then replaces the
 * installed file. Both methods report progress before and after each file, with Done counting
 * finished files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HtsClientUpdater.Helpers;
using HtsClientUpdater.Models;

namespace HtsClientUpdater.Services;

public static class FileUpdateService
{
    /// <summary>
    /// The server address comes from the HTS_SERVER_URL environment variable when set, else a fixed
    /// default; ManifestService reads the same variable.
    /// </summary>
    static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("HTS_SERVER_URL") ?? "http://203.0.113.10:8080";

    /// <summary>
    /// One shared client for all downloads, with a ten-minute timeout.
    /// </summary>
    static readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(BaseUrl),
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>업데이터 실행 파일과 YuantaAPI 폴더는 HTS 업데이트에서 제외</summary>
    static bool IsExcluded(string relativePath)
    {
        // Slashes are turned into backslashes so both separator styles match; for example
        // sub/a.dll becomes sub\a.dll before the prefix test.
        var p = relativePath.Replace('/', '\\');
        if (p.Equals("HtsClientUpdater.exe", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith(@"YuantaAPI\",     StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>매니페스트 경로가 설치 폴더 밖(절대 경로, ..)을 가리키면 받지 않음</summary>
    static bool IsInsideDirectory(string baseDir, string fullPath)
    {
        var root = Path.GetFullPath(baseDir);
        // The trailing separator keeps a sibling folder sharing the prefix, such as C:\App2
        // against C:\App, from counting as inside.
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>CRC 비교 결과: 변경된 파일 목록 반환 (비교 진행률 콜백 포함)</summary>
    public static async Task<List<FileEntry>> GetChangedFilesAsync(
        UpdateManifest manifest,
        string baseDir,
        IProgress<(string FileName, int Done, int Total)> progress)
    {
        // Exclusion happens before counting, so Total in the progress reports covers only the
        // files actually checked.
        var files = manifest.Files
            .Where(e => !IsExcluded(e.Path))
            .ToList();
        var total = files.Count;

        return await Task.Run(() =>
        {
            var changed = new List<FileEntry>();

            for (int i = 0; i < total; i++)
            {
                var entry     = files[i];
                var localPath = Path.Combine(baseDir, entry.Path);

                // Reported with i before the check and i+1 after; for 3 files the Done values run
                // 0,1,1,2,2,3.
                progress.Report((entry.Path, i, total));

                // A missing local file counts as changed without hashing.
                if (!File.Exists(localPath))
                {
                    changed.Add(entry);
                }
                else
                {
                    var localCrc = Crc32Helper.ComputeFile(localPath);
                    // ComputeFile yields uppercase hex, so the comparison ignores case.
                    if (!localCrc.Equals(entry.Crc32, StringComparison.OrdinalIgnoreCase))
                        changed.Add(entry);
                }

                progress.Report((entry.Path, i + 1, total));
            }

            return changed;
        });
    }

    /// <summary>변경 파일만 다운로드 (진행률 콜백 포함)</summary>
    public static async Task DownloadFilesAsync(
        IReadOnlyList<FileEntry> files,
        string baseDir,
        string product,
        string version,
        IProgress<(string FileName, int Done, int Total)> progress,
        CancellationToken ct = default)
    {
        var total = files.Count;

        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();

            var entry     = files[i];
            // GetFullPath resolves ".." segments so the containment check sees the real target;
            // entries outside baseDir are skipped without any progress report.
            var localPath = Path.GetFullPath(Path.Combine(baseDir, entry.Path));
            if (!IsInsideDirectory(baseDir, localPath)) continue;
            var tmpPath   = localPath + ".tmp";

            progress.Report((entry.Path, i, total));

            var dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Backslashes become forward slashes for the URL; for example product hts, version 1.2
            // and path sub\a.dll give /updates/hts/1.2/files/sub/a.dll.
            var urlPath = $"/updates/{product}/{version}/files/{entry.Path.Replace('\\', '/')}";
            // ResponseHeadersRead lets the body stream into the file instead of being buffered
            // first; EnsureSuccessStatusCode throws on a non-success status, which App's catch
            // turns into an alert.
            using var response = await _http.GetAsync(urlPath, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // The using block closes the temp file before it is hashed and moved.
            await using (var fs = File.Create(tmpPath))
                await response.Content.CopyToAsync(fs, ct);

            // 받은 내용이 매니페스트의 CRC와 다르면 설치된 파일을 바꾸지 않음
            if (!Crc32Helper.ComputeFile(tmpPath).Equals(entry.Crc32, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmpPath);
                throw new InvalidDataException($"받은 파일이 업데이트 정보와 다릅니다: {entry.Path}");
            }

            // File.Move without an overwrite flag throws if the target exists, so the old file is
            // deleted first.
            if (File.Exists(localPath))
                File.Delete(localPath);
            File.Move(tmpPath, localPath);

            progress.Report((entry.Path, i + 1, total));
        }
    }
}
