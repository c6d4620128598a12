/*
 * Runs GstBundle against a fake bundle under APPDIR that holds one version-specific plugin set, a
 * common plugin and a library. Configure runs twice in one process, with manifests that differ
 * only in the glibc the libraries need. The results are read back through ActivePlugins,
 * GST_PLUGIN_PATH_1_0 and the files under XDG_RUNTIME_DIR, and RemoveFrom must then return a
 * launched process's environment to the host's plugin path.
 */
using System.Text.Json;
using MineNex.Linux;
using Xunit;

namespace MineNex.Tests;

public class GstBundleTests
{
    [Fact]
    public void Configure_LinksWhatTheHostLacks_AndRemoveFromRestoresThePluginPath()
    {
        var appDir = TestFiles.NewFolder();
        var runtime = TestFiles.NewFolder();
        var bundle = Path.Combine(appDir, "usr", "lib", "minenex-gst");
        Directory.CreateDirectory(Path.Combine(bundle, "sets", "1.0", "plugins"));
        Directory.CreateDirectory(Path.Combine(bundle, "common", "plugins"));
        Directory.CreateDirectory(Path.Combine(bundle, "lib"));
        File.WriteAllText(Path.Combine(bundle, "sets", "1.0", "plugins", "libgstmissing.so"), "");
        File.WriteAllText(Path.Combine(bundle, "common", "plugins", "libgsthosted.so"), "");
        File.WriteAllText(Path.Combine(bundle, "lib", "libminenex-test.so.1"), "");
        void WriteManifest(string libraryGlibc) => File.WriteAllText(Path.Combine(bundle, "manifest.json"),
            JsonSerializer.Serialize(new
            {
                libraryGlibc,
                sets = new[] { new { api = "1.0", glibc = "2.17", plugins = new[] { new { file = "libgstmissing.so", feature = "minenexnosuchfeature" } } } },
                // fakesrc comes with GStreamer's core elements, so every host can load it.
                common = new[] { new { file = "libgsthosted.so", feature = "fakesrc" } },
            }));
        // These variables are process-wide, so they are set before Configure reads them and
        // cleared in the finally block for the tests that follow.
        Environment.SetEnvironmentVariable("APPDIR", appDir);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", runtime);
        Environment.SetEnvironmentVariable("GST_PLUGIN_PATH_1_0", "/original/plugins");
        try
        {
            // The bundle's libraries need a newer glibc than any host has: nothing is linked.
            WriteManifest("99.0");
            GstBundle.Configure();
            Assert.Empty(GstBundle.ActivePlugins);
            Assert.Equal("/original/plugins", Environment.GetEnvironmentVariable("GST_PLUGIN_PATH_1_0"));

            WriteManifest("2.17");
            GstBundle.Configure();
            var plugins = Path.Combine(runtime, "minenex-gst", "plugins");
            // Only the plugin from the set is placed, because its feature is absent on the host;
            // the common plugin's fakesrc is present, so libgsthosted.so stays out of the plugins
            // folder.
            Assert.Equal(["libgstmissing.so"], GstBundle.ActivePlugins);
            // The bundle's plugins folder goes ahead of the earlier value, joined with a colon.
            Assert.Equal(plugins + ":/original/plugins", Environment.GetEnvironmentVariable("GST_PLUGIN_PATH_1_0"));
            Assert.Equal(["libgstmissing.so"], Directory.GetFiles(plugins).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(runtime, "minenex-gst", "lib", "libminenex-test.so.1")));

            var launched = new Dictionary<string, string>
            {
                ["GST_PLUGIN_PATH_1_0"] = Environment.GetEnvironmentVariable("GST_PLUGIN_PATH_1_0")!,
                ["GST_REGISTRY_1_0"] = Environment.GetEnvironmentVariable("GST_REGISTRY_1_0")!,
            };
            // RemoveFrom drops GST_REGISTRY_1_0 and strips the bundle's entry, leaving exactly the
            // host's value.
            GstBundle.RemoveFrom(launched);
            Assert.Equal(new Dictionary<string, string> { ["GST_PLUGIN_PATH_1_0"] = "/original/plugins" }, launched);
        }
        finally
        {
            foreach (var name in new[] { "APPDIR", "XDG_RUNTIME_DIR", "XDG_CACHE_HOME", "GST_PLUGIN_PATH_1_0", "GST_REGISTRY_1_0" })
                Environment.SetEnvironmentVariable(name, null);
        }
    }
}
