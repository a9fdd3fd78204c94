using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ValdaTec.Discord;

/// <summary>Which part of a flight Discord shows; Hidden withdraws the activity.</summary>
internal enum PresenceStage { Hidden, Preparing, InFlight, Arrived }

/// <summary>
/// Rich presence over the Discord desktop app's local IPC pipe (discord-ipc-0…9): a handshake
/// (op 0 {v:1, client_id}) and then SET_ACTIVITY frames (op 1), each an int32 opcode and an int32
/// length, little-endian, before its JSON. An activity equal to the last one sent is not sent
/// again; a lost pipe is reopened, at most every 15 s, and the wanted activity sent anew.
/// </summary>
internal sealed class DiscordPresence
{
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(15);
    private readonly string _appId;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private bool _enabled, _pumping;
    private string? _want, _sent;
    private NamedPipeClientStream? _pipe;
    private DateTime _retryAt;

    public DiscordPresence(string appId, Action<string> log)
    {
        _appId = appId;
        _log = log;
    }

    /// <summary>Where the pipes are looked for instead of the system's place (the stand-in's folder in tests).</summary>
    internal string? PipeFolder { get; init; }

    /// <summary>Off withdraws the activity and closes the pipe; on shows the wanted one.</summary>
    public void SetEnabled(bool on)
    {
        lock (_gate)
        {
            _enabled = on;
            _retryAt = default;
        }
        Kick();
    }

    /// <summary>Shows what <see cref="DiscordActivity"/> builds for the flight, or withdraws it.</summary>
    public void Update(PresenceSnapshot snapshot, bool hideRoute)
    {
        var json = DiscordActivity.Build(snapshot, hideRoute);
        lock (_gate) _want = json;
        Kick();
    }

    private void Kick()
    {
        lock (_gate)
        {
            if (_pumping) return;
            _pumping = true;
        }
        _ = Task.Run(PumpAsync);
    }

    /// <summary>One worker at a time brings Discord to the wanted state, then stops.</summary>
    private async Task PumpAsync()
    {
        while (true)
        {
            string? want;
            bool on;
            lock (_gate)
            {
                want = _want;
                on = _enabled;
                bool settled = on
                    ? _pipe != null ? want == _sent : want == null || DateTime.UtcNow < _retryAt
                    : _pipe == null;
                if (settled)
                {
                    _pumping = false;
                    return;
                }
            }
            try
            {
                if (!on)
                {
                    if (_sent != null) await SendActivityAsync(null);
                    Close();
                }
                else if (_pipe == null) await ConnectAsync();
                else
                {
                    await SendActivityAsync(want);
                    _sent = want;
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException)
            {
                if (_pipe != null) _log($"Discord: connection lost ({e.Message})");
                Close();
                _retryAt = DateTime.UtcNow + RetryEvery;
            }
        }
    }

    private async Task ConnectAsync()
    {
        for (int i = 0; i < 10; i++)
        {
            var name = $"discord-ipc-{i}";
            var pipe = new NamedPipeClientStream(".", PipeFolder is { } dir ? Path.Combine(dir, name) : name,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(200);
            }
            catch
            {
                await pipe.DisposeAsync();
                continue;
            }
            _pipe = pipe;
            _sent = null;
            await WriteAsync(0, w =>
            {
                w.WriteNumber("v", 1);
                w.WriteString("client_id", _appId);
            });
            var (op, reply) = await ReadAsync();
            // Discord answers a good handshake with the READY dispatch, a refused one with op 2 (close).
            if (op != 1)
            {
                _log($"Discord: handshake refused ({reply})");
                Close();
                break;
            }
            _log("Discord: connected");
            return;
        }
        _retryAt = DateTime.UtcNow + RetryEvery;
    }

    private async Task SendActivityAsync(string? activity)
    {
        await WriteAsync(1, w =>
        {
            w.WriteString("cmd", "SET_ACTIVITY");
            w.WriteStartObject("args");
            w.WriteNumber("pid", Environment.ProcessId);
            w.WritePropertyName("activity");
            if (activity == null) w.WriteNullValue();
            else w.WriteRawValue(activity);
            w.WriteEndObject();
            w.WriteString("nonce", Guid.NewGuid().ToString());
        });
        // Discord answers every command; reading the answer keeps the pipe from filling up.
        var (op, reply) = await ReadAsync();
        if (op != 1) throw new IOException($"Discord closed the pipe: {reply}");
    }

    private async Task WriteAsync(int op, Action<Utf8JsonWriter> body)
    {
        var json = new MemoryStream();
        using (var w = new Utf8JsonWriter(json))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        var frame = new byte[8 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), (int)json.Length);
        json.ToArray().CopyTo(frame, 8);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await _pipe!.WriteAsync(frame, cts.Token);
        await _pipe.FlushAsync(cts.Token);
    }

    private async Task<(int Op, string Json)> ReadAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var header = new byte[8];
        await _pipe!.ReadExactlyAsync(header, cts.Token);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await _pipe.ReadExactlyAsync(body, cts.Token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), Encoding.UTF8.GetString(body));
    }

    private void Close()
    {
        _pipe?.Dispose();
        _pipe = null;
        _sent = null;
    }
}
