using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace MineNex.Linux;

/// <summary>
/// The main GTK window and its web view, the app scheme that serves the pages, and the script
/// message handler that carries the page's commands to <see cref="BridgeDispatcher"/>.
/// </summary>
internal sealed class MainWindow
{
    private const string Scheme = "velmelio";
    private const string HandlerName = "launcher";

    /// <summary>
    /// The page's one call into the launcher: the message is JSON text, and the reply is the
    /// result's JSON text or a rejection with the error message.
    /// </summary>
    private const string BridgeScript =
        "window.launcher = { call: (method, ...args) => window.webkit.messageHandlers." + HandlerName +
        ".postMessage(JSON.stringify({ method, args })).then(JSON.parse) };";

    private readonly BridgeDispatcher _dispatcher;

    internal nint Window { get; }

    internal static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "minenex");

    private static string ContentRoot => Path.Combine(AppContext.BaseDirectory, "content");

    internal unsafe MainWindow(SplashScreen splash)
    {
        Window = Native.gtk_window_new(Native.GTK_WINDOW_TOPLEVEL);
        Native.gtk_window_set_title(Window, "Iris Launcher");
        Native.gtk_window_set_default_size(Window, 960, 600);
        Native.gtk_window_set_position(Window, Native.GTK_WIN_POS_CENTER);
        Frameless.Apply(Window);
        var transparent = EnableTransparency(Window);
        _dispatcher = new BridgeDispatcher(new LauncherBridge(this, splash));

        var manager = Native.webkit_user_content_manager_new();
        // The handle keeps this instance alive for as long as the handler can be called.
        Native.Connect(manager, "script-message-with-reply-received::" + HandlerName,
            (nint)(delegate* unmanaged<nint, nint, nint, nint, int>)&OnScriptMessage,
            GCHandle.ToIntPtr(GCHandle.Alloc(this)));
        Native.webkit_user_content_manager_register_script_message_handler_with_reply(manager, HandlerName, 0);
        var script = Native.webkit_user_script_new(BridgeScript, Native.WEBKIT_USER_CONTENT_INJECT_TOP_FRAME,
            Native.WEBKIT_USER_SCRIPT_INJECT_AT_DOCUMENT_START, 0, 0);
        Native.webkit_user_content_manager_add_script(manager, script);
        Native.webkit_user_script_unref(script);

        var view = Native.webkit_web_view_new_with_user_content_manager(manager);
        ConfigureWebView(view, transparent, secureContext: true);
        Native.gtk_container_add(Window, view);
        Native.Connect(Window, "destroy", (nint)(delegate* unmanaged<nint, nint, void>)&OnDestroy);
        // The window stays hidden until the page reports it is ready.
        Native.webkit_web_view_load_uri(view, Scheme + "://app/index.html");
    }

    internal void Show()
    {
        Native.gtk_widget_show_all(Window);
        Native.gtk_window_present(Window);
    }

    internal static bool EnableTransparency(nint window)
    {
        var screen = Native.gtk_widget_get_screen(window);
        var visual = Native.gdk_screen_get_rgba_visual(screen);
        // Without a compositor an RGBA visual would paint black where the page is transparent.
        if (visual == 0 || Native.gdk_screen_is_composited(screen) == 0) return false;
        Native.gtk_widget_set_visual(window, visual);
        Native.gtk_widget_set_app_paintable(window, 1);
        return true;
    }

    internal static void ConfigureWebView(nint view, bool transparent, bool secureContext)
    {
        var settings = Native.webkit_web_view_get_settings(view);
        Native.webkit_settings_set_enable_developer_extras(settings, 0);
        Native.webkit_settings_set_media_playback_requires_user_gesture(settings, 0);
        Native.webkit_settings_set_javascript_can_open_windows_automatically(settings, 0);
        Native.webkit_settings_set_enable_back_forward_navigation_gestures(settings, 0);
        Native.webkit_settings_set_hardware_acceleration_policy(settings, Native.WEBKIT_HARDWARE_ACCELERATION_POLICY_NEVER);
        if (transparent) Native.webkit_web_view_set_background_color(view, new Native.GdkRgba());
        if (secureContext)
        {
            var security = Native.webkit_web_context_get_security_manager(Native.webkit_web_context_get_default());
            Native.webkit_security_manager_register_uri_scheme_as_secure(security, Scheme);
            Native.webkit_security_manager_register_uri_scheme_as_cors_enabled(security, Scheme);
        }
    }

    internal static unsafe void EvaluateScript(nint view, string script)
    {
        var bytes = Encoding.UTF8.GetBytes(script);
        fixed (byte* pointer = bytes)
        {
            Native.webkit_web_view_evaluate_javascript(view, pointer, bytes.Length, 0, 0, 0, 0, 0);
        }
    }

    /// <summary>Registered on the default context before the first view loads a page of it.</summary>
    internal static unsafe void RegisterAppScheme()
    {
        var context = Native.webkit_web_context_get_default();
        Native.webkit_web_context_set_cache_model(context, Native.WEBKIT_CACHE_MODEL_DOCUMENT_VIEWER);
        Native.webkit_web_context_register_uri_scheme(context, Scheme,
            (nint)(delegate* unmanaged<nint, nint, void>)&OnAppRequest, 0, 0);
    }

    /// <summary>
    /// The file under the content folder that an app URI names, or null when the URI is not the
    /// app's or leaves the folder.
    /// </summary>
    internal static string? ContentPath(string? uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Host != "app") return null;
        var root = ContentRoot + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/')));
        return path.StartsWith(root, StringComparison.Ordinal) ? path : null;
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html",
        ".css" => "text/css",
        ".js" => "text/javascript",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        _ => "application/octet-stream",
    };

    [UnmanagedCallersOnly]
    private static unsafe void OnAppRequest(nint request, nint data)
    {
        try
        {
            var path = ContentPath(Native.PtrToString(Native.webkit_uri_scheme_request_get_uri(request)));
            if (path is not null && File.Exists(path))
            {
                var file = Native.g_file_new_for_path(path);
                var stream = Native.g_file_read(file, 0, out var error);
                Native.g_object_unref(file);
                if (stream != 0)
                {
                    Respond(request, stream, new FileInfo(path).Length, 200, ContentType(path));
                    return;
                }
                Native.g_error_free(error);
            }
        }
        catch (Exception error)
        {
            Log.Error("app scheme", error);
        }
        // Every request that found no readable file is answered, so the page sees a 404.
        var empty = Native.g_bytes_new(null, 0);
        var body = Native.g_memory_input_stream_new_from_bytes(empty);
        Native.g_bytes_unref(empty);
        Respond(request, body, 0, 404, "text/plain");
    }

    private static void Respond(nint request, nint stream, long length, uint status, string contentType)
    {
        var response = Native.webkit_uri_scheme_response_new(stream, length);
        Native.webkit_uri_scheme_response_set_status(response, status, 0);
        Native.webkit_uri_scheme_response_set_content_type(response, contentType);
        Native.webkit_uri_scheme_request_finish_with_response(request, response);
        Native.g_object_unref(response);
        Native.g_object_unref(stream);
    }

    [UnmanagedCallersOnly]
    private static void OnDestroy(nint widget, nint data) => Native.gtk_main_quit();

    [UnmanagedCallersOnly]
    private static int OnScriptMessage(nint manager, nint value, nint reply, nint data)
    {
        try
        {
            ((MainWindow)GCHandle.FromIntPtr(data).Target!).Receive(value, reply);
        }
        catch (Exception error)
        {
            Log.Error("bridge message", error);
        }
        // Handled: the reply is answered later, once the command completes.
        return 1;
    }

    private void Receive(nint value, nint reply)
    {
        // Both are referenced because they are used after the signal handler returns.
        var context = Native.g_object_ref(Native.jsc_value_get_context(value));
        reply = Native.webkit_script_message_reply_ref(reply);
        void Complete(string? result, string? error) => MainThread.Post(() =>
        {
            if (error is null)
            {
                var answer = Native.jsc_value_new_string(context, result ?? "null");
                Native.webkit_script_message_reply_return_value(reply, answer);
                Native.g_object_unref(answer);
            }
            else
            {
                Native.webkit_script_message_reply_return_error_message(reply, error);
            }
            Native.webkit_script_message_reply_unref(reply);
            Native.g_object_unref(context);
        });

        try
        {
            using var message = JsonDocument.Parse(Native.TakeString(Native.jsc_value_to_string(value)) ?? "");
            var root = message.RootElement;
            _dispatcher.Enqueue(root.GetProperty("method").GetString() ?? "",
                root.TryGetProperty("args", out var args) ? args : default, Complete);
        }
        catch (Exception error)
        {
            // A message the dispatcher never saw is still answered, exactly once.
            Log.Error("bridge message", error);
            Complete(null, error.Message);
        }
    }
}
