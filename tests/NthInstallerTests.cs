/*
 * Calls NthInstaller's static operations directly, without the bridge: accepting and caching a
 * signed manifest, finding the game folder, reading the installed version, and installing or
 * removing winhttp.dll. Each test works in fresh folders. The install tests pass the running check
 * as a delegate, so each one decides whether the game counts as running.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace MineNex.Tests;

public class NthInstallerTests
{
    /// <summary>
    /// Builds an envelope from a base64 payload and a base64 signature, with the signature bytes
    /// chosen by the caller.
    /// </summary>
    private static string Manifest(byte[] signature) => JsonSerializer.Serialize(new
    {
        payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"product\":\"nth-dll\",\"schema\":1}")),
        signature = Convert.ToBase64String(signature),
    });

    [Fact]
    public void Accept_RefusesManifestsItCannotTrust_AndKeepsLatest()
    {
        var cache = Path.Combine(TestFiles.NewFolder(), "manifest.json");
        // One character past 256 KiB is refused with the general message rather than a JSON error,
        // even though it is not JSON.
        var oversized = new string(' ', 256 * 1024 + 1);
        Assert.Equal("Thông tin phát hành NTH không hợp lệ.",
            Assert.Throws<InvalidDataException>(() => NthInstaller.Accept(oversized, cache)).Message);
        Assert.ThrowsAny<JsonException>(() => NthInstaller.Accept("{not json", cache));
        // A DER-length signature and a well-formed one that the embedded key did not make.
        foreach (var signature in new[] { new byte[70], new byte[64] })
        {
            var error = Assert.Throws<InvalidDataException>(() => NthInstaller.Accept(Manifest(signature), cache));
            Assert.Equal("Chữ ký thông tin phát hành NTH không hợp lệ.", error.Message);
        }
        // No refusal leaves a release in Latest or writes a cache file.
        Assert.Null(NthInstaller.Latest);
        Assert.False(File.Exists(cache));
    }

    [Fact]
    public void LoadCached_SurvivesACorruptCache()
    {
        var cache = Path.Combine(TestFiles.NewFolder(), "manifest.json");
        File.WriteAllText(cache, "{\"payload\":");
        // A truncated cache does not make LoadCached throw, and no release is loaded.
        NthInstaller.LoadCached(cache);
        Assert.Null(NthInstaller.Latest);
    }

    [Fact]
    public void ResolveGameFolder_TakesTheGameFolderOrItsParent()
    {
        var parent = TestFiles.NewFolder();
        var game = TestFiles.MakeGame(Path.Combine(parent, "game"));
        // A trailing slash is dropped and a parent resolves to its game subfolder, but a folder
        // inside the game does not lead back up to it, and blank input gives null.
        Assert.Equal(game, NthInstaller.ResolveGameFolder(game + "/"));
        Assert.Equal(game, NthInstaller.ResolveGameFolder(parent));
        Assert.Null(NthInstaller.ResolveGameFolder(Path.Combine(game, "nshm_Data")));
        Assert.Null(NthInstaller.ResolveGameFolder(" "));
    }

    [Fact]
    public void InstalledVersion_IsEmptyForNoDllAndForAnUnknownOne()
    {
        var game = TestFiles.MakeGame(TestFiles.NewFolder());
        Assert.Equal("", NthInstaller.InstalledVersion(game));
        var winhttp = Path.Combine(game, "winhttp.dll");
        File.WriteAllText(winhttp, "another mod");
        Assert.Equal("", NthInstaller.InstalledVersion(game));
        // The baseline's size but not its hash.
        File.WriteAllBytes(winhttp, new byte[NthInstaller.Baseline.DllSize]);
        Assert.Equal("", NthInstaller.InstalledVersion(game));
    }

    /// <summary>An empty game folder and a DLL with the release record that describes it.</summary>
    private static (string Game, string Source, NthDll Release) GameAndRelease()
    {
        var source = Path.Combine(TestFiles.NewFolder(), "winhttp.dll");
        File.WriteAllText(source, "signed release");
        // The record names the source's own length and hash, so Install's checks pass.
        return (TestFiles.MakeGame(TestFiles.NewFolder()), source,
            new NthDll("1.2.0", new FileInfo(source).Length, NthInstaller.Hash(source)));
    }

    [Fact]
    public void Install_PutsAMatchingDllIntoAnEmptyGameFolder()
    {
        var (game, source, release) = GameAndRelease();

        Assert.True(NthInstaller.Install(game, source, release, () => false));

        Assert.Equal("signed release", File.ReadAllText(Path.Combine(game, "winhttp.dll")));
        // Ordinal order sorts the capital U first; finding exactly these three files shows that
        // Install left no temporary files behind.
        Assert.Equal(["UnityPlayer.dll", "nshm.exe", "winhttp.dll"],
            Directory.GetFiles(game).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void InstallAndUninstall_RefuseWhileRunning_ForAForeignDll_AndForAWrongSource()
    {
        var (game, source, release) = GameAndRelease();

        var running = Assert.Throws<InvalidOperationException>(() => NthInstaller.Uninstall(game, () => true));
        // Uninstall refuses while the game runs even though no DLL is present, so the running
        // check comes before the check for an installed DLL.
        Assert.StartsWith("Game đang chạy.", running.Message);
        Assert.Throws<InvalidOperationException>(() => NthInstaller.Install(game, source, release, () => true));

        // A record whose hash differs from the source's makes Install throw InvalidDataException
        // and leaves the game folder without winhttp.dll.
        var wrong = release with { DllSha256 = new string('0', 64) };
        Assert.Throws<InvalidDataException>(() => NthInstaller.Install(game, source, wrong, () => false));
        Assert.False(File.Exists(Path.Combine(game, "winhttp.dll")));
        // With nothing installed, Uninstall returns false instead of throwing.
        Assert.False(NthInstaller.Uninstall(game, () => false));

        var winhttp = Path.Combine(game, "winhttp.dll");
        File.WriteAllText(winhttp, "another mod");
        var conflict = Assert.Throws<InvalidOperationException>(() => NthInstaller.Install(game, source, release, () => false));
        Assert.StartsWith("Xung đột", conflict.Message);
        // A foreign winhttp.dll blocks both Install and Uninstall, and its content stays as it
        // was.
        Assert.Throws<InvalidOperationException>(() => NthInstaller.Uninstall(game, () => false));
        Assert.Equal("another mod", File.ReadAllText(winhttp));

        // CheckTarget refuses a folder that holds no game.
        Assert.Throws<InvalidOperationException>(() => NthInstaller.CheckTarget(TestFiles.NewFolder(), () => false));
    }
}
