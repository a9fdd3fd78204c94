// Stand-in for the backend: entry point. Start with
// dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 [--state FILE]
namespace ValdaTec.Stubs.ApiServer;

static class Program
{
    static void Main(string[] args) => StandInServer.Build(args).Run();
}
