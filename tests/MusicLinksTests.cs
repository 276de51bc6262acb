/*
 * Music-service links through the program's own code, with the music-service stand-in
 * (stubs/music-server, started here on a free port) and the yt-dlp stand-in: a Spotify short link
 * downloaded as a collection by YtDownload and retagged by ffmpeg, name lines grouped into one
 * collection by YouTubeTab.AddLines, the data each service gives read by Resolve, the links that
 * count as music-service links, and bad links failing their job with a French message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EnregistreurRadio.Stubs;
using Xunit;

namespace EnregistreurRadio.Tests
{
    public class MusicLinksTests
    {
        /// <summary>Starts the stand-in on a free port and points MusicLinks at it.</summary>
        static HttpListener Serve(out string url)
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            url = "http://127.0.0.1:" + port;
            MusicLinks.DeezerApi = MusicLinks.ITunesApi = MusicLinks.SpotifyOpen = url;
            return MusicServer.Start(port);
        }

        static YtDownload Job(string url, string folder)
        {
            TestEnv.InstallYouTubeModule();
            return new YtDownload { Url = url, Folder = folder, Format = YtFormat.Find("mp3"), Bitrate = 128 };
        }

        /// <summary>
        /// Polls every 100 ms for up to 120 s; a timeout fails with the job's last Status as the
        /// message.
        /// </summary>
        static void Wait(YtDownload d)
        {
            for (int i = 0; i < 1200 && !d.Done; i++) Thread.Sleep(100);
            Assert.True(d.Done, d.Status);
        }

        static string Tags(string file)
        {
            // ffprobe, taken from PATH, prints each format tag as a TAG:key=value line; reading
            // its output as UTF-8 keeps accented values intact for the asserts.
            Process p = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format_tags -of default=nw=1 \"" + file + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
            string s = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return s;
        }

        [Fact]
        public void SpotifyShortLinkBecomesTaggedCollection()
        {
            string dir = TestEnv.NewDir(), server;
            using (Serve(out server))
            {
                YtDownload d = Job(server + "/spotify.link/soiree", dir);
                d.Start(null);
                Wait(d);
                Assert.False(d.Failed, d.Status);
                Assert.Equal("Liste : Soirée d'hiver (Spotify, 4 chansons)", d.Title);
                // The list has four songs but three are downloaded: the fourth is named as not
                // found, and the m3u8 is still written for the three.
                Assert.Equal("Terminé — 3/4 chansons + liste « Soirée d'hiver.m3u8 » — introuvable : Nova Sud - Silence radio", d.Status);
                string list = Path.Combine(dir, "Soirée d'hiver");
                string[] names = { "01 - Camille Roux - Papillon.mp3", "02 - Nova Sud - Électrique.mp3", "03 - Les Étoiles Filantes - Marée haute.mp3" };
                // Both sides are sorted ordinally, so the order in which GetFiles returns the
                // files does not matter.
                Assert.Equal(names.Concat(new[] { "Chansons introuvables.txt", "Soirée d'hiver.m3u8" }).OrderBy(n => n, StringComparer.Ordinal),
                    Directory.GetFiles(list).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                // track=2/4 counts all four songs of the list, including the one not found.
                string tags = Tags(Path.Combine(list, names[1]));
                // The embed page gives no album for a list's songs: the list name stands in.
                foreach (string tag in new[] { "title=Électrique", "artist=Nova Sud", "album=Soirée d'hiver", "album_artist=Artistes variés", "track=2/4" })
                    Assert.Contains("TAG:" + tag + "\n", tags);
                Assert.Equal(new[] { "Nova Sud - Silence radio" }, File.ReadAllLines(Path.Combine(list, "Chansons introuvables.txt")));
                string m3u = File.ReadAllText(Path.Combine(list, "Soirée d'hiver.m3u8"));
                // The playlist entry gives 178 seconds and the display name, then the file name
                // relative to the list folder, with CRLF line ends.
                Assert.Contains("#EXTINF:178,Nova Sud - Électrique\r\n" + names[1] + "\r\n", m3u);
            }
        }

        [Fact]
        public void NameLinesWithListNameMakeOneCollection()
        {
            string dir = TestEnv.NewDir();
            TestEnv.InstallYouTubeModule();
            YouTubeTab tab = new YouTubeTab(new Config { YtFolder = dir, YtThumbnail = false }, new NotifyIcon());
            BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
            ((TextBox)typeof(YouTubeTab).GetField("tbPlName", f).GetValue(tab)).Text = "Ma sélection";
            tab.AddLines(new[] { "Camille Roux - Papillon", "Nova Sud - Électrique" }, false);
            YtDownload d = Assert.Single((System.Collections.Generic.List<YtDownload>)typeof(YouTubeTab).GetField("items", f).GetValue(tab));
            // There is no Start call: the job added by AddLines has to run on its own for Wait to
            // pass.
            Wait(d);
            Assert.Equal("Terminé — 2/2 chansons + liste « Ma sélection.m3u8 »", d.Status);
            string tags = Tags(Path.Combine(dir, "Ma sélection", "01 - Camille Roux - Papillon.mp3"));
            foreach (string tag in new[] { "title=Papillon", "artist=Camille Roux", "album=Ma sélection", "track=1/2" })
                Assert.Contains("TAG:" + tag + "\n", tags);
        }

        /// <summary>
        /// collection is Kind|Name|track count, and lastTrack is
        /// Display|Album|AlbumArtist|Number|DurationSec of the collection's last track.
        /// </summary>
        [Theory]
        [InlineData("https://www.deezer.com/fr/album/1001", "album|Ciel d'été|3", "Les Étoiles Filantes - Dernier train|Ciel d'été|Les Étoiles Filantes|3|165")]
        [InlineData("/deezer.page.link/cieldete", "album|Ciel d'été|3", "Les Étoiles Filantes - Dernier train|Ciel d'été|Les Étoiles Filantes|3|165")]
        [InlineData("https://www.deezer.com/track/1001003", "track|Dernier train|1", "Les Étoiles Filantes - Dernier train|Ciel d'été||3|165")]
        [InlineData("https://music.apple.com/fr/album/saisons/2002?i=2002002", "track|L'hiver à Lyon|1", "Camille Roux - L'hiver à Lyon|Saisons|Camille Roux|2|242")]
        [InlineData("https://music.apple.com/fr/album/saisons/2002", "album|Saisons|1", "Camille Roux - L'hiver à Lyon|Saisons|Camille Roux|2|242")]
        [InlineData("https://open.spotify.com/intl-fr/track/5PapillonRoux01?si=x", "track|Papillon|1", "Camille Roux - Papillon|||0|201")]
        public void ResolveReadsEachServiceData(string link, string collection, string lastTrack)
        {
            string server;
            using (Serve(out server))
            {
                MusicCollection mc = MusicLinks.Resolve(link.StartsWith("/") ? server + link : link);
                TrackRef t = mc.Tracks.Last();
                Assert.Equal(collection, mc.Kind + "|" + mc.Name + "|" + mc.Tracks.Count);
                Assert.Equal(lastTrack, string.Join("|", t.Display, t.Album, t.AlbumArtist, t.Number, t.DurationSec));
            }
        }

        [Theory]
        [InlineData("https://open.spotify.com/playlist/37i9erwSoiree01", true)]
        [InlineData("https://spotify.link/AbCdEf", true)]
        [InlineData("https://deezer.page.link/AbCdEf", true)]
        [InlineData("https://link.deezer.com/s/AbCdEf", true)]
        [InlineData("https://music.apple.com/fr/album/saisons/2002", true)]
        [InlineData("https://soundcloud.com/nova-sud/electrique", false)]
        [InlineData("https://music.youtube.com/watch?v=abcdefghijk", false)]
        public void MusicServiceLinks(string link, bool music)
        {
            // Decided from the link alone, with no server started; the SoundCloud and YouTube
            // Music links are not counted.
            Assert.Equal(music, MusicLinks.IsMusicService(link));
        }

        [Theory]
        [InlineData("https://www.deezer.com/fr/album/999", "Deezer")]
        [InlineData("/deezer.page.link/inconnu", "Deezer")]
        [InlineData("https://open.spotify.com/album/Inconnu0000", "Spotify")]
        [InlineData("https://music.apple.com/fr/album/inconnu/77", "Apple Music")]
        public void BadLinkFailsItsJob(string link, string service)
        {
            string server;
            using (Serve(out server))
            {
                YtDownload d = Job(link.StartsWith("/") ? server + link : link, TestEnv.NewDir());
                d.Start(null);
                Wait(d);
                Assert.True(d.Failed);
                Assert.Equal("Erreur : impossible de lire ce lien " + service + " (lien invalide, privé ou service injoignable).", d.Status);
            }
        }
    }
}
