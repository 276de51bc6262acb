/*
 * Installs, verifies and keeps current two command-line tools in a per-user folder, and lists the
 * audio output choices offered to the user. Ensure does all of this under one lock: it creates the
 * folder and downloads whichever executable is missing through Fetch. Fetch checks each file
 * against a SHA-256 that HashFor pulls from the published checksum text. Ensure then runs the
 * extractor's own self-update when the timestamp file is older than 24 hours, a file that Stamp,
 * ForceUpdate and NeedsDailyUpdate all share. YtFormat holds a fixed list of formats and bitrates,
 * and Find falls back to the first entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EnregistreurRadio
{
    /// <summary>
    /// Module YouTube : téléchargement d'AUDIO seulement.
    /// yt-dlp + Deno sont téléchargés depuis leur site officiel lors de la
    /// première utilisation (empreinte d'origine vérifiée, mise à jour de
    /// yt-dlp au plus une fois par jour).
    /// </summary>
    public static class YtTools
    {
        public static string YtDlpUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";
        public static string YtDlpSums = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/SHA2-256SUMS";
        public static string DenoUrl = "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip";
        public static string DenoSum = "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip.sha256sum";

        /// <summary>
        /// gate serializes Ensure, so two callers cannot download or extract into the same paths at
        /// the same time.
        /// </summary>
        private static readonly object gate = new object();

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EnregistreurRadioWeb", "outils"); }
        }
        public static string YtDlp { get { return Path.Combine(Folder, "yt-dlp.exe"); } }
        public static string Deno { get { return Path.Combine(Folder, "deno.exe"); } }
        private static string StampFile { get { return Path.Combine(Folder, "derniere-maj.txt"); } }

        /// <summary>
        /// True only when both executables are present; it does not look at the daily stamp.
        /// </summary>
        public static bool Installed
        {
            get { return File.Exists(YtDlp) && File.Exists(Deno); }
        }

        /// <summary>Télécharge les outils manquants et met yt-dlp à jour (24 h).</summary>
        public static void Ensure(Action<string> status)
        {
            lock (gate)
            {
                Directory.CreateDirectory(Folder);
                if (!File.Exists(YtDlp))
                {
                    status("Installation du module YouTube (première utilisation) : yt-dlp…");
                    // The checksum list is fetched before the binary, so a missing entry fails
                    // before any large download starts.
                    string ydSum = HashFor(Text(YtDlpSums), "yt-dlp.exe")
                        ?? throw new InvalidDataException("Empreinte de yt-dlp introuvable.");
                    Fetch(YtDlpUrl, YtDlp, ydSum, p => status("Installation du module YouTube : yt-dlp… " + p + " %"));
                    // Stamping right after a fresh download of the latest release makes
                    // NeedsDailyUpdate return false below, so no self-update runs for the next 24
                    // hours.
                    Stamp();
                }
                if (!File.Exists(Deno))
                {
                    status("Installation du module YouTube (première utilisation) : Deno…");
                    // Passing null takes the first 64-digit hex value in the text, with no file
                    // name to match.
                    string dSum = HashFor(Text(DenoSum), null)
                        ?? throw new InvalidDataException("Empreinte de Deno introuvable.");
                    string zip = Path.Combine(Folder, "deno.zip");
                    Fetch(DenoUrl, zip, dSum, p => status("Installation du module YouTube : Deno… " + p + " %"));
                    // Only the deno.exe entry is extracted, and it overwrites any older copy; the
                    // zip is deleted only after extraction succeeds.
                    using (var z = ZipFile.OpenRead(zip))
                        (z.GetEntry("deno.exe")
                            ?? throw new InvalidDataException("deno.exe absent de l'archive.")
                        ).ExtractToFile(Deno, true);
                    File.Delete(zip);
                }
                if (NeedsDailyUpdate())
                {
                    status("Mise à jour de yt-dlp…");
                    // Any failure of the self-update is swallowed and the stamp is still written,
                    // so a failing update is retried at most once a day rather than on every call.
                    try
                    {
                        using (var p = Process.Start(new ProcessStartInfo(YtDlp, "-U --no-colors")
                        {
                            UseShellExecute = false, CreateNoWindow = true,
                            RedirectStandardOutput = true, RedirectStandardError = true
                        }))
                        {
                            Job.Add(p);
                            // Both outputs are read in the background, so the child process never
                            // blocks on a full pipe and the two-minute limit still applies.
                            p.BeginOutputReadLine();
                            p.BeginErrorReadLine();
                            if (!p.WaitForExit(120000)) p.Kill();
                        }
                    }
                    catch { }
                    Stamp();
                }
            }
        }

        /// <summary>
        /// Returns the trimmed output of --version, or "?" when any exception occurs, for example
        /// when the executable cannot be started.
        /// </summary>
        public static string Version()
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(YtDlp, "--version")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                }))
                {
                    string v = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit(10000);
                    return v;
                }
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Deleting the stamp makes NeedsDailyUpdate return true, so the next Ensure call runs the
        /// self-update.
        /// </summary>
        public static void ForceUpdate() { try { File.Delete(StampFile); } catch { } }

        private static bool NeedsDailyUpdate()
        {
            try
            {
                // Only the file's last write time is compared, not its text. For example, a stamp
                // written at 09:00 and a call at 09:30 the next day give 24.5 hours, which
                // triggers an update. Any error counts as due.
                return !File.Exists(StampFile)
                    || (DateTime.Now - File.GetLastWriteTime(StampFile)).TotalHours > 24;
            }
            catch { return true; }
        }

        private static void Stamp() { try { File.WriteAllText(StampFile, DateTime.Now.ToString("s")); } catch { } }

        // ------------------------------------------------------------------
        // Téléchargement vérifié (SHA256 officiel, connexion chiffrée HTTPS)
        // ------------------------------------------------------------------
        private static WebClient Client()
        {
            // OR-ing TLS 1.2 into the process-wide setting enables it for HTTPS downloads without
            // removing protocols that are already allowed.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            return new WebClient { Headers = { [HttpRequestHeader.UserAgent] =
                "EnregistreurRadioWeb/" + Updater.CurrentVersion } };
        }
        private static string Text(string url)
        {
            using (var c = Client()) return Encoding.UTF8.GetString(c.DownloadData(url));
        }

        /// <summary>
        /// fileName null (Deno) : la première empreinte trouvée.
        /// fileName fourni (yt-dlp) : l'empreinte du fichier nommé dans la liste.
        /// </summary>
        public static string HashFor(string sums, string fileName)
        {
            // For a line made of 64 hex digits followed by " *yt-dlp.exe", the text after the hash
            // is trimmed, stripped of its leading '*' and compared ignoring case. The hash is
            // returned in lowercase to match what Fetch computes, and null is returned when no
            // line matches.
            foreach (string line in sums.Split('\n'))
            {
                Match m = Regex.Match(line, @"\b([0-9a-fA-F]{64})\b");
                if (!m.Success) continue;
                if (fileName == null) return m.Groups[1].Value.ToLowerInvariant();
                if (string.Equals(line.Substring(m.Index + 64).Trim().TrimStart('*').Trim(),
                    fileName, StringComparison.OrdinalIgnoreCase))
                    return m.Groups[1].Value.ToLowerInvariant();
            }
            return null;
        }

        private static void Fetch(string url, string dest, string sha256, Action<int> progress)
        {
            // Downloading to a ".part" file means dest never holds a partial or unverified file;
            // the file is moved into place only after its hash matches.
            string tmp = dest + ".part";
            using (var c = Client())
            {
                // Waiting on the event turns the async download into a blocking call that still
                // reports progress percentages; the completion handler records any error and then
                // releases the wait.
                var done = new ManualResetEvent(false);
                Exception err = null;
                c.DownloadProgressChanged += (s, e) => progress(e.ProgressPercentage);
                c.DownloadFileCompleted += (s, e) => { err = e.Error; done.Set(); };
                c.DownloadFileAsync(new Uri(url), tmp);
                done.WaitOne();
                if (err != null) { try { File.Delete(tmp); } catch { } throw err; }
            }
            string got;
            using (var hash = SHA256.Create())
            using (var fs = File.OpenRead(tmp))
                got = BitConverter.ToString(hash.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            if (got != sha256)
            {
                File.Delete(tmp);
                throw new InvalidDataException("Fichier téléchargé endommagé (empreinte différente) : "
                    + Path.GetFileName(dest));
            }
            // File.Move fails if the target already exists, which is why any old copy is deleted
            // first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }
    }

    /// <summary>
    /// One selectable output format. ToString returns Label, so lists can display entries directly,
    /// and only the MP3 entry sets UsesBitrate.
    /// </summary>
    public class YtFormat
    {
        public string Id;
        public string Label;
        public bool UsesBitrate;
        public bool Thumbnail;
        public override string ToString() { return Label; }
        public static readonly YtFormat[] All = {
            new YtFormat { Id = "mp3",  Label = "MP3",                          UsesBitrate = true, Thumbnail = true },
            new YtFormat { Id = "m4a",  Label = "AAC (M4A) — qualité d'origine", Thumbnail = true },
            new YtFormat { Id = "opus", Label = "Opus — qualité d'origine",      Thumbnail = true },
            new YtFormat { Id = "flac", Label = "FLAC",                          Thumbnail = true },
            new YtFormat { Id = "wav",  Label = "WAV" },
        };
        /// <summary>
        /// Matches Id exactly and case-sensitively; an unknown or null id returns All[0], the MP3
        /// entry.
        /// </summary>
        public static YtFormat Find(string id)
        {
            foreach (var f in All) if (f.Id == id) return f;
            return All[0];
        }
        /// <summary>
        /// Bitrate choices, listed in ascending order.
        /// </summary>
        public static readonly int[] Bitrates = { 128, 192, 256, 320 };
    }
}
