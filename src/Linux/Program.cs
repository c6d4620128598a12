/*
 * Launcher entry point: sets program names and media environment, initializes GTK, shows a splash,
 * loads the cached manifest, builds the main window, then blocks in the GTK loop.
 */
namespace MineNex.Linux;

internal static class Program
{
    private static int Main()
    {
        Native.g_set_prgname("minenex");
        Native.g_set_application_name("Iris Launcher");
        // Before GTK and WebKit start, because the web process inherits the environment it sets.
        GstBundle.Configure();
        // Zero means no display could be opened; Main then reports on stderr and returns 1.
        if (Native.gtk_init_check(0, 0) == 0)
        {
            Console.Error.WriteLine("Không mở được màn hình (DISPLAY hoặc WAYLAND_DISPLAY). Launcher cần môi trường đồ hoạ.");
            return 1;
        }
        MainWindow.RegisterAppScheme();
        var splash = new SplashScreen();
        splash.Show();
        NthInstaller.LoadCached(LauncherBridge.ManifestCache);
        _ = new MainWindow(splash);
        Native.gtk_main();
        return 0;
    }
}
