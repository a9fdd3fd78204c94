/*
 * Converts telemetry rows between List<double[]> and a JSON array of number arrays. This lets NaN
 * and infinities travel through JSON, which has no literal for them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaTec.Api;

/// <summary>Строки телеметрии пачкой — JSON-массив массивов чисел. При чтении null становится
/// NaN; при записи нефинитные значения пишутся как null.</summary>
public sealed class BurstRowsJsonConverter : JsonConverter<List<double[]>>
{
    /// <summary>
    /// Reads into one reused list, copied out with ToArray for each row; rows may differ in length.
    /// </summary>
    public override List<double[]> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("burst: ожидался массив строк");
        var rows = new List<double[]>();
        var row = new List<double>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
                throw new JsonException("burst: ожидалась строка-массив");
            row.Clear();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                row.Add(reader.TokenType == JsonTokenType.Null ? double.NaN : reader.GetDouble());
            rows.Add(row.ToArray());
        }
        return rows;
    }

    public override void Write(Utf8JsonWriter writer, List<double[]> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var row in value)
        {
            writer.WriteStartArray();
            // NaN and both infinities are written as null, so reading back turns infinities into
            // NaN.
            foreach (var v in row)
                if (double.IsFinite(v)) writer.WriteNumberValue(v);
                else writer.WriteNullValue();
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }
}
