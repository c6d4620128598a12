// Environment variables and NthInstaller's release are process-wide, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MineNex.Tests;

internal static class TestFiles
{
    internal static string NewFolder() => Directory.CreateTempSubdirectory("minenex-test-").FullName;

    /// <summary>The three entries NthInstaller recognises a game folder by.</summary>
    internal static string MakeGame(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "nshm_Data"));
        File.WriteAllText(Path.Combine(folder, "nshm.exe"), "exe");
        File.WriteAllText(Path.Combine(folder, "UnityPlayer.dll"), "player");
        return folder;
    }
}
