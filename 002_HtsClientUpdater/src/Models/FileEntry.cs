/*
 * One manifest entry: a relative file path, its size and its expected CRC-32 hex string.
 */
using Newtonsoft.Json;

namespace HtsClientUpdater.Models;

public class FileEntry
{
    [JsonProperty("path")] public string Path  { get; set; } = "";
    [JsonProperty("size")] public long   Size  { get; set; }
    [JsonProperty("crc32")]public string Crc32 { get; set; } = "";
}
