/*
 * Runs web-layer commands against LauncherBridge methods looked up by name, one at a time on a
 * single background thread, converting JSON arguments to parameter types and handing back either a
 * serialized result or an error message through a callback. The method table is built once in the
 * constructor and only read afterwards. The file also hides GTK window decorations through a
 * stylesheet installed once per process, probes once whether GStreamer can play audio, and sets
 * environment variables so both native libraries and .NET code see them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MineNex.Linux
{
    internal sealed class BridgeDispatcher
    {
        private readonly LauncherBridge _bridge;
        private readonly Dictionary<string, MethodInfo[]> _methods;
        private readonly BlockingCollection<Action> _queue = new();

        internal BridgeDispatcher(LauncherBridge bridge)
        {
            _bridge = bridge;
            // Only public instance methods declared on LauncherBridge itself are exposed;
            // IsSpecialName drops property accessors, and overloads share one entry under their
            // name.
            _methods = typeof(LauncherBridge)
                .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(method => !method.IsSpecialName)
                .GroupBy(method => method.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            // One worker drains commands in the order the web layer posted them and finishes
            // each one before starting the next.
            new Thread(() =>
            {
                foreach (var call in _queue.GetConsumingEnumerable()) call();
            })
            { IsBackground = true, Name = "LauncherBridge" }.Start();
        }

        internal void Enqueue(string method, JsonElement args, Action<string?, string?> complete)
        {
            // Clone detaches the element from its JsonDocument, which the caller may dispose
            // before the queued call runs; an Undefined element stays default so it still counts
            // as no arguments.
            var argsCopy = args.ValueKind == JsonValueKind.Undefined ? default : args.Clone();
            _queue.Add(() =>
            {
                try
                {
                    // On success the callback gets (json, null), and a void method serializes as
                    // "null"; on failure it gets (null, message).
                    complete(JsonSerializer.Serialize(Invoke(method, argsCopy)), null);
                }
                catch (TargetInvocationException error) when (error.InnerException != null)
                {
                    Log.Error("bridge " + method, error.InnerException);
                    complete(null, error.InnerException.Message);
                }
                catch (Exception error)
                {
                    Log.Error("bridge " + method, error);
                    complete(null, error.Message);
                }
            });
        }

        private object? Invoke(string name, JsonElement args)
        {
            if (!_methods.TryGetValue(name, out var overloads)) throw new MissingMethodException(nameof(LauncherBridge), name);
            // A non-array payload, such as an object or a missing value, is treated as zero
            // arguments.
            var argumentCount = args.ValueKind == JsonValueKind.Array ? args.GetArrayLength() : 0;
            // Example: with overloads taking 1 and 3 parameters and args [a,b], no count matches
            // 2, so the 3-parameter overload runs and its third parameter gets a default.
            var method = overloads.FirstOrDefault(m => m.GetParameters().Length == argumentCount)
                ?? overloads.OrderByDescending(m => m.GetParameters().Length).First();
            var parameters = method.GetParameters();
            var invokeArgs = new object?[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                // Missing positions become Undefined elements, which Convert turns into "", false,
                // 0 or the type's default.
                var argument = i < argumentCount ? args[i] : default;
                invokeArgs[i] = Convert(argument, parameters[i].ParameterType);
            }
            var result = method.Invoke(_bridge, invokeArgs);
            if (result is not Task task) return result;
            // Blocks the worker until the task finishes, so later queued commands wait for it.
            task.GetAwaiter().GetResult();
            // An async method declared as a plain Task still runs as a generic runtime subtype whose
            // Result is an internal empty struct, so the declared return type decides: only
            // Task<T> returns a value, and a non-generic Task serializes as null.
            return method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")?.GetValue(task) : null;
        }

        private static object? Convert(JsonElement element, Type type)
        {
            var kind = element.ValueKind;
            // Non-string JSON is passed as its raw text, for example 42 becomes "42" and {"a":1}
            // stays as written.
            if (type == typeof(string)) return kind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => "",
                _ => element.GetRawText(),
            };
            // Any nonzero number is true, and strings follow bool.TryParse, which ignores case;
            // everything else is false.
            if (type == typeof(bool)) return kind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.Number => element.GetDouble() != 0,
                JsonValueKind.String => bool.TryParse(element.GetString(), out var parsed) && parsed,
                _ => false,
            };
            if (type == typeof(int) || type == typeof(long) || type == typeof(double))
            {
                var number = kind switch
                {
                    JsonValueKind.Number => element.GetDouble(),
                    JsonValueKind.String when double.TryParse(element.GetString(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                    JsonValueKind.True => 1,
                    _ => 0,
                };
                // int and long truncate toward zero, so 2.9 gives 2 and -2.9 gives -2; a value
                // outside the target range, such as 3e9 for int, throws and is reported through
                // the callback.
                return System.Convert.ChangeType(type == typeof(double) ? number : Math.Truncate(number),
                    type, CultureInfo.InvariantCulture);
            }
            // Other value types get their default instance; everything else is deserialized with
            // default serializer options.
            if (kind == JsonValueKind.Undefined || kind == JsonValueKind.Null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            return JsonSerializer.Deserialize(element, type);
        }
    }

    internal static class Frameless
    {
        private const string StyleClass = "iris-frameless";
        /// <summary>
        /// Set after the first window, because the provider applies to the whole screen and only
        /// the class needs adding for later windows.
        /// </summary>
        private static bool _cssInstalled;
        private const string Css = "window." + StyleClass + ",\n" +
            "window." + StyleClass + ".background { background-color: transparent; }\n" +
            "window." + StyleClass + " decoration,\n" +
            "window." + StyleClass + " decoration:backdrop {\n" +
            "    box-shadow: none; border: none; border-radius: 0; margin: 0; padding: 0;\n" +
            "}\n" +
            "window." + StyleClass + " .titlebar {\n" +
            "    min-height: 0; padding: 0; margin: 0; border: none; background: none; box-shadow: none;\n" +
            "}";

        internal static void Apply(IntPtr window)
        {
            if (!_cssInstalled)
            {
                var provider = Native.gtk_css_provider_new();
                // A length of -1 tells GTK the stylesheet is NUL-terminated.
                Native.gtk_css_provider_load_from_data(provider, Css, -1, IntPtr.Zero);
                // Application priority, so these rules override the theme.
                Native.gtk_style_context_add_provider_for_screen(
                    Native.gtk_widget_get_screen(window), provider, Native.GTK_STYLE_PROVIDER_PRIORITY_APPLICATION);
                _cssInstalled = true;
            }
            // The rules above only match windows carrying this class, so each window must get it.
            Native.gtk_style_context_add_class(Native.gtk_widget_get_style_context(window), StyleClass);
            // Hand the window an empty client-side titlebar so no titlebar is drawn.
            Native.gtk_window_set_titlebar(window, Native.gtk_box_new(Native.GTK_ORIENTATION_HORIZONTAL, 0));
        }
    }

    /// <summary>
    /// Probes, once, whether GStreamer can render audio.
    /// </summary>
    internal static class MediaSupport
    {
        internal const string MissingPluginsNotice = "Thiếu GStreamer gst-plugins-good nên nhạc nền và video đã được tắt. " +
            "Cài gói gst-plugins-good (Arch) / gstreamer1.0-plugins-good (Debian, Ubuntu) / gstreamer1-plugins-good (Fedora).";

        /// <summary>
        /// Lazy runs the probe once, on first read, and reuses the answer afterwards.
        /// </summary>
        private static readonly Lazy<bool> AudioSink = new(() =>
        {
            try
            {
                // A zero return means initialization failed; the returned GError is freed before
                // giving up.
                if (Native.gst_init_check(0, 0, out var error) == 0)
                {
                    if (error != IntPtr.Zero) Native.g_error_free(error);
                    return false;
                }
                var sink = Native.gst_element_factory_find("autoaudiosink");
                if (sink == IntPtr.Zero) return false;
                // The factory lookup returns a reference that has to be released; finding it is
                // enough to answer yes.
                Native.gst_object_unref(sink);
                return true;
            }
            catch (Exception error)
            {
                Log.Error("gstreamer probe", error);
                // A failure of the probe itself is logged and counts as available, so media stays
                // enabled.
                return true;
            }
        });

        internal static bool AudioSinkAvailable => AudioSink.Value;
    }

    internal static partial class NativeEnvironment
    {
        [LibraryImport("libc.so.6", EntryPoint = "setenv", StringMarshalling = StringMarshalling.Utf8)]
        private static partial int SetEnv(string name, string value, int overwrite);

        internal static void Set(string name, string value)
        {
            // The C environment and the runtime's own variable table are updated separately, so
            // both are written; overwrite 1 replaces an existing value.
            SetEnv(name, value, 1);
            Environment.SetEnvironmentVariable(name, value);
        }

        internal static void SetDefault(string name, string value)
        {
            // Only the runtime's view is checked, and a variable set to an empty string counts as
            // present.
            if (Environment.GetEnvironmentVariable(name) is null) Set(name, value);
        }
    }
}
