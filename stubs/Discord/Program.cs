// Stand-in for the Discord desktop app: entry point. Start with
// dotnet run --project stubs/Discord [-- --dir FOLDER]
// Without --dir it listens where the tracker looks by default (NamedPipeClientStream
// "discord-ipc-0": on Linux the Unix socket $TMPDIR/CoreFxPipe_discord-ipc-0, on Windows the
// pipe \\.\pipe\discord-ipc-0); with --dir, on FOLDER/discord-ipc-0. Ctrl+C stops it.
namespace ValdaTec.Stubs.Discord;

static class Program
{
    static void Main(string[] args)
    {
        int i = Array.IndexOf(args, "--dir");
        string? dir = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        using var standIn = new DiscordStandIn(dir, Console.Out);
        Console.WriteLine($"Discord stand-in listening on {standIn.PipeName}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
