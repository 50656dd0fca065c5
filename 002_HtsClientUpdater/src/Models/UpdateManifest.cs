/*
 * JSON manifest for one version, listing the files to compare and download.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HtsClientUpdater.Models;

public class UpdateManifest
{
    [JsonProperty("version")] public string          Version { get; set; } = "";
    [JsonProperty("files")]   public List<FileEntry> Files   { get; set; } = new();
}
