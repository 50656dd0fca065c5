/*
 * Fetches the latest-version record and a version's manifest as JSON from the update server, with
 * a 15-second timeout. Any network, HTTP or parse exception is swallowed and returned as null,
 * which App treats as failure and shuts down.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using HtsClientUpdater.Models;
using Newtonsoft.Json;

namespace HtsClientUpdater.Services;

public static class ManifestService
{
    static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("HTS_SERVER_URL") ?? "http://203.0.113.10:8080";

    static readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(BaseUrl),
        Timeout = TimeSpan.FromSeconds(15)
    };

    public static async Task<LatestVersion?> FetchLatestAsync()
    {
        try
        {
            var json = await _http.GetStringAsync("/updates/latest");
            return JsonConvert.DeserializeObject<LatestVersion>(json);
        }
        catch { return null; }
    }

    public static async Task<UpdateManifest?> FetchManifestAsync(string product, string version)
    {
        try
        {
            // Product and version go into the path as given; for example hts and 1.2 give
            // /updates/hts/1.2/manifest.
            var json = await _http.GetStringAsync($"/updates/{product}/{version}/manifest");
            return JsonConvert.DeserializeObject<UpdateManifest>(json);
        }
        catch { return null; }
    }
}
