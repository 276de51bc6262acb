/*
 * Runs the ffmpeg.exe shipped beside the program: finds it, quotes its arguments, starts it with
 * standard error redirected and tied to the program's job, probes the codec of a stream, and gives
 * the stream-copy options and input options that the recordings use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EnregistreurRadio
{
    public static class FFmpeg
    {
        /// <summary>ffmpeg.exe in the program's folder (where its assembly was loaded from); null when it is missing.</summary>
        public static string ExePath
        {
            get
            {
                string p = Path.Combine(Path.GetDirectoryName(new Uri(typeof(FFmpeg).Assembly.CodeBase).LocalPath), "ffmpeg.exe");
                return File.Exists(p) ? p : null;
            }
        }

        /// <summary>
        /// One argument in double quotes. Windows reads backslashes literally except before a
        /// quote, so only those runs (and the one before the closing quote) are doubled; Mono reads
        /// the line like a shell, where every backslash escapes the next character, so all are.
        /// </summary>
        public static string Quote(string s)
        {
            string rx = Environment.OSVersion.Platform == PlatformID.Unix ? @"[\\""]" : @"\\*(""|\z)";
            return "\"" + Regex.Replace(s, rx, m => m.Value.Replace("\\", "\\\\").Replace("\"", "\\\"")) + "\"";
        }

        /// <summary>
        /// Standard error is always redirected, as UTF-8, since every caller reads it. Throws when
        /// ffmpeg.exe is missing.
        /// </summary>
        public static Process Start(string args, bool redirectStdin, bool redirectStdout)
        {
            var p = Process.Start(new ProcessStartInfo(ExePath ?? throw new FileNotFoundException("ffmpeg.exe est introuvable. Réinstallez le logiciel."), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                RedirectStandardInput = redirectStdin,
                RedirectStandardOutput = redirectStdout,
            });
            Job.Add(p);
            return p;
        }

        /// <summary>
        /// ffmpeg's name for the first audio stream's codec ("mp3", "aac"…), read from the input
        /// description it prints; null when there is none. ffmpeg is killed after 20 s.
        /// </summary>
        public static string ProbeCodec(string url)
        {
            var p = Start("-hide_banner -nostdin " + InputOptions(url) + " -i " + Quote(url), false, false);
            var err = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(20000)) try { p.Kill(); } catch { }
            var m = Regex.Match(err.Result, @"Stream #.*?: Audio: (\w+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// The extension and stream-copy options for a codec kept as it is; false for any other
        /// codec and for null.
        /// </summary>
        public static bool CopyFor(string codec, out string ext, out string codecArgs)
        {
            codecArgs = "-c:a copy";
            ext = codec == "mp3" ? ".mp3" : codec == "aac" ? ".aac" : codec == "opus" ? ".opus"
                : codec == "vorbis" ? ".ogg" : codec == "flac" ? ".flac" : null;
            return ext != null;
        }

        /// <summary>Reconnect options for http and https addresses; empty otherwise.</summary>
        public static string InputOptions(string url) =>
            Net.IsHttp(url) ? "-reconnect 1 -reconnect_streamed 1 -reconnect_delay_max 10" : "";
    }
}
