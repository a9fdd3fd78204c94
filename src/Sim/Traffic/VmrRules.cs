using System.Xml;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Чтение правил сопоставления моделей из файла .vmr.
/// </summary>
public static class VmrRules
{
    /// <summary>Содержимое .vmr по пути. Нечитаемый файл — пустой список и текст ошибки.</summary>
    public static (List<ModelEntry> Entries, string? Error) Load(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            return (Parse(fs, Path.GetFileName(path)), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            // Only read and XML errors become an error message; other exceptions still propagate.
            return ([], ex.Message);
        }
    }

    /// <summary>
    /// Разбор .vmr. Негодные отдельные правила пропускаются, остальные читаются.
    /// </summary>
    public static List<ModelEntry> Parse(Stream xml, string source)
    {
        var entries = new List<ModelEntry>();
        // DTDs are prohibited and no resolver is set, so the file cannot pull in external
        // entities.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true
        };
        using var reader = XmlReader.Create(xml, settings);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "ModelMatchRule")
                continue;
            var type = AircraftCfg.CleanType(reader.GetAttribute("TypeCode"));
            var name = reader.GetAttribute("ModelName");
            // A rule without a usable type code or model name is skipped, not an error for the
            // whole file.
            if (type is null || string.IsNullOrWhiteSpace(name)) continue;
            var prefix = reader.GetAttribute("CallsignPrefix")?.Trim().ToUpperInvariant();
            // префикс позывного — только три латинские буквы; иной непустой — правило пропускаем
            var filter = prefix is { Length: 3 } && prefix.All(char.IsAsciiLetterUpper)
                ? prefix : null;
            // An empty or blank prefix means no filter; a non-empty prefix that is not three ASCII
            // letters drops the rule rather than widening it to all callsigns.
            if (prefix is { Length: > 0 } && filter is null) continue;
            // One rule can list several models split by "//"; each becomes its own entry with the
            // same type and filter.
            foreach (var n in name.Split("//", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                entries.Add(new ModelEntry(n, type, filter, source));
        }
        return entries;
    }
}
