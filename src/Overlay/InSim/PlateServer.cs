/*
 * Serves plate state as JSON and the card as PNG over minimal HTTP/1.x on a loopback port. Start
 * binds the first free port from the list and launches an accept loop. Each connection gets one
 * request and one response, then closes. Handle reads only the request line and Host header and
 * records polling clients in the shared SimPlate. After Stop, Start can bind again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValdaTec.Overlay.InSim;

/// <summary>
/// Отдаёт состояние плашки и PNG карточки по HTTP, слушая только loopback-адрес.
/// Клиент в симуляторе опрашивает состояние и забирает картинку по отдельному пути.
/// </summary>
public sealed class PlateServer : IDisposable
{
    public const string StatePath = "/cybedex-plate/state";
    public const string CardPath = "/cybedex-plate/card.png";

    /// <summary>Фиксированные порты, пробуются по очереди</summary>
    public static readonly int[] Ports = [47823, 47824, 47825];

    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(3);
    private const int MaxRequestBytes = 8 * 1024;

    private readonly SimPlate _plate;
    private readonly Func<DateTime> _now;

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public PlateServer(SimPlate plate, Func<DateTime>? utcNow = null)
    {
        _plate = plate;
        _now = utcNow ?? (() => DateTime.UtcNow);
    }

    public int? Port { get; private set; }

    public bool Start(IEnumerable<int>? ports = null)
    {
        // A repeated Start while already listening does nothing and returns true.
        if (_listener != null) return true;
        foreach (var port in ports ?? Ports)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            // A port already in use throws SocketException and the next one is tried; the method
            // returns false only if every port fails.
            try { l.Start(); } catch (SocketException) { continue; }
            _listener = l;
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            _cts = new CancellationTokenSource();
            _ = AcceptLoop(l, _cts.Token);
            return true;
        }
        return false;
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts = null;
        Port = null;
    }

    public void Dispose() => Stop();

    private async Task AcceptLoop(TcpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // Cancellation or a stopped listener throws here, which ends the loop.
            try { c = await l.AcceptTcpClientAsync(ct); }
            catch { return; }
            // Each client is served without awaiting, so one slow client does not hold up
            // accepting the others.
            _ = Serve(c);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
            try
            {
                var stream = client.GetStream();
                // One 3-second budget covers both reading the request and writing the response.
                using var cts = new CancellationTokenSource(ReadTimeout);
                string? head = await ReadHead(stream, cts.Token);

                (int status, string type, byte[] body) = head is null
                    ? (400, "text/plain", "bad request"u8.ToArray())
                    : Handle(head);
                await Write(stream, status, type, body, cts.Token);
            }
            catch { }
    }

    private static async Task<string?> ReadHead(NetworkStream s, CancellationToken ct)
    {
        var buf = new byte[MaxRequestBytes];
        int n = 0;
        // Reads until the blank line that ends the headers. A head that does not fit in 8 KiB, or
        // a connection closed before that line, yields null and a 400.
        while (n < buf.Length)
        {
            int r = await s.ReadAsync(buf.AsMemory(n), ct);
            if (r == 0) break;   // EOF
            n += r;
            // The whole buffer is decoded again after every read, so a terminator split across two
            // reads is still found.
            var text = Encoding.ASCII.GetString(buf, 0, n);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return text[..end];
        }
        return null;
    }

    internal (int Status, string Type, byte[] Body) Handle(string head)
    {
        var lines = head.Split("\r\n");
        var parts = lines[0].Split(' ');
        // Only the first line is checked here: it must have three space-separated parts and an
        // HTTP/1.x version.
        if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return (400, "text/plain", "bad request"u8.ToArray());
        if (parts[0] != "GET")
            return (405, "text/plain", "GET only"u8.ToArray());
        if (!LocalHost(lines))
            return (403, "text/plain", "loopback only"u8.ToArray());

        var path = parts[1];
        int q = path.IndexOf('?');
        // The query string is split off, e.g. /cybedex-plate/state?client=msfs gives that route
        // and the query client=msfs.
        var route = q < 0 ? path : path[..q];
        var query = q < 0 ? "" : path[(q + 1)..];

        var s = _plate.Snapshot();
        switch (route)
        {
            case StatePath:
                var client = Client(query);
                // Only the exact parameter client=msfs is recorded; requests with another client
                // or none still get the state.
                if (client != null) _plate.Seen(client, _now());
                return (200, "application/json", Encoding.UTF8.GetBytes(SimPlate.Json(s)));

            case CardPath:
                // Answers 404 until the first Show supplies an image. After Hide the card is still
                // served, because Hide keeps the image.
                return s.Image is { } img
                    ? (200, "image/png", img.Png)
                    : (404, "text/plain", "no card"u8.ToArray());

            default:
                return (404, "text/plain", "not found"u8.ToArray());
        }
    }

    private static string? Client(string query)
    {
        foreach (var param in query.Split('&'))
            if (param == "client=msfs") return "msfs";
        return null;
    }

    /// <summary>Проверяет заголовок Host: принимаются только loopback-имена</summary>
    private static bool LocalHost(string[] lines)
    {
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0 || !line[..colon].Trim()
                .Equals("Host", StringComparison.OrdinalIgnoreCase)) continue;
            var host = line[(colon + 1)..].Trim();
            int p = host.LastIndexOf(':');
            // A trailing :port is stripped unless the host ends with ']', so 'localhost:47823'
            // becomes 'localhost' and '[::1]:47823' becomes '[::1]'.
            if (p > 0 && !host.EndsWith(']')) host = host[..p];
            return host is "127.0.0.1" or "localhost" or "[::1]";
        }
        // Без Host (HTTP/1.0): принимать, listener и так слушает только loopback
        return true;
    }

    private static async Task Write(
        NetworkStream s, int status, string type, byte[] body, CancellationToken ct)
    {
        var reason = status switch
        {
            200 => "OK",
            400 => "Bad Request",
            403 => "Forbidden",
            405 => "Method Not Allowed",
            _ => "Not Found",
        };
        // Connection: close matches the one-request-per-connection handling, and Content-Length
        // tells the client where the body ends.
        var head = $"HTTP/1.1 {status} {reason}\r\n" +
                   $"Content-Type: {type}\r\n" +
                   $"Content-Length: {body.Length}\r\n" +
                   "Cache-Control: no-store\r\n" +
                   "Access-Control-Allow-Origin: *\r\n" +
                   "Connection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await s.WriteAsync(body, ct);
        await s.FlushAsync(ct);
    }
}
