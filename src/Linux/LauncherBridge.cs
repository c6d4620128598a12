using System.Diagnostics;
using System.IO.Compression;

namespace MineNex.Linux;

/// <summary>
/// The page's commands. <see cref="BridgeDispatcher"/> exposes every public instance method to the
/// page, so only commands are public. Commands run on the dispatcher's worker thread; whatever
/// touches GTK goes through <see cref="MainThread"/>.
/// </summary>
internal sealed class LauncherBridge
{
    private readonly MainWindow _window;
    private readonly SplashScreen _splash;
    private string? _folder;

    private static readonly HttpClient Http = new();

    private static string FolderFile => Path.Combine(MainWindow.AppDataFolder, "game-folder");

    /// <summary>The signed release manifest as last accepted, read at start so the program works offline.</summary>
    internal static string ManifestCache => Path.Combine(MainWindow.AppDataFolder, "nth-manifest.json");

    /// <summary>The release address is a setting; the build files are named relative to it.</summary>
    private static string? ManifestUrl
        => Environment.GetEnvironmentVariable("VELMELIO_NTH_URL") is { Length: > 0 } url ? url : null;

    internal LauncherBridge(MainWindow window, SplashScreen splash)
    {
        _window = window;
        _splash = splash;
        // The folder chosen in an earlier run, as it was chosen.
        if (File.Exists(FolderFile)) _folder = File.ReadAllText(FolderFile);
    }

    /// <summary>The page has loaded: the main window takes the splash's place.</summary>
    public void Ready() => MainThread.Post(() =>
    {
        _window.Show();
        _splash.FadeOutAndClose();
    });

    public void Minimize() => MainThread.Post(() => Native.gtk_window_iconify(_window.Window));

    /// <summary>Destroying the window ends the main loop, and with it the program.</summary>
    public void Close() => MainThread.Post(() => Native.gtk_widget_destroy(_window.Window));

    /// <summary>The page's title bar is the window's: a press on it starts a move from the pointer.</summary>
    public void Drag() => MainThread.Post(() =>
    {
        var seat = Native.gdk_display_get_default_seat(Native.gdk_display_get_default());
        Native.gdk_device_get_position(Native.gdk_seat_get_pointer(seat), 0, out var x, out var y);
        Native.gtk_window_begin_move_drag(_window.Window, 1, x, y, Native.gtk_get_current_event_time());
    });

    public object ChooseFolder()
    {
        var chosen = MainThread.Invoke(() =>
        {
            var chooser = Native.gtk_file_chooser_native_new("Chọn thư mục game", _window.Window,
                Native.GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER, "Chọn", "Huỷ");
            try
            {
                Native.gtk_native_dialog_set_modal(chooser, 1);
                if (_folder is not null) Native.gtk_file_chooser_set_current_folder(chooser, _folder);
                return Native.gtk_native_dialog_run(chooser) == Native.GTK_RESPONSE_ACCEPT
                    ? Native.TakeString(Native.gtk_file_chooser_get_filename(chooser))
                    : null;
            }
            finally
            {
                Native.g_object_unref(chooser);
            }
        });
        // Cancelling keeps the folder chosen before.
        if (chosen is not null)
        {
            Directory.CreateDirectory(MainWindow.AppDataFolder);
            File.WriteAllText(FolderFile, chosen);
            _folder = chosen;
        }
        return State();
    }

    public object State()
    {
        var latest = NthInstaller.Latest;
        return new
        {
            Folder = _folder,
            GameFolder = NthInstaller.ResolveGameFolder(_folder),
            Installed = NthInstaller.InstalledVersion(_folder ?? ""),
            Latest = latest is null ? null : new { latest.Version, latest.Published, latest.Notes },
            MediaNotice = MediaSupport.AudioSinkAvailable ? null : MediaSupport.MissingPluginsNotice,
        };
    }

    /// <summary>A game under Wine shows as a process named after its executable.</summary>
    internal static bool IsGameRunning()
    {
        var processes = Process.GetProcessesByName("nshm.exe");
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    public async Task<object> Refresh()
    {
        if (ManifestUrl is { } url) NthInstaller.Accept(await Http.GetStringAsync(url), ManifestCache);
        return State();
    }

    public async Task<object> Install()
    {
        var release = NthInstaller.Latest ?? throw new InvalidOperationException(
            "Chưa có thông tin phát hành NTH. Hãy làm mới thông tin phát hành rồi thử lại.");
        var build = release.Build;
        var url = ManifestUrl ?? throw new InvalidOperationException(
            "Chưa đặt địa chỉ phát hành NTH (VELMELIO_NTH_URL).");
        var zip = Path.Combine(MainWindow.AppDataFolder, "nth-" + Guid.NewGuid().ToString("N") + ".zip.tmp");
        var dll = Path.ChangeExtension(zip, ".dll.tmp");
        try
        {
            Directory.CreateDirectory(MainWindow.AppDataFolder);
            using (var response = await Http.GetAsync(new Uri(new Uri(url), build.File), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(zip);
                await response.Content.CopyToAsync(file);
            }
            if (new FileInfo(zip).Length != build.ZipSize || NthInstaller.Hash(zip) != build.ZipSha256)
                throw new InvalidDataException($"Gói NTH {release.Version} tải về không đúng kích thước hoặc SHA-256.");
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = archive.Entries.FirstOrDefault(e => e.Name == "winhttp.dll") ?? throw new InvalidDataException(
                    $"Gói NTH {release.Version} không có winhttp.dll.");
                entry.ExtractToFile(dll);
            }
            NthInstaller.Install(_folder ?? "", dll, release.Dll, IsGameRunning);
            return State();
        }
        finally
        {
            File.Delete(zip);
            File.Delete(dll);
        }
    }

    public object Uninstall()
    {
        NthInstaller.Uninstall(_folder ?? "", IsGameRunning);
        return State();
    }

    public void Play()
    {
        var start = new ProcessStartInfo("wine", "nshm.exe")
        {
            WorkingDirectory = NthInstaller.RequireGameFolder(_folder),
            UseShellExecute = false,
        };
        // The game gets the host's GStreamer, not the bundle this process set up for itself.
        GstBundle.RemoveFrom(start.Environment!);
        // Native first, so Wine loads the installed NTH winhttp.dll instead of its own.
        start.Environment["WINEDLLOVERRIDES"] =
            (start.Environment.TryGetValue("WINEDLLOVERRIDES", out var overrides) && !string.IsNullOrEmpty(overrides)
                ? overrides + ";" : "") + "winhttp=n,b";
        Process.Start(start)?.Dispose();
    }
}
