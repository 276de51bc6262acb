/*
 * Radio streams through the program's own code: a local ICY station served from a TcpListener
 * (MP3 made by ffmpeg from a sine, with icy-metaint blocks carrying titles), recorded by Recording
 * as is and split by title, or transcoded; the stream test on it, through a PLS, an M3U and a
 * redirect; an HLS stream written by ffmpeg and handed to ffmpeg; failed connections; and the
 * rules of the ICY metadata text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EnregistreurRadio.Tests
{
    /// <summary>
    /// Each test starts its own loopback server on a port the system picks, so no test depends on a
    /// fixed port, and the assembly attribute in TestEnv runs the tests one at a time.
    /// </summary>
    public class RadioTests
    {
        /// <summary>A local HTTP server: each request's path and stream go to handle, on its own thread.</summary>
        sealed class Server : IDisposable
        {
            /// <summary>
            /// Port 0 makes the system choose a free port. The constructor reads the chosen port
            /// from LocalEndpoint after Start.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly string Url;

            /// <summary>
            /// handle receives the second word of the request line as the path, and the raw network
            /// stream after the header block. It must write the whole response itself, status line
            /// and headers included.
            /// </summary>
            public Server(Action<string, Stream> handle)
            {
                // With port 0, the real port is only bound at Start, so Start must come before Url
                // is built from LocalEndpoint.
                listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                // The accept loop runs on a background thread so it never keeps the test process
                // alive. Dispose stops the listener, AcceptTcpClient then throws, and the outer
                // catch ends the loop.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var c = listener.AcceptTcpClient();
                            // A thread per client lets a connection that is held open (Icy with
                            // hold) run alongside later requests, such as the redirect, then the
                            // playlist, then the stream in the playlist test.
                            new Thread(() =>
                            {
                                // Disposing the client closes the connection once handle returns
                                // or throws. A station that is not held signals the end of its
                                // stream this way.
                                using (c)
                                    try
                                    {
                                        var s = c.GetStream();
                                        // A client that never closes cannot block a handler for
                                        // more than 10 s: the read throws, and the empty catch
                                        // swallows it.
                                        s.ReadTimeout = 10000;
                                        // handle reads and writes s directly, not through this
                                        // reader. Any bytes the reader buffered after the headers
                                        // would never reach handle, and a request with no body
                                        // leaves none.
                                        var r = new StreamReader(s);
                                        // For "GET /stream HTTP/1.1", index 1 is "/stream". A
                                        // query string would stay part of the path.
                                        string path = r.ReadLine().Split(' ')[1];
                                        // Skips the headers up to the blank line. If the stream
                                        // ends first, ReadLine gives null, null?.Length > 0 is
                                        // false, and the loop stops as well.
                                        while (r.ReadLine()?.Length > 0) { }
                                        handle(path, s);
                                    }
                                    catch { }
                            }) { IsBackground = true }.Start();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Stopping the listener refuses later connections, which the failed-connection test
            /// relies on, and ends the accept loop. Client threads already running carry on.
            /// </summary>
            public void Dispose() => listener.Stop();
        }

        /// <summary>
        /// Writes the text as UTF-8 with no length prefix. The caller writes any Content-Length
        /// header itself.
        /// </summary>
        static void Send(Stream s, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Lazy runs ffmpeg only once per test run, and every Icy call then shares the same bytes.
        /// </summary>
        static readonly Lazy<byte[]> Mp3 = new Lazy<byte[]>(() =>
        {
            // Encodes five seconds of a 440 Hz stereo sine as MP3 at 128 kb/s. The Xing frame and
            // ID3v2 tag are turned off, so any ID3 tag found in a recorded file was written by
            // Recording.
            var p = FFmpeg.Start("-hide_banner -loglevel error -f lavfi -i sine=frequency=440:duration=5 -ac 2 -c:a libmp3lame -b:a 128k -write_xing 0 -id3v2_version 0 -f mp3 pipe:1", false, true);
            var ms = new MemoryStream();
            // The output is read to its end before WaitForExit, so ffmpeg cannot block on a full
            // pipe.
            p.StandardOutput.BaseStream.CopyTo(ms);
            p.WaitForExit();
            byte[] b = ms.ToArray();
            // Truncates to whole 8192-byte blocks so Icy writes only full blocks. About 80000
            // bytes (5 s at 128 kb/s) become 9 blocks, 73728 bytes.
            Array.Resize(ref b, b.Length / 8192 * 8192);
            return b;
        });

        /// <summary>
        /// An ICY station: 8192 audio bytes per block, the title "A - B" in the first metadata
        /// block and "C - D" in the fifth, empty blocks between. Then the connection is held until
        /// the client leaves (hold) or closed.
        /// </summary>
        static void Icy(Stream s, bool hold, EventWaitHandle sent = null)
        {
            // Sends an ICY status line rather than HTTP. icy-metaint 8192 announces a metadata
            // block after every 8192 audio bytes. The stream test expects icy-name and icy-br back
            // as "Test FM" and 128 kb/s.
            Send(s, "ICY 200 OK\r\nicy-name: Test FM\r\nicy-br: 128\r\ncontent-type: audio/mpeg\r\nicy-metaint: 8192\r\n\r\n");
            byte[] mp3 = Mp3.Value;
            for (int blk = 0; blk * 8192 < mp3.Length; blk++)
            {
                s.Write(mp3, blk * 8192, 8192);
                // Each metadata block follows its audio block. "C - D" therefore arrives only
                // after blocks 0 to 4, which is why the split test expects five blocks in the
                // first file.
                string t = blk == 0 ? "StreamTitle='A - B';" : blk == 4 ? "StreamTitle='C - D';StreamUrl='';" : "";
                // Pads the text with zeros up to a multiple of 16. "StreamTitle='A - B';" has 20
                // characters, giving 32 bytes and a length byte of 2. The empty text gives 0 bytes
                // and a length byte of 0. The titles are ASCII, so characters and bytes count the
                // same.
                byte[] m = new byte[(t.Length + 15) / 16 * 16];
                Encoding.UTF8.GetBytes(t, 0, t.Length, m, 0);
                s.WriteByte((byte)(m.Length / 16));
                s.Write(m, 0, m.Length);
            }
            // Set only after every block is out, so the transcoding test knows the whole stream
            // was sent.
            sent?.Set();
            // Waits until the client closes (ReadByte returns -1) or the 10 s read timeout throws.
            // Either way the handler returns and the connection closes.
            if (hold) s.ReadByte();
        }

        /// <summary>
        /// Every test here records with title splitting on. The tests then call Join to wait for
        /// the recording to end.
        /// </summary>
        static Recording Record(string url, string folder, string formatId, DateTime? deadline = null)
        {
            var r = new Recording { StationName = "Radio \"Test\"", Url = url, OutputFolder = folder, Format = AudioFormat.Find(formatId), Bitrate = 128, SplitByTitle = true, Deadline = deadline };
            r.Start();
            return r;
        }

        /// <summary>What ffmpeg says of a file's input.</summary>
        static string Info(string file) => FFmpeg.Start("-hide_banner -nostdin -i " + FFmpeg.Quote(file), false, false).StandardError.ReadToEnd();

        /// <summary>
        /// The server closes right after the last block, so the recording ends with an error status
        /// rather than "Terminé".
        /// </summary>
        [Fact]
        public void OriginalSplitByTitleGivesOneTaggedMp3PerTitle()
        {
            // The handler ignores the path, so any URL on this server gets the station.
            using (var srv = new Server((p, s) => Icy(s, false)))
            {
                var r = Record(srv.Url + "/stream", TestEnv.NewDir(), "original");
                Assert.True(r.Join(15000));
                // Server closed, AutoReconnect off: the recording ends on that error.
                Assert.Equal("Erreur : Le serveur a fermé la connexion.", r.Status);
                // Two titles in the stream give two files, each named after its own title.
                Assert.Equal(2, r.Files.Count);
                Assert.EndsWith(" - A - B.mp3", r.Files[0]);
                Assert.EndsWith(" - C - D.mp3", r.Files[1]);
                foreach (var f in r.Files)
                {
                    // The source MP3 has no ID3 tag (see Mp3), so these three bytes show that
                    // Recording tagged the file.
                    Assert.Equal("ID3", Encoding.ASCII.GetString(File.ReadAllBytes(f), 0, 3));
                    // Info gives ffmpeg an input and no output, so ffmpeg only describes the input
                    // on its error output, where the codec line appears.
                    Assert.Contains("Audio: mp3", Info(f));
                }
                // The audio buffered before the first title lands in the first file: 5 blocks and a tag.
                Assert.InRange(new FileInfo(r.Files[0]).Length, 5 * 8192, 5 * 8192 + 1000);
            }
        }

        /// <summary>
        /// The station holds the connection after the audio, so only Stop can end this recording.
        /// </summary>
        [Fact]
        public void TranscodedRecordingStopsOnDemandAndGivesAReadableFile()
        {
            // A ManualResetEvent stays set once signalled, so WaitOne succeeds even if Icy
            // finished before the wait began.
            var sent = new ManualResetEvent(false);
            using (var srv = new Server((p, s) => Icy(s, true, sent)))
            {
                // Quotes, an apostrophe, a backslash before a dollar and two backslashes go through FFmpeg.Quote.
                string folder = Path.Combine(TestEnv.NewDir(), "l'été \"x\" \\$HOME a\\\\b");
                // The m4a format makes Recording transcode with ffmpeg and pass it this awkward
                // folder path.
                var r = Record(srv.Url + "/stream", folder, "m4a");
                Assert.True(sent.WaitOne(10000));
                // Gives the recording a second to take in the sent data before it is stopped.
                Thread.Sleep(1000);
                r.Stop();
                // The read would block 15 s: Stop must break it through the response.
                Assert.True(r.Join(8000));
                Assert.Equal("Arrêté", r.Status);
                // Splitting by title still yields two files when the audio is transcoded.
                Assert.Equal(2, r.Files.Count);
                Assert.All(r.Files, f => Assert.StartsWith(folder, f));
                Assert.All(r.Files, f => Assert.EndsWith(".m4a", f));
                // The second file's tags come from "C - D", and the pattern expects C as its
                // artist.
                string info = Info(r.Files[1]);
                Assert.Contains("Audio: aac", info);
                Assert.Matches(@"artist\s+: C\s", info);
            }
        }

        /// <summary>
        /// Every path leads to the same ICY station: /moved redirects to /list.pls, whose File1
        /// entry points to /stream. The M3U's relative "stream" entry, resolved against /list.m3u,
        /// also gives /stream.
        /// </summary>
        [Theory]
        [InlineData("/stream")]
        [InlineData("/list.pls")]
        [InlineData("/list.m3u")]
        [InlineData("/moved")]
        public void StreamTestShowsStationThroughPlaylistsAndRedirects(string path)
        {
            // The handler captures url, which is set only once the server's port is known. It is
            // used only when the PLS is requested, and that happens after the assignment.
            string url = null;
            using (var srv = new Server((p, s) =>
            {
                // The Location header is relative, so the client has to resolve it against the
                // request URL.
                if (p == "/moved") Send(s, "HTTP/1.1 302 Found\r\nLocation: /list.pls\r\n\r\n");
                else if (p == "/list.pls") Send(s, "HTTP/1.1 200 OK\r\nContent-Type: audio/x-scpls\r\n\r\n[playlist]\r\nNumberOfEntries=1\r\nFile1=" + url + "/stream\r\nTitle1=Test\r\nLength1=-1\r\n");
                else if (p == "/list.m3u") Send(s, "HTTP/1.0 200 OK\r\n\r\n#EXTM3U\n#EXTINF:-1,Test\nstream\n");
                else Icy(s, true);
            }))
            {
                url = srv.Url;
                var res = StreamTester.Test(url + path);
                Assert.Equal("Test FM", res.Name);
                // "En ondes : A - B" means the stream test read at least the first metadata block,
                // not only the headers.
                Assert.Equal("✔ Flux accessible.  Station : Test FM  ·  Type : audio/mpeg  ·  Débit : 128 kb/s  ·  En ondes : A - B", res.Summary);
            }
        }

        /// <summary>
        /// Case (12, 4, 1): a 12 s stream is cut at the 4 s deadline into one file. Case (2, 6, 2):
        /// a 2 s stream ends before the 6 s deadline and is reconnected, giving a second file.
        /// </summary>
        [Theory]
        [InlineData(12, 4, 1)]
        // A stream that ends well before the deadline is reconnected.
        [InlineData(2, 6, 2)]
        public void HlsIsHandedToFfmpegAndStopsAtTheDeadline(int seconds, int deadline, int files)
        {
            string dir = TestEnv.NewDir();
            // ffmpeg writes index.m3u8 and 2 s segments into dir. hls_list_size 0 keeps every
            // segment listed, and WaitForExit ensures all the files exist before the server
            // starts.
            FFmpeg.Start("-hide_banner -loglevel error -f lavfi -i sine=duration=" + seconds + " -c:a aac -b:a 64k -f hls -hls_time 2 -hls_list_size 0 "
                + FFmpeg.Quote(Path.Combine(dir, "index.m3u8")), false, false).WaitForExit();
            using (var srv = new Server((p, s) =>
            {
                // The request path maps straight to a file in dir. A missing file throws, the
                // Server's catch swallows it, and the connection closes with no response.
                byte[] b = File.ReadAllBytes(Path.Combine(dir, p.TrimStart('/')));
                // Content-Length marks where each body ends. The playlist gets the HLS content
                // type and the segments the MPEG-TS one.
                Send(s, "HTTP/1.1 200 OK\r\nContent-Type: " + (p.EndsWith(".m3u8") ? "application/vnd.apple.mpegurl" : "video/mp2t") + "\r\nContent-Length: " + b.Length + "\r\n\r\n");
                s.Write(b, 0, b.Length);
            }))
            {
                // The deadline is counted from now, so the time ffmpeg took to build the segments
                // does not eat into it.
                var r = Record(srv.Url + "/index.m3u8", TestEnv.NewDir(), "original", DateTime.Now.AddSeconds(deadline));
                r.AutoReconnect = true;
                Assert.True(r.Join(15000));
                // Reaching the deadline ends the recording as "Terminé", not with an error.
                Assert.Equal("Terminé", r.Status);
                Assert.Equal(files, r.Files.Count);
                Assert.EndsWith(".aac", r.Files[0]);
                string info = Info(r.Files[0]);
                Assert.Contains("Audio: aac", info);
                // Takes the seconds field of ffmpeg's Duration line. The 1 to 5 s range covers
                // both cases: about 4 s cut at the deadline, or the 2 s stream.
                var d = System.Text.RegularExpressions.Regex.Match(info, @"Duration: 00:00:(\d+)");
                Assert.InRange(int.Parse(d.Groups[1].Value), 1, 5);
            }
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("/missing", "Erreur : HTTP 404 Not Found")]
        [InlineData("/loop", "Erreur : Trop de redirections ou de listes de lecture imbriquées.")]
        public void FailedConnectionWithoutReconnectFailsWithItsError(string path, string status)
        {
            // /loop redirects to itself until the client gives up. Every other path gets a 404.
            using (var srv = new Server((p, s) => Send(s, p == "/loop" ? "HTTP/1.1 301 Moved\r\nLocation: /loop\r\n\r\n" : "HTTP/1.1 404 Not Found\r\n\r\n")))
            {
                // Url is a plain string, so it can still be used after Dispose, and connecting to
                // the freed port is then refused.
                string url = srv.Url + path;
                // No path: the server is gone and the connection refused.
                if (path == null) srv.Dispose();
                var r = Record(url, TestEnv.NewDir(), "mp3");
                Assert.True(r.Join(10000));
                // The failure comes before any audio, so no file is created.
                Assert.True(r.Failed);
                Assert.Empty(r.Files);
                if (status != null) Assert.Equal(status, r.Status);
                else Assert.StartsWith("Erreur : ", r.Status);
            }
        }

        /// <summary>
        /// The title ends at the quote followed by a semicolon, or at the last quote, not at the
        /// first apostrophe. Metadata without StreamTitle gives null.
        /// </summary>
        [Theory]
        [InlineData("StreamTitle='A - B';", "A - B")]
        [InlineData("StreamTitle='L'Artiste - C'est la vie';StreamUrl='http://x/';", "L'Artiste - C'est la vie")]
        [InlineData("StreamTitle='Rock 'n' Roll'", "Rock 'n' Roll")]
        [InlineData("StreamUrl='http://x/';", null)]
        public void ParseStreamTitleKeepsApostrophes(string raw, string title)
        {
            Assert.Equal(title, Net.ParseStreamTitle(raw));
        }

        [Theory]
        [InlineData(new byte[] { 0x43, 0x61, 0x66, 0xC3, 0xA9 }, "Café")]
        [InlineData(new byte[] { 0x43, 0x61, 0x66, 0xE9, 0x20, 0x80 }, "Café €")]
        public void DecodeTextIsUtf8ElseWindows1252(byte[] bytes, string text)
        {
            Assert.Equal(text, Net.DecodeText(bytes));
        }
    }
}
