// Stand-in for the Discord desktop app: one local IPC pipe that takes the rich-presence
// handshake and SET_ACTIVITY commands (frames of int32 opcode, int32 length, little-endian, then
// JSON) and prints what it receives: "HANDSHAKE client_id=…", "ACTIVITY {json}", "CLEAR".
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValdaTec.Stubs.Discord;

public sealed class DiscordStandIn : IDisposable
{
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly CancellationTokenSource _stop = new();
    private readonly TextWriter _out;

    /// <summary>A null folder means the name the tracker reaches by default.</summary>
    public DiscordStandIn(string? folder, TextWriter output)
    {
        PipeName = folder is null ? "discord-ipc-0" : Path.Combine(folder, "discord-ipc-0");
        _out = output;
        // The first listener exists once the constructor returns, so a client may connect at once.
        var first = Listen();
        _ = Task.Run(() => AcceptAsync(first));
    }

    public string PipeName { get; }

    private NamedPipeServerStream Listen() => new(PipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task AcceptAsync(NamedPipeServerStream next)
    {
        while (true)
        {
            try
            {
                await next.WaitForConnectionAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                await next.DisposeAsync();
                return;
            }
            var connected = next;
            _ = Task.Run(() => ServeAsync(connected));
            next = Listen();
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        bool ready = false;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var (op, msg) = await ReadAsync(pipe);
                switch (op)
                {
                    case 0:
                        var id = msg?["client_id"]?.GetValue<string>();
                        // Any nonempty client_id sent with v 1 is accepted here. The Discord
                        // client also checks the ID against its registered applications and
                        // refuses an unknown one.
                        if (msg?["v"]?.GetValue<int>() != 1 || string.IsNullOrEmpty(id))
                        {
                            await WriteAsync(pipe, 2, new JsonObject { ["code"] = 4000, ["message"] = "Invalid client ID" });
                            return;
                        }
                        ready = true;
                        Print($"HANDSHAKE client_id={id}");
                        await WriteAsync(pipe, 1, new JsonObject
                        {
                            ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                            ["data"] = new JsonObject { ["v"] = 1, ["user"] = new JsonObject { ["id"] = "0", ["username"] = "stand-in" } },
                        });
                        break;
                    case 1 when !ready:
                        await WriteAsync(pipe, 2, new JsonObject { ["code"] = 4000, ["message"] = "Handshake first" });
                        return;
                    case 1:
                        var cmd = msg?["cmd"]?.GetValue<string>();
                        var reply = new JsonObject { ["cmd"] = cmd, ["nonce"] = msg?["nonce"]?.DeepClone() };
                        // Only SET_ACTIVITY is served here. Every other command, including ones
                        // the Discord client supports such as SUBSCRIBE, gets an ERROR reply.
                        if (cmd == "SET_ACTIVITY")
                        {
                            var activity = msg?["args"]?["activity"];
                            Print(activity is null ? "CLEAR" : "ACTIVITY " + activity.ToJsonString(Readable));
                            reply["evt"] = null;
                            reply["data"] = activity?.DeepClone();
                        }
                        else
                        {
                            reply["evt"] = "ERROR";
                            reply["data"] = new JsonObject { ["code"] = 4000, ["message"] = $"Unknown command {cmd}" };
                        }
                        await WriteAsync(pipe, 1, reply);
                        break;
                    case 3:
                        await WriteAsync(pipe, 4, msg);
                        break;
                    default:
                        return;
                }
            }
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException) { }
        Print("DISCONNECTED");
    }

    private static async Task<(int Op, JsonNode? Msg)> ReadAsync(Stream pipe)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(body));
    }

    private static async Task WriteAsync(Stream pipe, int op, JsonNode? msg)
    {
        var body = Encoding.UTF8.GetBytes(msg?.ToJsonString() ?? "null");
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame);
        await pipe.FlushAsync();
    }

    private void Print(string line)
    {
        lock (_out) _out.WriteLine(line);
    }

    public void Dispose() => _stop.Cancel();
}
