/*
 * Maps a JSON release description onto four string properties; version and url default to empty
 * when their keys are absent.
 */
using System.Text.Json.Serialization;

namespace ValdaTec.Update;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; }
}
