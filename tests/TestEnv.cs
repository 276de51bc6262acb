/*
 * Test surroundings: the static constructor points the user folders that Mono reads from
 * XDG_CONFIG_HOME and XDG_DATA_HOME (Config.Folder, YtTools.Folder) at a temporary folder, so no
 * test touches the real configuration or tools. NewDir gives a fresh folder under it, and
 * InstallYouTubeModule puts the yt-dlp stand-in built beside the tests where YtTools looks for it.
 */
using System;
using System.IO;
using Xunit;

// Tests share the user folders and the tools installed there, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnregistreurRadio.Tests
{
    static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "erw-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        static TestEnv()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        public static string NewDir()
        {
            string d = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void InstallYouTubeModule()
        {
            Directory.CreateDirectory(YtTools.Folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe"), YtTools.YtDlp, true);
            if (!File.Exists(YtTools.Deno)) File.WriteAllText(YtTools.Deno, "");
        }
    }
}
