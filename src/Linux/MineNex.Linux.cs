/*
 * Declares the native entry points a Linux front end needs from GLib, GObject, GIO, GTK 3, GDK,
 * GdkPixbuf, WebKitGTK 4.1, JavaScriptCore, libsoup 3, GStreamer and glibc, as source-generated
 * LibraryImport stubs, along with the enum values passed to them. Managed strings going into
 * native code are marshalled as UTF-8, and every native pointer is carried as an nint where 0
 * stands for NULL. The helpers at the end turn returned C strings back into managed strings.
 * PtrToString borrows the memory, while TakeString takes ownership and releases it with g_free.
 * The helpers also wrap signal connection and markup escaping.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace MineNex.Linux;

internal static partial class Native
{
    /// <summary>
    /// Each name is a full soname with its ABI suffix, so the loader finds the runtime library
    /// without the unversioned development symlink.
    /// </summary>
    private const string GLib = "libglib-2.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    private const string Gio = "libgio-2.0.so.0";
    private const string Gtk = "libgtk-3.so.0";
    private const string Gdk = "libgdk-3.so.0";
    private const string GdkPixbuf = "libgdk_pixbuf-2.0.so.0";
    /// <summary>
    /// The 4.1 builds of WebKitGTK and JavaScriptCore are the ones linked against libsoup 3, which
    /// is why the Soup constant names the 3.0 library.
    /// </summary>
    private const string WebKit = "libwebkit2gtk-4.1.so.0";
    private const string Jsc = "libjavascriptcoregtk-4.1.so.0";
    private const string Soup = "libsoup-3.0.so.0";
    private const string Gst = "libgstreamer-1.0.so.0";

    /// <summary>
    /// These values are passed straight through as C enum arguments, so each one must equal the
    /// number the matching library header defines.
    /// </summary>
    internal const int GTK_WINDOW_TOPLEVEL = 0;
    internal const int GTK_WIN_POS_CENTER = 1;
    internal const int GDK_WINDOW_TYPE_HINT_SPLASHSCREEN = 4;
    internal const int GTK_FILE_CHOOSER_ACTION_OPEN = 0;
    internal const int GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER = 2;
    /// <summary>
    /// GTK response ids are negative, so they cannot collide with application-defined positive
    /// response ids.
    /// </summary>
    internal const int GTK_RESPONSE_ACCEPT = -3;
    internal const int GTK_RESPONSE_OK = -5;
    /// <summary>
    /// Dialog flags are bits and can be combined, for example GTK_DIALOG_MODAL |
    /// GTK_DIALOG_DESTROY_WITH_PARENT gives 3.
    /// </summary>
    internal const int GTK_DIALOG_MODAL = 1;
    internal const int GTK_DIALOG_DESTROY_WITH_PARENT = 2;
    internal const int GTK_MESSAGE_INFO = 0;
    internal const int GTK_MESSAGE_WARNING = 1;
    internal const int GTK_MESSAGE_QUESTION = 2;
    internal const int GTK_MESSAGE_ERROR = 3;
    internal const int GTK_BUTTONS_OK = 1;
    internal const int GTK_BUTTONS_OK_CANCEL = 5;
    internal const int WEBKIT_CACHE_MODEL_DOCUMENT_VIEWER = 0;
    internal const int WEBKIT_USER_CONTENT_INJECT_TOP_FRAME = 1;
    internal const int WEBKIT_USER_SCRIPT_INJECT_AT_DOCUMENT_START = 0;
    internal const int WEBKIT_POLICY_DECISION_TYPE_NAVIGATION_ACTION = 0;
    internal const int WEBKIT_POLICY_DECISION_TYPE_NEW_WINDOW_ACTION = 1;
    internal const int WEBKIT_HARDWARE_ACCELERATION_POLICY_NEVER = 2;
    internal const int SOUP_MESSAGE_HEADERS_RESPONSE = 1;
    internal const int GTK_ORIENTATION_HORIZONTAL = 0;
    /// <summary>
    /// Passed as the uint priority to gtk_style_context_add_provider_for_screen.
    /// </summary>
    internal const uint GTK_STYLE_PROVIDER_PRIORITY_APPLICATION = 600;

    /// <summary>
    /// Sequential layout matches the C GdkRGBA of four doubles, each in the range 0 to 1, so
    /// webkit_web_view_set_background_color can receive it by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GdkRgba { public double Red, Green, Blue, Alpha; }

    /// <summary>
    /// Releases memory that GLib allocated. TakeString relies on it, so it must never be given
    /// memory from libc malloc or from the managed heap.
    /// </summary>
    [LibraryImport(GLib)] internal static partial void g_free(nint memory);
    [LibraryImport(GLib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void g_set_prgname(string name);
    [LibraryImport(GLib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void g_set_application_name(string name);
    /// <summary>
    /// Takes a raw pointer and byte count, so the caller must keep the buffer pinned for the
    /// duration of the call.
    /// </summary>
    [LibraryImport(GLib)] internal static unsafe partial nint g_bytes_new(byte* data, nuint size);
    [LibraryImport(GLib)] internal static partial void g_bytes_unref(nint bytes);
    /// <summary>
    /// A length of -1 makes GLib read up to the terminating nul. The escaped copy is newly
    /// allocated, which is why EscapeMarkup passes it through TakeString.
    /// </summary>
    [LibraryImport(GLib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint g_markup_escape_text(string text, nint length);
    [LibraryImport(GLib)] internal static partial void g_error_free(nint error);
    /// <summary>
    /// Safe to call from any thread; the function runs on the thread that runs the default main
    /// loop and is removed when it returns zero.
    /// </summary>
    [LibraryImport(GLib)] internal static partial uint g_idle_add(nint function, nint data);

    /// <summary>
    /// The returned handler id is a C gulong, which is pointer-width on 64-bit Linux and maps to
    /// nuint.
    /// </summary>
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nuint g_signal_connect_data(
        nint instance, string signal, nint handler, nint data, nint destroyData, int flags);
    [LibraryImport(GObject)] internal static partial nint g_object_ref(nint obj);
    [LibraryImport(GObject)] internal static partial void g_object_unref(nint obj);

    [LibraryImport(Gio)] internal static partial nint g_memory_input_stream_new_from_bytes(nint bytes);
    [LibraryImport(Gio, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint g_file_new_for_path(string path);
    /// <summary>
    /// On failure this returns 0 and writes a GError pointer to error, and that pointer must be
    /// released with g_error_free.
    /// </summary>
    [LibraryImport(Gio)] internal static partial nint g_file_read(nint file, nint cancellable, out nint error);

    /// <summary>
    /// Returns a gboolean where nonzero means success. Passing 0 for both argc and argv initialises
    /// GTK without parsing command-line arguments.
    /// </summary>
    [LibraryImport(Gtk)] internal static partial int gtk_init_check(nint argc, nint argv);
    [LibraryImport(Gtk)] internal static partial void gtk_main();
    [LibraryImport(Gtk)] internal static partial void gtk_main_quit();
    /// <summary>
    /// Provides the event timestamp that gtk_window_begin_move_drag expects, so a drag starts from
    /// the event currently being handled.
    /// </summary>
    [LibraryImport(Gtk)] internal static partial uint gtk_get_current_event_time();
    [LibraryImport(Gtk)] internal static partial nint gtk_window_new(int type);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_window_set_title(nint window, string title);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_default_size(nint window, int width, int height);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_resizable(nint window, int resizable);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_decorated(nint window, int decorated);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_position(nint window, int position);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_icon(nint window, nint pixbuf);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_default_icon(nint pixbuf);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_keep_above(nint window, int setting);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_skip_taskbar_hint(nint window, int setting);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_skip_pager_hint(nint window, int setting);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_type_hint(nint window, int hint);
    [LibraryImport(Gtk)] internal static partial void gtk_window_iconify(nint window);
    [LibraryImport(Gtk)] internal static partial void gtk_window_present(nint window);
    [LibraryImport(Gtk)]
    internal static partial void gtk_window_begin_move_drag(nint window, int button, int rootX, int rootY, uint timestamp);
    [LibraryImport(Gtk)] internal static partial void gtk_window_set_titlebar(nint window, nint titlebar);
    [LibraryImport(Gtk)] internal static partial nint gtk_box_new(int orientation, int spacing);
    [LibraryImport(Gtk)] internal static partial nint gtk_css_provider_new();
    /// <summary>
    /// Returns a gboolean. A length of -1 means the CSS text is nul-terminated, and passing 0 for
    /// error discards any parse error.
    /// </summary>
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int gtk_css_provider_load_from_data(nint provider, string data, nint length, nint error);
    [LibraryImport(Gtk)]
    internal static partial void gtk_style_context_add_provider_for_screen(nint screen, nint provider, uint priority);
    [LibraryImport(Gtk)] internal static partial nint gtk_widget_get_style_context(nint widget);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_style_context_add_class(nint context, string className);
    [LibraryImport(Gtk)] internal static partial void gtk_container_add(nint container, nint widget);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_show_all(nint widget);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_destroy(nint widget);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_grab_focus(nint widget);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_set_app_paintable(nint widget, int paintable);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_set_size_request(nint widget, int width, int height);
    [LibraryImport(Gtk)] internal static partial nint gtk_widget_get_screen(nint widget);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_set_visual(nint widget, nint visual);
    /// <summary>
    /// Each string parameter carries its own UTF-8 marshaller rather than the attribute-wide
    /// StringMarshalling setting, and the effect is the same UTF-8 conversion.
    /// </summary>
    [LibraryImport(Gtk)]
    internal static partial nint gtk_file_chooser_native_new(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string title,
        nint parent,
        int action,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string acceptLabel,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string cancelLabel);
    [LibraryImport(Gtk)] internal static partial void gtk_native_dialog_set_modal(nint dialog, int modal);
    /// <summary>
    /// Blocks until the user closes the dialog and returns a response id such as
    /// GTK_RESPONSE_ACCEPT.
    /// </summary>
    [LibraryImport(Gtk)] internal static partial int gtk_native_dialog_run(nint dialog);
    [LibraryImport(Gtk)]
    internal static partial int gtk_file_chooser_set_current_folder(
        nint chooser,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string folder);
    /// <summary>
    /// Returns a newly allocated path, or NULL when nothing is selected. TakeString fits this
    /// result because it checks for 0 and releases with g_free.
    /// </summary>
    [LibraryImport(Gtk)] internal static partial nint gtk_file_chooser_get_filename(nint chooser);
    [LibraryImport(Gtk)] internal static partial void gtk_file_chooser_add_filter(nint chooser, nint filter);
    [LibraryImport(Gtk)] internal static partial nint gtk_file_filter_new();
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_file_filter_set_name(nint filter, string name);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_file_filter_add_pattern(nint filter, string pattern);
    /// <summary>
    /// The C function takes a printf-style format. Passing 0 here leaves the text empty, so the
    /// message can be set with gtk_message_dialog_set_markup, whose input should first go through
    /// EscapeMarkup.
    /// </summary>
    [LibraryImport(Gtk)]
    internal static partial nint gtk_message_dialog_new(
        nint parent, int flags, int type, int buttons, nint format);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_message_dialog_set_markup(nint dialog, string markup);
    [LibraryImport(Gtk)] internal static partial int gtk_dialog_run(nint dialog);

    [LibraryImport(Gdk)] internal static partial nint gdk_display_get_default();
    [LibraryImport(Gdk)] internal static partial nint gdk_display_get_default_seat(nint display);
    [LibraryImport(Gdk)] internal static partial nint gdk_seat_get_pointer(nint seat);
    /// <summary>
    /// The screen parameter is an out pointer to a screen in C. Passing 0 skips it, and only the
    /// root coordinates are written to x and y.
    /// </summary>
    [LibraryImport(Gdk)]
    internal static partial void gdk_device_get_position(nint device, nint screen, out int x, out int y);
    /// <summary>
    /// Returns 0 when the screen offers no RGBA visual. Together with gdk_screen_is_composited,
    /// this decides whether a window can be given a transparent background.
    /// </summary>
    [LibraryImport(Gdk)] internal static partial nint gdk_screen_get_rgba_visual(nint screen);
    [LibraryImport(Gdk)] internal static partial int gdk_screen_is_composited(nint screen);

    [LibraryImport(GdkPixbuf)] internal static partial nint gdk_pixbuf_loader_new();
    /// <summary>
    /// Returns a gboolean. The buffer and count describe encoded image bytes, and they may be
    /// written in several chunks before gdk_pixbuf_loader_close.
    /// </summary>
    [LibraryImport(GdkPixbuf)]
    internal static unsafe partial int gdk_pixbuf_loader_write(
        nint loader,
        byte* buffer,
        nuint count,
        nint error);
    [LibraryImport(GdkPixbuf)] internal static partial int gdk_pixbuf_loader_close(nint loader, nint error);
    /// <summary>
    /// The pixbuf is owned by the loader, so a caller that keeps it after unreferencing the loader
    /// must take its own reference with g_object_ref.
    /// </summary>
    [LibraryImport(GdkPixbuf)] internal static partial nint gdk_pixbuf_loader_get_pixbuf(nint loader);

    [LibraryImport(WebKit)] internal static partial nint webkit_web_context_get_default();
    [LibraryImport(WebKit)] internal static partial nint webkit_web_context_get_security_manager(nint context);
    /// <summary>
    /// These two registrations let pages served by a custom scheme count as a secure context and
    /// take part in CORS like an http origin.
    /// </summary>
    [LibraryImport(WebKit, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void webkit_security_manager_register_uri_scheme_as_secure(nint manager, string scheme);
    [LibraryImport(WebKit, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void webkit_security_manager_register_uri_scheme_as_cors_enabled(nint manager, string scheme);
    [LibraryImport(WebKit)] internal static partial void webkit_web_context_set_cache_model(nint context, int model);
    /// <summary>
    /// The callback receives each request of the scheme and the user data; it must finish every
    /// request exactly once.
    /// </summary>
    [LibraryImport(WebKit, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void webkit_web_context_register_uri_scheme(
        nint context, string scheme, nint callback, nint userData, nint destroyNotify);
    [LibraryImport(WebKit)] internal static partial nint webkit_user_content_manager_new();
    [LibraryImport(WebKit)] internal static partial void webkit_user_content_manager_add_script(nint manager, nint script);
    [LibraryImport(WebKit, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int webkit_user_content_manager_register_script_message_handler_with_reply(
        nint manager, string name, nint worldName);
    /// <summary>
    /// Passing 0 for allowList and blockList applies the script to every URI. The content manager
    /// keeps its own reference once the script is added, so the caller's reference is released with
    /// webkit_user_script_unref.
    /// </summary>
    [LibraryImport(WebKit)]
    internal static partial nint webkit_user_script_new(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string source,
        int injectedFrames,
        int injectionTime,
        nint allowList,
        nint blockList);
    [LibraryImport(WebKit)] internal static partial void webkit_user_script_unref(nint script);
    [LibraryImport(WebKit)] internal static partial nint webkit_web_view_new_with_user_content_manager(nint manager);
    /// <summary>
    /// The in modifier passes a pointer to the struct, which matches the const GdkRGBA* parameter.
    /// </summary>
    [LibraryImport(WebKit)]
    internal static partial void webkit_web_view_set_background_color(nint view, in GdkRgba color);
    [LibraryImport(WebKit)] internal static partial void webkit_web_view_load_uri(
        nint view,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string uri);
    [LibraryImport(WebKit)] internal static partial nint webkit_web_view_get_settings(nint view);
    /// <summary>
    /// The script is given as bytes plus a length, so it need not be nul-terminated, while -1 means
    /// it is. Passing 0 for callback discards the result.
    /// </summary>
    [LibraryImport(WebKit)]
    internal static unsafe partial void webkit_web_view_evaluate_javascript(
        nint view,
        byte* script,
        nint length,
        nint worldName,
        nint sourceUri,
        nint cancellable,
        nint callback,
        nint userData);
    [LibraryImport(WebKit)] internal static partial void webkit_settings_set_enable_developer_extras(nint settings, int enabled);
    [LibraryImport(WebKit)] internal static partial void webkit_settings_set_media_playback_requires_user_gesture(nint settings, int enabled);
    [LibraryImport(WebKit)] internal static partial void webkit_settings_set_javascript_can_open_windows_automatically(nint settings, int enabled);
    [LibraryImport(WebKit)] internal static partial void webkit_settings_set_enable_back_forward_navigation_gestures(nint settings, int enabled);
    [LibraryImport(WebKit)] internal static partial void webkit_settings_set_hardware_acceleration_policy(nint settings, int policy);
    /// <summary>
    /// Returns a string owned by the request, so it is read with PtrToString and never freed. The
    /// same holds for webkit_uri_request_get_uri.
    /// </summary>
    [LibraryImport(WebKit)] internal static partial nint webkit_uri_scheme_request_get_uri(nint request);
    [LibraryImport(WebKit)] internal static partial nint webkit_uri_scheme_request_get_http_headers(nint request);
    [LibraryImport(WebKit)] internal static partial void webkit_uri_scheme_request_finish_with_response(nint request, nint response);
    /// <summary>
    /// A length of -1 marks the response body size as unknown, and the stream is then read until it
    /// ends.
    /// </summary>
    [LibraryImport(WebKit)] internal static partial nint webkit_uri_scheme_response_new(nint stream, long length);
    /// <summary>
    /// Passing 0 for reasonPhrase leaves the reason text to WebKit.
    /// </summary>
    [LibraryImport(WebKit)] internal static partial void webkit_uri_scheme_response_set_status(nint response, uint statusCode, nint reasonPhrase);
    [LibraryImport(WebKit, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void webkit_uri_scheme_response_set_content_type(nint response, string contentType);
    [LibraryImport(WebKit)] internal static partial void webkit_uri_scheme_response_set_http_headers(nint response, nint headers);
    /// <summary>
    /// Taking a reference keeps the reply valid after the signal handler returns. Each reference
    /// must be balanced by webkit_script_message_reply_unref after return_value or
    /// return_error_message has been called.
    /// </summary>
    [LibraryImport(WebKit)] internal static partial nint webkit_script_message_reply_ref(nint reply);
    [LibraryImport(WebKit)] internal static partial void webkit_script_message_reply_unref(nint reply);
    [LibraryImport(WebKit)] internal static partial void webkit_script_message_reply_return_value(nint reply, nint value);
    [LibraryImport(WebKit, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void webkit_script_message_reply_return_error_message(nint reply, string message);
    [LibraryImport(WebKit)] internal static partial void webkit_policy_decision_ignore(nint decision);
    [LibraryImport(WebKit)]
    internal static partial nint webkit_navigation_policy_decision_get_navigation_action(nint decision);
    [LibraryImport(WebKit)] internal static partial nint webkit_navigation_action_get_request(nint action);
    [LibraryImport(WebKit)] internal static partial nint webkit_uri_request_get_uri(nint request);

    [LibraryImport(Jsc)]
    internal static partial nint jsc_value_new_string(
        nint context,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string text);
    /// <summary>
    /// Returns a newly allocated C string, so TakeString is the matching way to read and free it.
    /// </summary>
    [LibraryImport(Jsc)] internal static partial nint jsc_value_to_string(nint value);
    [LibraryImport(Jsc)] internal static partial nint jsc_value_get_context(nint value);

    [LibraryImport(Soup)] internal static partial nint soup_message_headers_new(int type);
    [LibraryImport(Soup, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void soup_message_headers_append(nint headers, string name, string value);
    /// <summary>
    /// Returns a string owned by the header table, or NULL when the header is absent, so it is read
    /// with PtrToString.
    /// </summary>
    [LibraryImport(Soup, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint soup_message_headers_get_one(nint headers, string name);

    /// <summary>
    /// Returns a gboolean. On failure error receives a GError that must be released with
    /// g_error_free.
    /// </summary>
    [LibraryImport(Gst)]
    internal static partial int gst_init_check(nint argc, nint argv, out nint error);
    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint gst_element_factory_find(string name);
    [LibraryImport(Gst)] internal static partial void gst_object_unref(nint obj);
    [LibraryImport(Gst)]
    internal static partial void gst_version(
        out uint major,
        out uint minor,
        out uint micro,
        out uint nano);
    [LibraryImport(Gst)] internal static partial nint gst_registry_get();
    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint gst_registry_lookup_feature(nint registry, string name);
    /// <summary>
    /// Returns a new reference to the loaded feature, or 0 when loading fails.
    /// </summary>
    [LibraryImport(Gst)] internal static partial nint gst_plugin_feature_load(nint feature);
    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int gst_registry_scan_path(nint registry, string path);
    /// <summary>
    /// With resolved set to 0, glibc allocates the result buffer with malloc, so it must be
    /// released with the libc free below rather than g_free. Returns 0 on failure.
    /// </summary>
    [LibraryImport("libc.so.6", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint realpath(string path, nint resolved);
    [LibraryImport("libc.so.6")]
    internal static partial uint getuid();
    [LibraryImport("libc.so.6")]
    internal static partial uint getgid();
    /// <summary>
    /// Returns a static string owned by glibc, so it is read with PtrToString and never freed.
    /// </summary>
    [LibraryImport("libc.so.6")]
    internal static partial nint gnu_get_libc_version();
    [LibraryImport("libc.so.6")]
    internal static partial void free(nint memory);

    /// <summary>
    /// Borrows the native string. The caller keeps ownership, and 0 maps to null.
    /// </summary>
    internal static string? PtrToString(nint value)
        => value == 0 ? null : Marshal.PtrToStringUTF8(value);

    /// <summary>
    /// Takes ownership of a GLib-allocated string. The finally block releases it even when
    /// conversion throws, so each non-zero pointer is freed exactly once.
    /// </summary>
    internal static string? TakeString(nint value)
    {
        if (value == 0) return null;
        try
        {
            return Marshal.PtrToStringUTF8(value);
        }
        finally
        {
            g_free(value);
        }
    }

    /// <summary>
    /// Uses no destroy notify and flags 0, so the handler runs before the default handler. Whatever
    /// data points to must stay alive for as long as the signal can fire.
    /// </summary>
    internal static void Connect(nint instance, string signal, nint handler, nint data = 0)
        => g_signal_connect_data(instance, signal, handler, data, 0, 0);

    /// <summary>
    /// Escapes the characters that Pango markup treats as syntax, for example "a&lt;b &amp; c"
    /// becomes "a&amp;lt;b &amp;amp; c". A null native result turns into an empty string.
    /// </summary>
    internal static string EscapeMarkup(string text)
        => TakeString(g_markup_escape_text(text, -1)) ?? "";
}
