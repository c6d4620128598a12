using System.Runtime.InteropServices;
using System.Text.Json;

namespace MineNex.Linux;

/// <summary>
/// Adds GStreamer plugins shipped inside the AppImage to the host's own GStreamer.
///
/// The bundle holds several plugin sets, one per GStreamer plugin API, each with the glibc it
/// needs, plus plugins common to all sets. The set is chosen at runtime from the GStreamer
/// version and glibc the host reports. The host's registry decides the rest: a feature the host
/// can already load is left to the host, and only the missing ones are linked from the bundle.
///
/// A bundled library is linked only when the host has no copy of it, so the host's copy wins.
/// </summary>
internal static class GstBundle
{
    /// <summary>Directories searched for a host copy of a bundled library; a library found in
    /// any of them is taken from the host instead of the bundle.</summary>
    private static readonly string[] LibraryDirectories =
    [
        "/usr/lib/x86_64-linux-gnu", // Debian, Ubuntu and derivatives
        "/lib/x86_64-linux-gnu",
        "/usr/lib64",                // Fedora, RHEL and openSUSE families
        "/lib64",
        "/usr/lib",                  // Arch and derivatives
        "/lib",
        "/usr/local/lib",
        "/usr/local/lib64",
    ];

    private static string? _originalPluginPath;
    private static bool _setRegistry;

    /// <summary>File names of the plugins exposed to GStreamer.</summary>
    internal static IReadOnlyList<string> ActivePlugins { get; private set; } = [];

