/*
 * YouTube downloads through the program's own code, with the yt-dlp stand-in installed as the
 * YouTube module: a link to an MP3, a playlist with its .m3u8, a video that isn't there, the
 * search, the module's first install from files served on 127.0.0.1, its daily self-update, and its
 * refusal of a file whose checksum differs, and OnLine's reading of the tagged lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace EnregistreurRadio.Tests
{
    public class YtDownloadTests
    {
        /// <summary>
        /// Copies the module in again before each download, then starts an mp3 download at 192
        /// kb/s. It polls Done for up to 90 s, and the assertion message shows the last status if
        /// time runs out.
        /// </summary>
        static YtDownload Download(string url, bool playlist)
        {
            TestEnv.InstallYouTubeModule();
            var d = new YtDownload { Url = url, Folder = TestEnv.NewDir(), Format = YtFormat.Find("mp3"), Bitrate = 192, Playlist = playlist };
            d.Start(null);
            Assert.True(SpinWait.SpinUntil(() => d.Done, 90000), d.Status);
            return d;
        }

        [Fact]
        public void LinkGivesMp3()
        {
            var d = Download("https://www.youtube.com/watch?v=erwChanson1", false);
            Assert.Equal("Terminé", d.Status);
            // The file name is the video's title with the format's extension, written straight
            // into the folder.
            Assert.Equal(Path.Combine(d.Folder, "Chanson de test.mp3"), Assert.Single(d.Files));
            Assert.True(new FileInfo(d.Files[0]).Length > 10000);
            Assert.Equal("Chanson de test", d.Title);
            Assert.EndsWith(" Ko", d.Size);
            Assert.Equal(100, d.Percent);
        }

        [Fact]
        public void PlaylistGivesNumberedFilesAndM3u()
        {
            var d = Download("https://www.youtube.com/playlist?list=PLerwMixDeTest01", true);
            // A playlist goes into a subfolder named after the list. The status counts the files
            // and names the M3U.
            Assert.Equal("Terminé — 3 fichiers + liste « Mix de test.m3u8 »", d.Status);
            Assert.Equal("Liste : Mix de test", d.Title);
            Assert.Equal(Path.Combine(d.Folder, "Mix de test", "Mix de test.m3u8"), d.M3uPath);
            // Entries are numbered, written in list order and relative to the M3U, each preceded
            // by its duration in seconds and its title.
            Assert.Equal(new[] { "#EXTM3U", "#PLAYLIST:Mix de test",
                "#EXTINF:12,Chanson de test", "01 - Chanson de test.mp3",
                "#EXTINF:9,Deuxième chanson", "02 - Deuxième chanson.mp3",
                "#EXTINF:7,Troisième chanson", "03 - Troisième chanson.mp3" }, File.ReadAllLines(d.M3uPath));
            Assert.All(d.Files, f => Assert.True(File.Exists(f)));
        }

        [Fact]
        public void MissingVideoFails()
        {
            var d = Download("https://youtu.be/erwAbsente0", false);
            Assert.True(d.Failed);
            Assert.Equal("Erreur : vidéo non disponible.", d.Status);
        }

        [Fact]
        public void SearchFindsCatalogVideos()
        {
            TestEnv.InstallYouTubeModule();
            // Each result is an array of strings, compared here joined with "|", in the order
            // Search returns them.
            var found = YtDownload.Search("nova sud electrique", 10);
            Assert.Equal(new[] { "erwElecRemx|181|DJ Minuit|Nova Sud - Électrique (Remix)", "erwElectriq|179|Nova Sud|Nova Sud - Électrique" },
                found.Select(f => string.Join("|", f)));
            Assert.Empty(YtDownload.Search("Nova Sud - Silence radio", 10));
        }

        /// <summary>
        /// Lowercase hexadecimal with no dashes, the form used in the checksum files served below.
        /// </summary>
        static string Sha(byte[] b)
        {
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void EnsureInstallsBothToolsAndRefusesWrongChecksum()
        {
            byte[] yt = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe")), zip;
            using (var ms = new MemoryStream())
            {
                // Disposing the ZipArchive writes the archive's directory into ms, so ToArray must
                // come after the using ends.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("deno.exe").Open())) w.Write("deno");
                zip = ms.ToArray();
            }
            // SHA2-256SUMS holds several lines, so Ensure has to pick the one named yt-dlp.exe.
            // The Deno checksum file names a different file from deno.zip.
            var files = new Dictionary<string, byte[]>
            {
                ["/yt-dlp.exe"] = yt,
                ["/SHA2-256SUMS"] = Encoding.UTF8.GetBytes(Sha(zip) + "  yt-dlp.tar.gz\n" + Sha(yt) + "  yt-dlp.exe\n"),
                ["/deno.zip"] = zip,
                ["/deno.zip.sha256sum"] = Encoding.UTF8.GetBytes(Sha(zip) + "  deno-x86_64-pc-windows-msvc.zip\n"),
            };
            // Binding port 0 and stopping again finds a free port for HttpListener, which needs
            // its port in the prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // HttpListener requires the prefix to end with "/", which url does.
            var http = new HttpListener { Prefixes = { url } };
            http.Start();
            // Serves at most 50 requests, and stops with the listener.
            new Thread(() =>
            {
                try
                {
                    // After 50 requests the thread stops answering. A GetContext that throws once
                    // the listener stops also ends it.
                    for (int i = 0; i < 50; i++)
                    {
                        var c = http.GetContext();
                        byte[] b;
                        if (files.TryGetValue(c.Request.Url.AbsolutePath, out b)) c.Response.OutputStream.Write(b, 0, b.Length);
                        else c.Response.StatusCode = 404;
                        // Closing the response sends it, with the 404 status when no file matched.
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            // The URLs are static, so they are saved here and restored in finally to keep later
            // tests on the real addresses.
            string[] saved = { YtTools.YtDlpUrl, YtTools.YtDlpSums, YtTools.DenoUrl, YtTools.DenoSum };
            try
            {
                YtTools.YtDlpUrl = url + "yt-dlp.exe";
                YtTools.YtDlpSums = url + "SHA2-256SUMS";
                YtTools.DenoUrl = url + "deno.zip";
                YtTools.DenoSum = url + "deno.zip.sha256sum";
                Directory.CreateDirectory(YtTools.Folder);
                // Deleting both tools forces a full first install. File.Delete does not throw when
                // the file is missing.
                File.Delete(YtTools.YtDlp);
                File.Delete(YtTools.Deno);
                var steps = new List<string>();
                // Ensure reports each step through the callback, and the list collects them for
                // the check below.
                YtTools.Ensure(steps.Add);
                Assert.Equal(yt, File.ReadAllBytes(YtTools.YtDlp));
                Assert.Equal("deno", File.ReadAllText(YtTools.Deno));
                // The downloaded archive is removed once Deno has been extracted.
                Assert.False(File.Exists(Path.Combine(YtTools.Folder, "deno.zip")));
                Assert.Contains(steps, s => s.StartsWith("Installation du module YouTube : Deno…"));
                Assert.Equal("2025.01.15", YtTools.Version());

                // A daily self-update that writes much to its error output still ends.
                File.WriteAllText(YtTools.YtDlp, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\n");
                // The script writes 200000 bytes to its error output. chmod makes it runnable so
                // that Ensure can start it.
                System.Diagnostics.Process.Start("chmod", "+x " + FFmpeg.Quote(YtTools.YtDlp)).WaitForExit();
                YtTools.ForceUpdate();
                // Ensure runs on a task with a 30 s wait, so a hang fails the test instead of
                // blocking it.
                Assert.True(System.Threading.Tasks.Task.Run(() => YtTools.Ensure(s => { })).Wait(30000));

                File.Delete(YtTools.YtDlp);
                // The yt-dlp.exe line now carries the zip's checksum, which cannot match the
                // downloaded executable.
                files["/SHA2-256SUMS"] = Encoding.UTF8.GetBytes(Sha(zip) + "  yt-dlp.exe\n");
                var ex = Assert.Throws<InvalidDataException>(() => YtTools.Ensure(s => { }));
                Assert.Contains("empreinte différente", ex.Message);
                // A file that fails the checksum is not left in place.
                Assert.False(File.Exists(YtTools.YtDlp));
            }
            finally
            {
                // Runs even when an assertion fails. Stopping the listener ends the serving
                // thread.
                YtTools.YtDlpUrl = saved[0]; YtTools.YtDlpSums = saved[1]; YtTools.DenoUrl = saved[2]; YtTools.DenoSum = saved[3];
                http.Stop();
            }
        }

        [Fact]
        public void OnLineReadsTaggedLines()
        {
            // OnLine is called directly, without Start, to test the parsing alone.
            var d = new YtDownload { Format = YtFormat.Find("mp3"), Playlist = true };
            d.OnLine("[ERWPL] Mix de test");
            d.OnLine("[download] Downloading item 2 of 3");
            // The fields are percent, size, speed and title, separated by "|". 45.7 becomes 45,
            // MiB becomes Mo, and the item number from the download line goes into the status.
            d.OnLine("[ERW]  45.7%|4.20MiB|1.50MiB/s|Deuxième chanson");
            Assert.Equal(new object[] { "Liste : Mix de test", "Mix de test", 45, "4.20 Mo", "1.50 Mo/s", "Téléchargement (2/3) — Deuxième chanson" },
                new object[] { d.Title, d.PlaylistTitle, d.Percent, d.Size, d.Speed, d.Status });
            // Past 100 %, an unknown size, speed and title.
            d.OnLine("[ERW] 120.0%|NA|Unknown B/s|NA");
            Assert.Equal(new object[] { 100, "4.20 Mo", "", "Téléchargement (2/3)" }, new object[] { d.Percent, d.Size, d.Speed, d.Status });
            // The title comes last, so a pipe in it stays in it.
            d.OnLine("[ERWFILE] 2|9|/x/02 - A.mp3|A | B");
            // Only the path, the third field, becomes the file. A title containing "|" does not
            // shift it.
            Assert.Equal("/x/02 - A.mp3", Assert.Single(d.Files));
            // A list name of the user's own keeps its title.
            var named = new YtDownload { Format = YtFormat.Find("mp3"), Playlist = true, PlaylistName = "Ma liste", Title = "Liste : Ma liste" };
            named.OnLine("[ERWPL] Mix de test");
            // A list title set by the user is not replaced by the one from the [ERWPL] line.
            Assert.Equal("Liste : Ma liste", named.Title);
        }
    }
}
