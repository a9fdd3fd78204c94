using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValdaTec.Sim;

namespace ValdaTec.Hardware;

// Older snapshots stored `Axes` as an array of {Key, Device, DeviceName, Axis}
// objects. The snapshot now groups them by device — `devices` is an
// array of [device, deviceName, axes] triples; `values` holds one number per
// axis, null where the value isn't finite.
public sealed class DeviceAxesSnapshotJson : JsonConverter<DeviceAxesSnapshot>
{
    public override DeviceAxesSnapshot Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole value is read into a document first because the layout is only known after
        // checking which properties exist.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        var axes = new List<DeviceAxis>();

        // Legacy axis objects use PascalCase property names; leading-lowercase
        // names are accepted as well.
        static string Text(JsonElement a, string upper) =>
            a.TryGetProperty(upper, out var v) ? v.GetString() ?? "" :
            a.GetProperty(char.ToLowerInvariant(upper[0]) + upper[1..]).GetString() ?? "";

        if (root.TryGetProperty("devices", out var devices))
            foreach (var d in devices.EnumerateArray())
            {
                // Each triple is read by position: device id, device name, then one character per
                // axis. A null id throws; a null name or axis string becomes empty.
                var id = d[0].GetString() ?? throw new JsonException("Missing device");
                var name = d[1].GetString() ?? "";
                var letters = d[2].GetString() ?? "";
                // Keys are rebuilt as device/axis, matching the only case Write puts in the
                // grouped form.
                foreach (var ax in letters) axes.Add(new($"{id}/{ax}", id, name, ax));
            }
        else
            foreach (var axis in (root.TryGetProperty("Axes", out var a) ? a : root.GetProperty("axes")).EnumerateArray())
            {
                // An empty axis string becomes '\0' instead of throwing.
                var letter = Text(axis, "Axis");
                axes.Add(new(Text(axis, "Key"), Text(axis, "Device"), Text(axis, "DeviceName"),
                             letter.Length > 0 ? letter[0] : '\0'));
            }

        // Values are matched to axes by position, so their order must follow the axis list.
        var vs = root.TryGetProperty("values", out var evs) ? evs : root.GetProperty("Values");
        // Null reads back as NaN, mirroring Write, which stores non-finite numbers as null.
        var values = vs.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Null ? double.NaN : v.GetDouble()).ToArray();
        return new DeviceAxesSnapshot(axes, values);
    }

    public override void Write(Utf8JsonWriter writer, DeviceAxesSnapshot value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The grouped form is only used when every key can be rebuilt from its
        // device and axis; otherwise fall back to the flat per-axis array.
        if (value.Axes.All(a => a.Key == $"{a.Device}/{a.Axis}"))
        {
            writer.WriteStartArray("devices");
            // Only neighbouring axes with the same device and name share a group; the same device
            // appearing again later opens a new triple, so axis order survives the round trip.
            for (int i = 0; i < value.Axes.Count;)
            {
                var group = value.Axes[i];
                var letters = new System.Text.StringBuilder();
                // inner loop always consumes >= 1 axis; the group test
                // makes the overall pass terminate
                for (; i < value.Axes.Count && value.Axes[i].Device == group.Device && value.Axes[i].DeviceName == group.DeviceName; i++)
                    letters.Append(value.Axes[i].Axis);
                writer.WriteStartArray();
                writer.WriteStringValue(group.Device);
                writer.WriteStringValue(group.DeviceName);
                writer.WriteStringValue(letters.ToString());
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        else
        {
            writer.WriteStartArray("Axes");
            foreach (var axis in value.Axes)
            {
                writer.WriteStartObject();
                writer.WriteString("Key", axis.Key);
                writer.WriteString("Device", axis.Device);
                writer.WriteString("DeviceName", axis.DeviceName);
                writer.WriteString("Axis", axis.Axis.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteStartArray("values");
        foreach (var number in value.Values)
        {
            if (double.IsFinite(number)) writer.WriteNumberValue(number); else writer.WriteNullValue();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}
