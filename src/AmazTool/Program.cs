/*
 * Passes the command-line arguments straight to TunBridgeBroker.RunAsync.
 */
namespace AmazTool;

internal static class Program
{
    private static Task Main(string[] args) => TunBridgeBroker.RunAsync(args);
}
