/*
 * Server record of the newest app version and updater version, read from JSON.
 */
using Newtonsoft.Json;

namespace HtsClientUpdater.Models;

public class LatestVersion
{
    [JsonProperty("app_version")]     public string AppVersion     { get; set; } = "";
    [JsonProperty("updater_version")] public string UpdaterVersion { get; set; } = "";
}
