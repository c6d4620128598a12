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

    internal LauncherBridge(MainWindow window, SplashScreen splash)
    {
        _window = window;
        _splash = splash;
    }

    /// <summary>The page has loaded: the main window takes the splash's place.</summary>
    public void Ready() => MainThread.Post(() =>
    {
        _window.Show();
        _splash.FadeOutAndClose();
    });
}