    internal static void Configure()
    {
        try
        {
            var appDir = Environment.GetEnvironmentVariable("APPDIR");
            if (string.IsNullOrEmpty(appDir))
            {
                return;
            }

            var bundle = Path.Combine(appDir, "usr", "lib", "minenex-gst");
            var manifestPath = Path.Combine(bundle, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                return;
            }
            // Setting VELMELIO_GST_BUNDLE to 0 turns the bundle off. Setting it to "all" links
            // every bundled plugin even when the host provides the feature.
            if (Environment.GetEnvironmentVariable("VELMELIO_GST_BUNDLE") == "0")
            {
                return;
            }

            var manifest = JsonSerializer.Deserialize<Manifest>(
                File.ReadAllText(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest is null)
            {
                return;
            }
            var forceAll = Environment.GetEnvironmentVariable("VELMELIO_GST_BUNDLE") == "all";
            var runtimeRoot = RuntimeRoot();
            // Removes entries left behind by an earlier launch, for example when this process was
            // started from one with the bundle active. Otherwise gst_init_check would scan our own
            // links and count bundled features as host features.
            StripOwnPluginPath(runtimeRoot);

            // The plugin path must be cleaned before this call, because initialisation builds the
            // registry from the environment as it stands at that moment.
            if (Native.gst_init_check(0, 0, out var error) == 0)
            {
                // The host's GStreamer is not usable at all; there is nothing to repair here.
                if (error != 0)
                {
                    Native.g_error_free(error);
                }
                return;
            }
            Native.gst_version(out var hostMajor, out var hostMinor, out _, out _);
            var hostApi = new Version((int)hostMajor, (int)hostMinor);

            var glibcText = Native.PtrToString(Native.gnu_get_libc_version());
            // An unparseable host version becomes 0.0, which fails every glibc floor below, so a
            // host of unknown version gets no bundle.
            var hostGlibc = Version.TryParse(glibcText, out var parsedGlibc) ? parsedGlibc : new Version(0, 0);
            // The bundled libraries have their own glibc floor, separate from each set's floor. If
            // the host is below it, or the manifest value does not parse, nothing from the bundle
            // is used.
            if (!Version.TryParse(manifest.LibraryGlibc, out var required) || hostGlibc < required)
            {
                Log.Info($"GStreamer bundle needs glibc {manifest.LibraryGlibc}, host has {hostGlibc}");
                return;
            }

            // The newest set whose GStreamer API and glibc floors the host meets.
            var set = manifest.Sets
                .Where(candidate => Version.TryParse(candidate.Api, out var setApi)
                    && setApi <= hostApi
                    && Version.TryParse(candidate.Glibc, out var setGlibc)
                    && setGlibc <= hostGlibc)
                .OrderByDescending(candidate => Version.Parse(candidate.Api))
                .FirstOrDefault();
            if (set is null)
            {
                Log.Info($"no bundled GStreamer plugin set for host GStreamer {hostApi}");
                return;
            }

            var bundled = set.Plugins
                .Select(plugin => (Plugin: plugin, Directory: Path.Combine(bundle, "sets", set.Api, "plugins")))
                .Concat(manifest.Common.Select(plugin => (Plugin: plugin, Directory: Path.Combine(bundle, "common", "plugins"))))
                .ToList();
            var registry = Native.gst_registry_get();

            bool Present(string feature)
            {
                var pluginFeature = Native.gst_registry_lookup_feature(registry, feature);
                if (pluginFeature == IntPtr.Zero)
                {
                    return false;
                }
                // Reports whether the feature can actually load (which resolves its plugin's deps),
                // not just that the registry file lists it.
                var loaded = Native.gst_plugin_feature_load(pluginFeature);
                Native.gst_object_unref(pluginFeature);
                if (loaded == IntPtr.Zero)
                {
                    return false;
                }
                Native.gst_object_unref(loaded);
                return true;
            }

            // Only features the host cannot load come from the bundle, unless all are forced.
            var candidates = bundled.Where(candidate => forceAll || !Present(candidate.Plugin.Feature)).ToList();

            // The host already provides every feature: the bundle adds nothing.
            if (candidates.Count == 0)
            {
                return;
            }

            // The inner catch logs a failure while the links are being built. ActivePlugins is set
            // together with the plugin path, so a failure before that leaves both untouched, and a
            // failure after it still lets RemoveFrom restore a launched process's environment.
            try
            {
                // The directory is cleared and rebuilt on every run, so links from an earlier set
                // or an earlier bundle location never remain.
                if (Directory.Exists(runtimeRoot))
                {
                    Directory.Delete(runtimeRoot, true);
                }
                var plugins = Path.Combine(runtimeRoot, "plugins");
                Directory.CreateDirectory(plugins);
                var libraries = Path.Combine(runtimeRoot, "lib");
                Directory.CreateDirectory(libraries);

                var hostProvided = new List<string>();
                foreach (var library in Directory.EnumerateFiles(Path.Combine(bundle, "lib")))
                {
                    var name = Path.GetFileName(library);
                    // A library the host already has is not linked, so the loader resolves the
                    // host's copy and the bundled plugins run against it.
                    if (HostHasLibrary(name))
                    {
                        hostProvided.Add(name);
                        continue;
                    }
                    File.CreateSymbolicLink(Path.Combine(libraries, name), library);
                }

                if (hostProvided.Count > 0)
                {
                    Log.Info("using host libraries: " + string.Join(", ", hostProvided));
                }
                foreach (var (plugin, pluginDirectory) in candidates)
                {
                    File.CreateSymbolicLink(Path.Combine(plugins, plugin.File), Path.Combine(pluginDirectory, plugin.File));
                }

                // GST_PLUGIN_PATH_1_0 takes precedence over GST_PLUGIN_PATH, so the existing value
                // is read in that order and our directory is put in front of whichever one is set.
                var original = Environment.GetEnvironmentVariable("GST_PLUGIN_PATH_1_0")
                               ?? Environment.GetEnvironmentVariable("GST_PLUGIN_PATH") ?? "";
                // Only the versioned variable is recorded, because it is the only one this method
                // overwrites; a null value means it was unset, so RemoveFrom deletes it instead of
                // restoring it.
                _originalPluginPath = Environment.GetEnvironmentVariable("GST_PLUGIN_PATH_1_0");
                // Ours first, ahead of any plugin path already set.
                NativeEnvironment.Set("GST_PLUGIN_PATH_1_0", original.Length == 0 ? plugins : plugins + ":" + original);
                ActivePlugins = candidates.Select(candidate => candidate.Plugin.File).ToList();

                var cacheHome = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
                var cacheRoot = !string.IsNullOrEmpty(cacheHome)
                    ? cacheHome
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
                // A registry file separate from the host's default, so a registry that includes
                // our plugins does not replace the one that other GStreamer programs use.
                var registryDirectory = Path.Combine(cacheRoot, "minenex", "gstreamer-1.0");
                Directory.CreateDirectory(registryDirectory);
                // Recorded before SetDefault, because SetDefault does not overwrite a registry
                // path the user has chosen, and RemoveFrom must then leave that path alone.
                _setRegistry = Environment.GetEnvironmentVariable("GST_REGISTRY_1_0") is null;
                NativeEnvironment.SetDefault(
                    "GST_REGISTRY_1_0",
                    Path.Combine(registryDirectory, "registry.x86_64.bin"));

                // Initialisation has already happened, so the new directory is scanned directly
                // into the live registry. Changing the environment alone would take effect only in
                // later processes.
                Native.gst_registry_scan_path(registry, plugins);

                // The linked tree is removed at exit. A failed delete is ignored, and the next run
                // clears the tree before rebuilding it.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try
                    {
                        Directory.Delete(runtimeRoot, true);
                    }
                    catch
                    {
                    }
                };
                Log.Info($"bundled GStreamer {set.Api} plugins (host {hostApi}): {string.Join(", ", ActivePlugins)}");
            }
            catch (Exception ex)
            {
                // The bundle harms nothing else: leaving everything as it was is a correct outcome.
                Log.Error("gstreamer bundle", ex);
            }
        }
        catch (Exception ex)
        {
            Log.Error("gstreamer bundle", ex);
        }
    }

