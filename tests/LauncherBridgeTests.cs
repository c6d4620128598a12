/*
 * Sends commands the way the page does, through BridgeDispatcher and its reply callback.
 * XDG_DATA_HOME points at a fresh folder, so the bridge's data folder and its files live there.
 * Choose writes the game-folder file that the bridge's constructor reads, so the choice takes
 * effect on the next Call. The window and splash are null, so only commands that leave GTK alone
 * are called.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using MineNex.Linux;
using Xunit;

namespace MineNex.Tests;

public sealed class LauncherBridgeTests : IDisposable
{
    private readonly string _data = TestFiles.NewFolder();

    /// <summary>
    /// On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so MainWindow.AppDataFolder
    /// becomes this folder plus minenex.
    /// </summary>
    public LauncherBridgeTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);

    /// <summary>A command as the page sends it: a new bridge, as at start, behind its dispatcher.</summary>
    internal static (string? Result, string? Error) Call(string method, string args = "[]")
    {
        var dispatcher = new BridgeDispatcher(new LauncherBridge(null!, null!));
        var reply = new TaskCompletionSource<(string?, string?)>();
        using var document = JsonDocument.Parse(args);
        dispatcher.Enqueue(method, document.RootElement, (result, error) => reply.SetResult((result, error)));
        // The reply comes from the dispatcher's worker thread; the 30-second limit fails the test
        // instead of hanging it when no reply comes.
        Assert.True(reply.Task.Wait(TimeSpan.FromSeconds(30)));
        return reply.Task.Result;
    }

    private void Choose(string folder)
    {
        Directory.CreateDirectory(Path.Combine(_data, "minenex"));
        File.WriteAllText(Path.Combine(_data, "minenex", "game-folder"), folder);
    }

    [Fact]
    public void Dispatcher_ReturnsTheResultAsJson_OrTheErrorMessage()
    {
        // An extra argument that State does not take is ignored rather than rejected.
        var (result, error) = Call("State", "[\"unused\"]");
        Assert.Null(error);
        using (var state = JsonDocument.Parse(result!))
        {
            Assert.Equal(JsonValueKind.Null, state.RootElement.GetProperty("Folder").ValueKind);
            Assert.Equal("", state.RootElement.GetProperty("Installed").GetString());
        }

        (result, error) = Call("state");
        // Method names match case-sensitively: "state" finds no command, and the error names it.
        Assert.Null(result);
        Assert.Contains("state", error);
    }

    [Fact]
    public void Dispatcher_ConvertsArgumentsAsDocumented()
    {
        // Convert is private, so reflection reaches it, and the wrapper rethrows the inner
        // exception so Assert.Throws sees the real type.
        var convert = typeof(BridgeDispatcher).GetMethod("Convert", BindingFlags.NonPublic | BindingFlags.Static)!;
        object? Convert(string json, Type type)
        {
            var element = json == "" ? default : JsonDocument.Parse(json).RootElement;
            try { return convert.Invoke(null, [element, type]); }
            catch (TargetInvocationException error) { throw error.InnerException!; }
        }

        Assert.Equal("a", Convert("\"a\"", typeof(string)));
        // Null and an undefined element both become the empty string for a string parameter; an
        // object arrives as its raw JSON text.
        Assert.Equal("", Convert("null", typeof(string)));
        Assert.Equal("", Convert("", typeof(string)));
        Assert.Equal("{\"a\":1}", Convert("{\"a\":1}", typeof(string)));
        // For booleans, 0.5 counts as true, "TRUE" is read regardless of case, and "yes" or null
        // give false.
        Assert.Equal(true, Convert("0.5", typeof(bool)));
        Assert.Equal(true, Convert("\"TRUE\"", typeof(bool)));
        Assert.Equal(false, Convert("\"yes\"", typeof(bool)));
        Assert.Equal(false, Convert("null", typeof(bool)));
        // Integers truncate toward zero, 2.9 to 2 and -2.9 to -2, also from a string such as
        // "3.5"; true gives 1 and unparseable text gives 0.
        Assert.Equal(2, Convert("2.9", typeof(int)));
        Assert.Equal(-2L, Convert("-2.9", typeof(long)));
        Assert.Equal(3, Convert("\"3.5\"", typeof(int)));
        Assert.Equal(1, Convert("true", typeof(int)));
        Assert.Equal(0, Convert("\"x\"", typeof(int)));
        Assert.Equal(2.5, Convert("2.5", typeof(double)));
        // A value beyond the int range throws OverflowException instead of wrapping.
        Assert.Throws<OverflowException>(() => Convert("1e12", typeof(int)));
        Assert.Equal(default(DateTime), Convert("null", typeof(DateTime)));
        // An absent array argument becomes null, while a JSON array converts to an int array.
        Assert.Null(Convert("", typeof(int[])));
        Assert.Equal(new[] { 1, 2 }, Convert("[1,2]", typeof(int[])));
    }

    [Fact]
    public void State_FindsTheGameInTheChosenFolderOrItsGameSubfolder()
    {
        var parent = TestFiles.NewFolder();
        var game = TestFiles.MakeGame(Path.Combine(parent, "game"));
        // Each pair is a chosen folder and the game folder State should report: the game itself, a
        // parent holding a game subfolder, and an unrelated folder that yields null.
        foreach (var (chosen, found) in new[] { (game, game), (parent, game), (TestFiles.NewFolder(), null) })
        {
            Choose(chosen);
            var (result, error) = Call("State");
            Assert.Null(error);
            using var state = JsonDocument.Parse(result!);
            Assert.Equal(chosen, state.RootElement.GetProperty("Folder").GetString());
            Assert.Equal(found, state.RootElement.GetProperty("GameFolder").GetString());
        }
    }

    [Fact]
    public void Install_WithoutReleaseInformation_Refuses()
    {
        Choose(TestFiles.MakeGame(TestFiles.NewFolder()));
        var (result, error) = Call("Install");
        Assert.Null(result);
        // NthInstaller.Latest is static, so this refusal also depends on no earlier test in the
        // process having accepted a manifest.
        Assert.Equal("Chưa có thông tin phát hành NTH. Hãy làm mới thông tin phát hành rồi thử lại.", error);
    }

    [Fact]
    public void Uninstall_LeavesAForeignDllAsItWas()
    {
        var game = TestFiles.MakeGame(TestFiles.NewFolder());
        File.WriteAllText(Path.Combine(game, "winhttp.dll"), "another mod");
        Choose(game);
        var (_, error) = Call("Uninstall");
        Assert.StartsWith("Xung đột", error);
        Assert.Equal("another mod", File.ReadAllText(Path.Combine(game, "winhttp.dll")));
    }

    [Fact]
    public void Play_StartsWineInTheGameFolder_WithNativeWinhttpFirst()
    {
        var game = TestFiles.MakeGame(TestFiles.NewFolder());
        var bin = TestFiles.NewFolder();
        var report = Path.Combine(bin, "report");
        // A shell script named wine, found first on PATH, records the working folder, its first
        // argument and WINEDLLOVERRIDES; it renames a temporary file into place, so the poll never
        // reads a half-written report.
        File.WriteAllText(Path.Combine(bin, "wine"),
            $"#!/bin/sh\necho \"$PWD|$1|$WINEDLLOVERRIDES\" > {report}.tmp && mv {report}.tmp {report}\n");
        File.SetUnixFileMode(Path.Combine(bin, "wine"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // A preexisting override shows that Play appends winhttp=n,b after a semicolon rather than
        // replacing the value.
        Environment.SetEnvironmentVariable("WINEDLLOVERRIDES", "mscoree=d");
        try
        {
            Choose(game);
            Assert.Null(Call("Play").Error);
            // Play does not wait for the process, so the test polls up to 100 times at 50 ms, five
            // seconds in all.
            for (var i = 0; i < 100 && !File.Exists(report); i++) Thread.Sleep(50);
            Assert.Equal($"{game}|nshm.exe|mscoree=d;winhttp=n,b", File.ReadAllText(report).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("WINEDLLOVERRIDES", null);
        }
    }

    [Fact]
    public void Refresh_RefusesAManifestTheKeyDidNotSign()
    {
        // Binding a listener to port 0 gets a free port from the system, which the HttpListener
        // then takes.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = Task.Run(() =>
        {
            var context = server.GetContext();
            // The served envelope carries a payload of {} and a 64-byte signature the embedded key
            // did not make, so Accept must reject it.
            var body = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                payload = Convert.ToBase64String("{}"u8.ToArray()),
                signature = Convert.ToBase64String(new byte[64]),
            }));
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        });
        Environment.SetEnvironmentVariable("VELMELIO_NTH_URL", $"http://127.0.0.1:{port}/nth/manifest.json");
        try
        {
            var (result, error) = Call("Refresh");
            Assert.Null(result);
            Assert.Equal("Chữ ký thông tin phát hành NTH không hợp lệ.", error);
            Assert.True(served.Wait(TimeSpan.FromSeconds(10)));
            Assert.Null(NthInstaller.Latest);
            // A refused manifest changes neither the in-memory release nor the cache file.
            Assert.False(File.Exists(LauncherBridge.ManifestCache));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELMELIO_NTH_URL", null);
        }
    }
}
