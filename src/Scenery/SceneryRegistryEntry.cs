using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaTec.Scenery;

/// <summary>
/// Запись реестра: что трекер поставил и куда.
/// </summary>
public sealed class SceneryRegistryEntry
{
    [JsonPropertyName("packageId")]
    public string PackageId { get; set; } = "";

    [JsonPropertyName("icao")]
    public string Icao { get; set; } = "";

    [JsonPropertyName("sim")]
    public string Sim { get; set; } = "";

    /// <summary>MSFS | XPlane.</summary>
    [JsonPropertyName("family")]
    public string Family { get; set; } = "";

    /// <summary>Папки пакета: одна для MSFS, несколько для X-Plane.</summary>
    [JsonPropertyName("folders")]
    public List<string> Folders { get; set; } = [];

    /// <summary>Каталог, в котором лежат папки пакета.</summary>
    [JsonPropertyName("dir")]
    public string Dir { get; set; } = "";

    [JsonPropertyName("installedAt")]
    public DateTimeOffset InstalledAt { get; set; }
}
