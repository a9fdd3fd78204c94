/*
 * Loads and saves the learned axis layout as indented JSON, at FilePath or at a given path. Load
 * returns a default instance (enabled, with empty axes and skip lists) when the file is missing or
 * unreadable or holds JSON null, and notes read errors in CrashLog. Save writes a sibling .tmp
 * file and then moves it over the target, so the target is replaced whole; failures are only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaTec.Flight;

/// <summary>
/// device-axes.json — выученная раскладка осей устройств управления: роль, ось и знак каждой оси.
/// Запись атомарная — через временный файл.
/// </summary>
public sealed class DeviceAxesFile
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
    [JsonPropertyName("compare")]
    public bool Compare { get; set; }
    [JsonPropertyName("axes")]
    public List<StoredAxis> Axes { get; set; } = [];
    /// <summary>Ключи «устройство/ось», исключённые из раскладки.</summary>
    [JsonPropertyName("skip")]
    public List<string> Skip { get; set; } = [];

    /// <summary>Путь к файлу; каталог переопределяется переменной окружения VAT_DEVICEAXES_DIR.</summary>
    public static string FilePath => Path.Combine(
        Environment.GetEnvironmentVariable("VAT_DEVICEAXES_DIR") is { Length: > 0 } d
            ? d : Config.AppConfig.DataDir, "device-axes.json");

    /// <summary>
    /// Enums such as Role and Ref are written as camelCase names, and numeric enum values are still
    /// accepted when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    public static DeviceAxesFile Load(string? path = null)
    {
        try
        {
            var p = path ?? FilePath;
            // A missing file is not treated as an error: it falls through to the default instance
            // without a log note.
            if (File.Exists(p)) return JsonSerializer.Deserialize<DeviceAxesFile>(File.ReadAllText(p), Json) ?? new();
        }
        catch (Exception ex) { CrashLog.Note($"оси устройств: device-axes.json не прочитан ({ex.GetType().Name}) — раскладка с нуля"); }
        return new();
    }

    public void Save(string? path = null)
    {
        try
        {
            var p = path ?? FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            var tmp = p + ".tmp";
            // If writing the temp file fails, the existing file is left untouched, and a leftover
            // .tmp is overwritten by the next save.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, p, overwrite: true);
        }
        catch (Exception ex) { CrashLog.Note($"оси устройств: device-axes.json не записан ({ex.GetType().Name}: {ex.Message})"); }
    }
}

/// <summary>Одна выученная ось устройства; ключ — «устройство/ось».</summary>
public sealed class StoredAxis
{
    [JsonPropertyName("device")]
    public string Device { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("role")]
    public StickRole Role { get; set; }
    [JsonPropertyName("axis")]
    public string Axis { get; set; } = "";
    /// <summary>
    /// When "sign" is absent from the JSON, the initializer keeps Sign at 1.
    /// </summary>
    [JsonPropertyName("sign")]
    public int Sign { get; set; } = 1;
    [JsonPropertyName("r")]
    public double R { get; set; }
    [JsonPropertyName("ref")]
    public AxisRef Ref { get; set; }
    [JsonPropertyName("learned")]
    public DateTime LearnedUtc { get; set; }

    /// <summary>
    /// Key is derived rather than serialized, and joins Device and Axis with a slash.
    /// </summary>
    [JsonIgnore]
    public string Key => Device + "/" + Axis;
}
