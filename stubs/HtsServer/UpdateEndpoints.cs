// Stand-in for the maker's update server: serves the files of a folder, {dir}/{product}/{version}/...,
// with the newest version of "hts" and "updater" as /updates/latest and a manifest computed from the files.
using System.IO.Hashing;

namespace HtsServer;

public static class UpdateEndpoints
{
    public static void Map(WebApplication app, string dir)
    {
        app.MapGet("/updates/latest", () => Results.Json(new Dictionary<string, string>
        {
            ["app_version"]     = LatestVersion(dir, "hts"),
            ["updater_version"] = LatestVersion(dir, "updater"),
        }));

        app.MapGet("/updates/{product}/{version}/manifest", (string product, string version) =>
        {
            var root = VersionDir(dir, product, version);
            if (root is null) return Results.NotFound();
            var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => new
                {
                    path  = Path.GetRelativePath(root, f).Replace('\\', '/'),
                    size  = new FileInfo(f).Length,
                    crc32 = ComputeCrc(f),
                });
            return Results.Json(new { version, files });
        });

        app.MapGet("/updates/{product}/{version}/files/{**path}", (string product, string version, string path) =>
        {
            var root = VersionDir(dir, product, version);
            if (root is null) return Results.NotFound();
            var full = Path.GetFullPath(Path.Combine(root, path.Replace('\\', '/')));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(full))
                return Results.NotFound();
            return Results.File(full, "application/octet-stream");
        });
    }

    /// <summary>CRC-32 as the updater's Crc32Helper writes it: the hash bytes in hex, upper case.</summary>
    public static string ComputeCrc(string path)
    {
        var crc = new Crc32();
        using var stream = File.OpenRead(path);
        crc.Append(stream);
        return Convert.ToHexString(crc.GetCurrentHash());
    }

    static string LatestVersion(string dir, string product)
    {
        var productDir = Path.Combine(dir, product);
        if (!Directory.Exists(productDir)) return "";
        return Directory.GetDirectories(productDir).Select(Path.GetFileName)
            .OrderBy(v => Version.TryParse(v, out var p) ? p : new Version())
            .ThenBy(v => v, StringComparer.Ordinal)
            .LastOrDefault() ?? "";
    }

    static string? VersionDir(string dir, string product, string version)
    {
        var root = Path.GetFullPath(Path.Combine(dir, product, version));
        return Directory.Exists(root) && root.StartsWith(Path.GetFullPath(dir)) ? root : null;
    }
}
