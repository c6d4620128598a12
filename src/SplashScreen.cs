using MineNex.Linux;

namespace MineNex
{
    /// <summary>
    /// Centered 720x340 frameless GTK window shown during the boot sequence.
    /// It stays above other windows and is kept out of the taskbar and pager.
    /// </summary>
    internal sealed class SplashScreen
    {
        private nint _window;
        private nint _webView;

        internal void Show()
        {
            _window = Native.gtk_window_new(Native.GTK_WINDOW_TOPLEVEL);
            Native.gtk_window_set_title(_window, "Iris Launcher");
            Native.gtk_window_set_default_size(_window, 720, 340);
            Native.gtk_window_set_resizable(_window, 0);
            Frameless.Apply(_window);
            Native.gtk_window_set_position(_window, Native.GTK_WIN_POS_CENTER);
            Native.gtk_window_set_keep_above(_window, 1);
            Native.gtk_window_set_skip_taskbar_hint(_window, 1);
            Native.gtk_window_set_skip_pager_hint(_window, 1);
            Native.gtk_window_set_type_hint(_window, Native.GDK_WINDOW_TYPE_HINT_SPLASHSCREEN);

            // Transparency is set up before the web view is configured, because the configuration
            // takes its result.
            var transparent = MainWindow.EnableTransparency(_window);

            var manager = Native.webkit_user_content_manager_new();
            _webView = Native.webkit_web_view_new_with_user_content_manager(manager);
            MainWindow.ConfigureWebView(_webView, transparent, secureContext: false);
            Native.gtk_widget_set_size_request(_webView, 720, 340);
            Native.gtk_container_add(_window, _webView);

            Native.webkit_web_view_load_uri(_webView, "velmelio://app/__host/splash.html");

            Native.gtk_widget_show_all(_window);
        }

        /// <summary>
        /// Fades the splash content out, then destroys the window after the
        /// fade.
        /// </summary>
        internal void FadeOutAndClose()
        {
            if (_window == 0) return;
            // The guard makes this a no-op when the page defines no fadeOut.
            MainWindow.EvaluateScript(_webView, "window.fadeOut && window.fadeOut()");
            // The handle is copied and the field cleared first, so a second call returns early and
            // the delayed destroy still gets the right window.
            var window = _window;
            _window = 0;
            // The destroy is posted back through MainThread because the continuation runs on a
            // thread-pool thread. The 320 ms delay gives the fade time to play before the window
            // goes.
            Task.Delay(320).ContinueWith(_ =>
                MainThread.Post(() => Native.gtk_widget_destroy(window)));
        }
    }
}
