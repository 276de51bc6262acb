/*
 * Opens radio streams over HTTP, HTTPS and SHOUTcast's ICY with a request written by hand, so that
 * an "ICY 200 OK" answer is accepted and the body is read without buffering or chunking (HTTP/1.0).
 * Open follows redirects and resolves PLS and M3U playlists to their first stream; an HLS playlist
 * is handed back by address, for ffmpeg. Also decodes and parses the ICY metadata blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace EnregistreurRadio
{
    /// <summary>Either an open response or, for HLS, the playlist's address.</summary>
    public sealed class OpenResult
    {
        public StreamResponse Response;
        public string HlsUrl;
    }

    public sealed class StreamResponse : IDisposable
    {
        internal TcpClient Tcp;
        internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The audio bytes, after the headers.</summary>
        public Stream Body;
        /// <summary>Empty when the server sends none.</summary>
        public string ContentType => Header("Content-Type") ?? "";
        /// <summary>Audio bytes between two ICY metadata blocks; 0 without metadata.</summary>
        public int MetaInt => int.TryParse(Header("icy-metaint"), out int n) ? n : 0;

        /// <summary>Any case; null when absent.</summary>
        public string Header(string name) => Headers.TryGetValue(name, out string v) ? v : null;

        /// <summary>May be called from another thread to break a blocked read.</summary>
        public void Dispose()
        {
            Tcp.Close();
        }
    }

    public static class Net
    {
        public static bool IsHttp(string url) =>
            url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sends "Icy-MetaData: 1" and accepts "HTTP/1.x 2xx" and "ICY 200 OK". Redirects and
        /// playlists are opened in turn with depth + 1, up to 5 hops. An error status throws its
        /// text, such as "HTTP 404 Not Found"; a read stalled 15 s throws an IOException.
        /// </summary>
        public static OpenResult Open(string url, int depth)
        {
            if (depth > 5) throw new IOException("Trop de redirections ou de listes de lecture imbriquées.");
            var u = new Uri(url);
            var r = new StreamResponse { Tcp = new TcpClient(u.DnsSafeHost, u.Port) };
            try
            {
                Stream s = r.Tcp.GetStream();
                s.ReadTimeout = 15000;
                if (u.Scheme == "https")
                {
                    var ssl = new SslStream(s);
                    ssl.AuthenticateAsClient(u.Host);
                    s = ssl;
                }
                byte[] req = Encoding.ASCII.GetBytes("GET " + u.PathAndQuery + " HTTP/1.0\r\nHost: " + u.Authority
                    + "\r\nUser-Agent: EnregistreurRadio/1.0\r\nIcy-MetaData: 1\r\n\r\n");
                s.Write(req, 0, req.Length);
                r.Body = new BufferedStream(s);

                string status = ReadLine(r.Body);
                for (string h; (h = ReadLine(r.Body)).Length > 0; )
                {
                    int i = h.IndexOf(':');
                    if (i > 0) r.Headers[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim();
                }
                string[] st = status.Split(new[] { ' ' }, 3);
                if (st.Length < 2 || !int.TryParse(st[1], out int code)) throw new IOException("Réponse inattendue du serveur : " + status);
                string loc = r.Header("Location");
                if (code >= 300 && code < 400 && loc != null)
                {
                    r.Dispose();
                    return Open(new Uri(u, loc).AbsoluteUri, depth + 1);
                }
                if (code < 200 || code > 299) throw new IOException("HTTP " + code + (st.Length > 2 ? " " + st[2] : ""));

                string ct = r.ContentType.ToLowerInvariant(), path = u.AbsolutePath.ToLowerInvariant();
                if (!ct.Contains("scpls") && !ct.Contains("mpegurl") && !path.EndsWith(".pls") && !path.EndsWith(".m3u") && !path.EndsWith(".m3u8"))
                    return new OpenResult { Response = r };

                // Liste de lecture : lue en entier (1 Mio au plus), puis sa première entrée ouverte.
                var text = new MemoryStream();
                byte[] buf = new byte[8192];
                for (int n; text.Length < 1048576 && (n = r.Body.Read(buf, 0, buf.Length)) > 0; ) text.Write(buf, 0, n);
                r.Dispose();
                string list = DecodeText(text.ToArray());
                if (list.Contains("#EXT-X-")) return new OpenResult { HlsUrl = u.AbsoluteUri };
                foreach (string line in list.Split('\r', '\n'))
                {
                    // PLS: FileN=address, other Key=value lines skipped; M3U: any line but comments.
                    string e = line.Trim();
                    var m = Regex.Match(e, @"^File\d+=(.+)$", RegexOptions.IgnoreCase);
                    if (m.Success) e = m.Groups[1].Value.Trim();
                    else if (e.Length == 0 || e[0] == '#' || e[0] == '[' || Regex.IsMatch(e, @"^\w+=")) continue;
                    return Open(new Uri(u, e).AbsoluteUri, depth + 1);
                }
                throw new IOException("La liste de lecture ne contient aucun flux.");
            }
            catch
            {
                r.Dispose();
                throw;
            }
        }

        /// <summary>One header line without its line break.</summary>
        static string ReadLine(Stream s)
        {
            var b = new MemoryStream();
            for (int c; (c = s.ReadByte()) != '\n'; )
            {
                if (c < 0) throw new IOException("Le serveur a fermé la connexion.");
                if (c != '\r') b.WriteByte((byte)c);
            }
            return DecodeText(b.ToArray());
        }

        /// <summary>UTF-8 when the bytes are valid UTF-8, Windows-1252 otherwise.</summary>
        public static string DecodeText(byte[] bytes)
        {
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { return Encoding.GetEncoding(1252).GetString(bytes); }
        }

        /// <summary>
        /// The value of StreamTitle='…'; in ICY metadata, trimmed; null without one. The value
        /// ends at the quote followed by the next key or by the end, so apostrophes stay in it.
        /// </summary>
        public static string ParseStreamTitle(string raw)
        {
            var m = Regex.Match(raw, @"StreamTitle='(.*?)'(?=;\s*\w+='|;?\s*$)", RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
    }
}
