/*
 * Reads the songs behind a Spotify, Deezer or Apple Music link from the public data each service
 * gives without sign-in: Deezer's API (album, playlist, track), Apple's iTunes lookup and the JSON
 * carried by Spotify's embed page. Resolve turns it into a MusicCollection of TrackRef entries,
 * which YtDownload then looks for on YouTube. A short link is followed through its redirects until
 * the address names an album, a list or a song. The base addresses are public fields so that a try
 * or a test can point them at a local stand-in. Any failure becomes one French message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EnregistreurRadio
{
    /// <summary>Une chanson lue sur un service de musique ou tapée « Artiste - Titre ».</summary>
    public class TrackRef
    {
        public string Artist = "";
        public string Title = "";
        public string Album = "";
        public string AlbumArtist = "";
        public int Number;
        public int DurationSec;   // 0 = inconnue
        public string Display { get { return Artist.Length > 0 ? Artist + " - " + Title : Title; } }
    }

    public class MusicCollection
    {
        public string Name = "";
        public string Kind = "";     // "album", "playlist" ou "track"
        public string Source = "";   // Spotify, Deezer, Apple Music
        public List<TrackRef> Tracks = new List<TrackRef>();
        public bool IsCollection { get { return Kind != "track"; } }
    }

    public static class MusicLinks
    {
        public static string DeezerApi = "https://api.deezer.com";
        public static string ITunesApi = "https://itunes.apple.com";
        public static string SpotifyOpen = "https://open.spotify.com";

        public static bool IsSpotify(string u) { return Has(u, "open.spotify.com/", "spotify.link/", "spotify.app.link/"); }
        public static bool IsDeezer(string u) { return Has(u, "deezer.com/", "deezer.page.link/"); }
        public static bool IsApple(string u) { return Has(u, "music.apple.com/", "itunes.apple.com/"); }
        public static bool IsMusicService(string u) { return IsSpotify(u) || IsDeezer(u) || IsApple(u); }

        static bool Has(string u, params string[] hosts)
        {
            return hosts.Any(delegate (string h) { return u.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0; });
        }

        /// <summary>Lit les chansons du lien ; lève une exception au message en français si le lien est illisible.</summary>
        public static MusicCollection Resolve(string url)
        {
            string src = IsSpotify(url) ? "Spotify" : IsDeezer(url) ? "Deezer" : "Apple Music";
            try
            {
                MusicCollection mc = src == "Spotify" ? Spotify(url) : src == "Deezer" ? Deezer(url) : Apple(url);
                mc.Source = src;
                // A service's error answer leaves no song or songs without a title.
                if (mc.Tracks.Count > 0 && mc.Tracks.All(delegate (TrackRef t) { return t.Title.Length > 0; })) return mc;
            }
            catch { }
            throw new Exception("impossible de lire ce lien " + src + " (lien invalide, privé ou service injoignable).");
        }

        static MusicCollection Deezer(string url)
        {
            Match m = Id(url, @"(album|playlist|track)/(\d+)");
            string kind = m.Groups[1].Value;
            object o = Json(Text(DeezerApi + "/" + kind + "/" + m.Groups[2].Value));
            bool album = kind == "album";
            IEnumerable<object> items = kind == "track" ? new[] { o } : List(o, "tracks", "data");
            return new MusicCollection
            {
                Name = Str(o, "title"), Kind = kind,
                Tracks = items.Select(delegate (object t, int i)
                {
                    return new TrackRef
                    {
                        Title = Str(t, "title"), Artist = Str(t, "artist", "name"),
                        Album = album ? Str(o, "title") : Str(t, "album", "title"),
                        AlbumArtist = album ? Str(o, "artist", "name") : "",
                        Number = album ? i + 1 : Num(t, "track_position"), DurationSec = Num(t, "duration")
                    };
                }).ToList()
            };
        }

        static MusicCollection Apple(string url)
        {
            // .../album/nom/123?i=456 is song 456 of album 123; .../song/nom/456 is a song.
            Match m = Id(url, @"/(album|song)/(?:[^/?#]*/)?(?:id)?(\d+)(?:\?(?:.*&)?i=(\d+))?");
            bool song = m.Groups[1].Value == "song" || m.Groups[3].Success;
            Match cc = Regex.Match(url, @"apple\.com/([a-z]{2})/");
            List<object> res = List(Json(Text(ITunesApi + "/lookup?id=" + m.Groups[m.Groups[3].Success ? 3 : 2].Value
                + "&entity=song" + (cc.Success ? "&country=" + cc.Groups[1].Value : ""))), "results").ToList();
            List<TrackRef> tracks = res.Where(delegate (object t) { return Str(t, "wrapperType") == "track"; }).Select(delegate (object t)
            {
                string aa = Str(t, "collectionArtistName");
                return new TrackRef
                {
                    Title = Str(t, "trackName"), Artist = Str(t, "artistName"), Album = Str(t, "collectionName"),
                    AlbumArtist = aa.Length > 0 ? aa : Str(t, "artistName"),
                    Number = Num(t, "trackNumber"), DurationSec = (Num(t, "trackTimeMillis") + 500) / 1000
                };
            }).ToList();
            return new MusicCollection
            {
                Name = Str(res[0], song ? "trackName" : "collectionName"), Kind = song ? "track" : "album", Tracks = tracks
            };
        }

        static MusicCollection Spotify(string url)
        {
            Match m = Id(url, @"(album|playlist|track)[/:]([A-Za-z0-9]+)");
            string kind = m.Groups[1].Value;
            string html = Text(SpotifyOpen + "/embed/" + kind + "/" + m.Groups[2].Value);
            object e = Get(Json(Regex.Match(html, "<script id=\"__NEXT_DATA__\"[^>]*>(.*?)</script>", RegexOptions.Singleline).Groups[1].Value),
                "props", "pageProps", "state", "data", "entity");
            bool album = kind == "album";
            IEnumerable<object> items = kind == "track" ? new[] { e } : List(e, "trackList");
            return new MusicCollection
            {
                Name = Str(e, "name"), Kind = kind,
                Tracks = items.Select(delegate (object t, int i)
                {
                    // A list's songs carry their artists in "subtitle", a single song in "artists".
                    string artist = kind == "track" ? string.Join(", ", List(t, "artists").Select(delegate (object a) { return Str(a, "name"); }))
                        : Str(t, "subtitle").Replace('\u00a0', ' ');
                    return new TrackRef
                    {
                        Title = Str(t, "title"), Artist = artist,
                        Album = album ? Str(e, "name") : "", AlbumArtist = album ? Str(e, "subtitle") : "",
                        Number = album ? i + 1 : 0, DurationSec = (Num(t, "duration") + 500) / 1000
                    };
                }).ToList()
            };
        }

        /// <summary>Cherche le motif dans l'adresse, en suivant les redirections d'un lien court.</summary>
        static Match Id(string url, string pattern)
        {
            Match m = Regex.Match(url, pattern);
            for (int i = 0; i < 5 && !m.Success; i++)
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
                rq.AllowAutoRedirect = false;
                using (WebResponse r = rq.GetResponse()) url = r.Headers["Location"] ?? "";
                m = Regex.Match(url, pattern);
            }
            return m.Success ? m : throw new InvalidDataException();
        }

        static string Text(string url)
        {
            using (WebClient w = new WebClient { Encoding = Encoding.UTF8 }) return w.DownloadString(url);
        }

        static object Json(string s) { return new JavaScriptSerializer().DeserializeObject(s); }

        static object Get(object o, params string[] path)
        {
            foreach (string k in path)
            {
                IDictionary<string, object> d = o as IDictionary<string, object>;
                if (d == null || !d.TryGetValue(k, out o)) return null;
            }
            return o;
        }

        static string Str(object o, params string[] path) { return Convert.ToString(Get(o, path)) ?? ""; }
        static int Num(object o, params string[] path) { return Convert.ToInt32(Get(o, path) ?? 0); }
        static IEnumerable<object> List(object o, params string[] path) { return (Get(o, path) as IEnumerable ?? new object[0]).Cast<object>(); }
    }
}
