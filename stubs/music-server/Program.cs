/*
 * Stand-in for the music services' public data, used to try and test MusicLinks here without the
 * network. A small HttpListener server on 127.0.0.1 answers, from its own music.json, the calls
 * MusicLinks makes: Deezer's API (/album/ID, /playlist/ID, /track/ID), Apple's iTunes lookup
 * (/lookup?id=ID&entity=song) and Spotify's embed page (/embed/KIND/ID, whose data is JSON in a
 * script). The short links listed in music.json get a redirect.
 * Start: music-server.exe [port] (8091 by default), then point MusicLinks.DeezerApi, ITunesApi and
 * SpotifyOpen at http://127.0.0.1:PORT. Tests call MusicServer.Start(port) and stop it with Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EnregistreurRadio.Stubs
{
    public static class MusicServer
    {
        public class Song
        {
            public string Artist, Title, Album;
            public int Number, Duration;
        }

        public class Item
        {
            public string Service, Kind, Id, Name, Owner;
            public List<string> Songs;
        }

        public class Data
        {
            public Dictionary<string, Song> Songs;
            public List<Item> Items;
            public Dictionary<string, string> Links;
        }

        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static readonly Data data = json.Deserialize<Data>(new System.IO.StreamReader(
            Assembly.GetExecutingAssembly().GetManifestResourceStream("music.json"), Encoding.UTF8).ReadToEnd());

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8091;
            Start(port);
            Console.WriteLine("Services de musique de remplacement sur http://127.0.0.1:" + port + " (Ctrl+C pour arrêter)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Démarre le serveur ; Close() l'arrête.</summary>
        public static HttpListener Start(int port)
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(delegate ()
            {
                try
                {
                    while (l.IsListening)
                    {
                        HttpListenerContext c = l.GetContext();
                        try { Handle(c); } catch { }
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return l;
        }

        static void Handle(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath, to;
            string[] p = path.Trim('/').Split('/');
            if (data.Links.TryGetValue(path, out to)) { c.Response.Redirect(to); return; }
            string type = "application/json", text;
            // The entity parameter is ignored here: an album id always lists the album and then
            // its songs, and a track id its one song, while iTunes uses entity to choose which
            // related items to add.
            if (path == "/lookup") text = json.Serialize(Apple(c.Request.QueryString["id"]));
            else if (p.Length == 3 && p[0] == "embed" && Find("spotify", p[1], p[2]) != null)
            {
                type = "text/html";
                // The page carries only the __NEXT_DATA__ script with a reduced entity, unlike
                // Spotify's embed page, which also holds the player's markup and scripts.
                text = "<!DOCTYPE html><html><head><title>Spotify</title></head><body><script id=\"__NEXT_DATA__\" type=\"application/json\">"
                    + json.Serialize(new { props = new { pageProps = new { state = new { data = new { entity = Spotify(Find("spotify", p[1], p[2])) } } } } })
                    + "</script></body></html>";
            }
            else if (p.Length == 2 && p[0] != "embed") text = json.Serialize(Deezer(Find("deezer", p[0], p[1])));
            else { c.Response.StatusCode = 404; return; }
            byte[] b = Encoding.UTF8.GetBytes(text);
            c.Response.ContentType = type + "; charset=utf-8";
            c.Response.OutputStream.Write(b, 0, b.Length);
        }

        static Item Find(string service, string kind, string id)
        {
            return data.Items.FirstOrDefault(delegate (Item i) { return i.Service == service && i.Kind == kind && i.Id == id; });
        }

        static IEnumerable<Song> Songs(Item i)
        {
            return i == null ? new Song[0] : i.Songs.Select(delegate (string k) { return data.Songs[k]; });
        }

        static object Deezer(Item i)
        {
            if (i == null) return new { error = new { type = "DataException", message = "no data", code = 800 } };
            var tracks = new
            {
                data = Songs(i).Select(delegate (Song s)
                {
                    return new { title = s.Title, duration = s.Duration, track_position = s.Number, artist = new { name = s.Artist }, album = new { title = s.Album } };
                }).ToList()
            };
            if (i.Kind == "album") return new { title = i.Name, artist = new { name = i.Owner }, nb_tracks = i.Songs.Count, tracks };
            if (i.Kind == "playlist") return new { title = i.Name, creator = new { name = i.Owner }, nb_tracks = i.Songs.Count, tracks };
            // A track answers with the same few fields as an album's track entry, whereas Deezer's
            // /track object also carries ids, links and more.
            return tracks.data[0];
        }

        static object Spotify(Item i)
        {
            Song s = Songs(i).First();
            if (i.Kind == "track")
                return new { type = "track", name = s.Title, title = s.Title, artists = new[] { new { name = s.Artist } }, duration = s.Duration * 1000 };
            return new
            {
                type = i.Kind, name = i.Name, title = i.Name, subtitle = i.Owner,
                trackList = Songs(i).Select(delegate (Song t) { return new { title = t.Title, subtitle = t.Artist, duration = t.Duration * 1000 }; }).ToList()
            };
        }

        static object Apple(string id)
        {
            Item album = Find("apple", "album", id);
            List<object> res = new List<object>();
            if (album != null) res.Add(new { wrapperType = "collection", collectionType = "Album", collectionName = album.Name, artistName = album.Owner, trackCount = album.Songs.Count });
            foreach (Song s in Songs(album ?? Find("apple", "track", id)))
                res.Add(new { wrapperType = "track", kind = "song", artistName = s.Artist, collectionName = s.Album, trackName = s.Title, trackNumber = s.Number, trackTimeMillis = s.Duration * 1000 });
            return new { resultCount = res.Count, results = res };
        }
    }
}
