namespace MineNex.Linux;

/// <summary>Diagnostic lines on stderr, where a launcher started from a terminal shows them.</summary>
internal static class Log
{
    internal static void Info(string message) => Console.Error.WriteLine("[minenex] " + message);

    internal static void Error(string context, Exception error)
        => Console.Error.WriteLine($"[minenex] {context}: {error}");
}