    /// <summary>Where the linked plugins and libraries live: the user's private runtime
    /// directory, or the application data folder when there is none.</summary>
    private static string RuntimeRoot()
    {
        var runtimeDirectory = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (!string.IsNullOrEmpty(runtimeDirectory) && Directory.Exists(runtimeDirectory))
        {
            return Path.Combine(runtimeDirectory, "minenex-gst");
        }
        // When XDG_RUNTIME_DIR is missing or does not exist, the links are placed under the
        // application data folder instead.
        return Path.Combine(MainWindow.AppDataFolder, "gst-runtime");
    }

    /// <summary>
    /// Takes the bundle's settings out of an environment handed to a launched process: the plugin
    /// path goes back to what it was before, so the process uses the host's plugins.
    /// </summary>
    internal static void RemoveFrom(IDictionary<string, string> environment)
    {
        // No plugins were activated, so this process changed nothing, and the launched environment
        // is left as it was inherited.
        if (ActivePlugins.Count == 0)
        {
            return;
        }
        if (_originalPluginPath is null)
        {
            environment.Remove("GST_PLUGIN_PATH_1_0");
        }
        else
        {
            environment["GST_PLUGIN_PATH_1_0"] = _originalPluginPath;
        }
        // The registry is removed only when this class set it.
        if (_setRegistry)
        {
            environment.Remove("GST_REGISTRY_1_0");
        }
    }

    /// <summary>
    /// Whether the host already has a library of this name in one of the standard directories.
    /// </summary>
    private static bool HostHasLibrary(string soname) =>
        LibraryDirectories.Any(directory => File.Exists(Path.Combine(directory, soname)));

    private static void StripOwnPluginPath(string runtimeRoot)
    {
        foreach (var variable in new[] { "GST_PLUGIN_PATH_1_0", "GST_PLUGIN_PATH" })
        {
            var value = Environment.GetEnvironmentVariable(variable);
            // The entries are compared with the runtime root by prefix, so any path inside our
            // linked tree is dropped, and empty segments disappear along with it.
            if (string.IsNullOrEmpty(value) || !value.Contains(runtimeRoot, StringComparison.Ordinal))
            {
                continue;
            }
            NativeEnvironment.Set(
                variable,
                string.Join(':', value.Split(':', StringSplitOptions.RemoveEmptyEntries)
                    .Where(entry => !entry.StartsWith(runtimeRoot, StringComparison.Ordinal))));
        }
    }

    /// <summary>
    /// Property names are matched case-insensitively during deserialisation, so "libraryGlibc" and
    /// "LibraryGlibc" in the manifest both bind here.
    /// </summary>
    private sealed record Manifest(List<PluginSet> Sets, List<ManifestPlugin> Common, string LibraryGlibc);

    private sealed record PluginSet(string Api, string Glibc, List<ManifestPlugin> Plugins);

    private sealed record ManifestPlugin(string File, string Feature);
}
