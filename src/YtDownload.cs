/*
 * Downloads audio by running yt-dlp as a child process, either straight from a video or playlist
 * URL or, for music-service links, by searching each listed song and downloading the best match.
 * Start runs Run on a background thread; Run first resolves music links into Tracks, then hands
 * off to RunTracks or RunUrl, and both build their arguments from CommonArgs and run them through
 * RunProcess. Every line of yt-dlp output is parsed by OnLine into volatile progress fields
 * (Status, Percent, Size, Speed, Item) that another thread can poll. Files and the private tracks
 * list are written by the output-reading threads under a lock on Files, and WriteM3u reads them
 * once the process has ended. Cancel sets Canceled and kills the current process tree, and each
 * loop checks that flag between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EnregistreurRadio
{
    /// <summary>
    /// Télécharge l'audio d'une vidéo ou d'une liste YouTube avec yt-dlp,
    /// converti au format choisi via ffmpeg.
    /// </summary>
    public sealed class YtDownload
    {
        public string Url;
        public string Folder;
        public YtFormat Format;
        public int Bitrate;             // kbps
        public bool Playlist;
        public bool Thumbnail;
        public string PlaylistName = "";   // nom du dossier de la liste (vide = titre YouTube)
        public bool MakeM3u = true;        // crée un fichier .m3u8 de la liste
        /// <summary>
        /// Stays empty unless WriteM3u actually wrote a file, and the final status messages test
        /// its length to decide whether to mention the playlist.
        /// </summary>
        public volatile string M3uPath = ""; // fichier créé, rempli par le thread
        /// <summary>
        /// Holds the playlist index used for ordering, the duration in seconds or -1 when unknown,
        /// the full path and the title. OnLine fills it in URL mode and RunTracks fills it in
        /// collection mode; it is always accessed under lock (Files).
        /// </summary>
        private readonly List<Tuple<int, int, string, string>> tracks
            = new List<Tuple<int, int, string, string>>(); // index, durée, fichier, titre YouTube — pour le .m3u8
        public volatile string Title = "";
        public volatile string PlaylistTitle = "";
        public volatile string Status = "En attente";
        public volatile string Size = "";
        public volatile string Speed = "";
        public volatile string Item = "";   // " (3/12)" pendant une liste
        /// <summary>
        /// Overall progress from 0 to 100. In collection mode it spans all songs, not just the
        /// current one.
        /// </summary>
        public volatile int Percent;
        public volatile bool Running;
        public volatile bool Done;
        public volatile bool Failed;
        public volatile bool Canceled;
        public volatile bool Started;       // vrai si le téléchargement a été lancé

        /// <summary>
        /// Last process started by RunProcess; Cancel reads it to know what to kill.
        /// </summary>
        private Process proc;
        /// <summary>
        /// Also serves as the lock object that guards the private tracks list.
        /// </summary>
        public readonly List<string> Files = new List<string>();
        /// <summary>
        /// Text of the most recent "ERROR:" line; Friendly turns it into a user message.
        /// </summary>
        private string lastError = "";
        public string CollectionName = "";

        // ---- Collection de morceaux (liste Spotify / Deezer / Apple) ----
        public List<TrackRef> Tracks;     // non nul : ce téléchargement porte sur une collection
        public bool IsCollection;         // plusieurs morceaux (album, liste) vs un seul morceau
        /// <summary>
        /// Set by RunTracks so that OnLine only records the reported file path and computes Percent
        /// across all songs.
        /// </summary>
        private bool tracksMode;
        /// <summary>
        /// Path reported by the latest [ERWFILE] line in collection mode. FindOnYouTube resets it
        /// before each search so a path from an earlier search cannot count as a match.
        /// </summary>
        private string lastFile;
        /// <summary>
        /// Zero-based index of the song being fetched, used together with trackCount to compute the
        /// overall percentage.
        /// </summary>
        private int trackIndex;
        private int trackCount;
        public volatile string Found = "";   // « 3/12 » chansons trouvées sur YouTube

        /// <summary>Vérifie les dépendances si besoin, lance le téléchargement en arrière-plan.</summary>
        public void Start(Action<YtDownload> finished)
        {
            // Started is set before the thread exists so that Cancel knows it has to kill a
            // process rather than just mark the job as cancelled.
            Started = true;
            Running = true;
            new Thread(delegate ()
            {
                try
                {
                    // Any exception thrown inside Run, such as a bad music link or a missing
                    // ffmpeg, becomes Failed with its message shown in Status.
                    Run();
                }
                catch (Exception ex)
                {
                    Failed = true;
                    Status = "Erreur : " + ex.Message;
                }
                finally
                {
                    Running = false;
                    Done = true;
                    // The callback runs on the background thread, after Done has already been set.
                    if (finished != null) finished(this);
                }
            }) { IsBackground = true, Name = "YouTube" }.Start();
        }

        /// <summary>Arrête le téléchargement en cours. Si rien n'a commencé,
        /// le marque seulement comme annulé.</summary>
        public void Cancel()
        {
            // Canceled is set first so that the loops in RunTracks and FindOnYouTube stop even
            // when no process is running at this moment.
            Canceled = true;
            if (!Started) { Status = "Annulé"; Done = true; return; }
            // Taken into a local because RunProcess may replace proc on the worker thread.
            Process p = proc;
            if (p == null) return;
            try
            {
                // /T ends the whole process tree, including any child processes of yt-dlp, and /F
                // forces it. If taskkill cannot be run, only yt-dlp itself is killed.
                var kill = new ProcessStartInfo("taskkill", "/T /F /PID " + p.Id)
                { UseShellExecute = false, CreateNoWindow = true };
                Process.Start(kill).WaitForExit(5000);
            }
            catch { try { p.Kill(); } catch { } }
        }

        private void Run()
        {
            Status = "Préparation…";

            // Progress messages from Ensure are written straight into Status through the callback.
            YtTools.Ensure(delegate (string s) { Status = s; });
            if (Canceled) { Status = "Annulé"; return; }

            // Lien Spotify / Deezer / Apple Music : on lit la liste de chansons, puis on
            // va les chercher sur YouTube (titre + durée correspondant au lien).
            if (Tracks == null && MusicLinks.IsMusicService(Url))
            {
                Status = "Lecture du lien " +
                    (MusicLinks.IsSpotify(Url) ? "Spotify" : MusicLinks.IsDeezer(Url) ? "Deezer" : "Apple Music") + "…";
                MusicCollection mc = MusicLinks.Resolve(Url);   // lève une exception si le lien est mauvais
                Tracks = mc.Tracks;
                IsCollection = mc.IsCollection;
                CollectionName = mc.Name;
                // A user-given name wins if it still has characters after SafeName; the trimmed
                // raw name is what gets displayed.
                string cname = SafeName(PlaylistName).Length > 0 ? PlaylistName.Trim() : mc.Name;
                // A single song shows its own label; a collection shows, for example, "Album :
                // Name (source, 12 chansons)".
                Title = !IsCollection ? mc.Tracks[0].Display
                      : (mc.Kind == "album" ? "Album : " : "Liste : ") + cname + " (" + mc.Source + ", " + mc.Tracks.Count + " chansons)";
            }

            // Created before both branches because yt-dlp and RunTracks both write into this
            // folder.
            Directory.CreateDirectory(Folder);
            if (Tracks != null) { RunTracks(); return; }
            RunUrl();
        }

        private string CommonArgs()
        {
            // yt-dlp is given the folder that contains ffmpeg, not the executable. If
            // FFmpeg.ExePath is null, a FileNotFoundException is thrown.
            string ffDir = Path.GetDirectoryName(FFmpeg.ExePath
                ?? throw new FileNotFoundException("ffmpeg.exe est introuvable. Réinstallez le logiciel."));
            StringBuilder args = new StringBuilder();
            // --ignore-config stops a user configuration from changing the output that OnLine
            // parses. --newline makes every progress update a separate line that ReadLine can see.
            args.Append("--ignore-config --no-quiet --progress --newline --no-colors --no-mtime --windows-filenames --encoding utf-8 ");
            // Nettoie les titres : préfixe « NNNN vues | », retours à la ligne et espaces multiples.
            args.Append("--replace-in-metadata title ")
                .Append(FFmpeg.Quote(@"(?i)^\s*[\d.,]+\s*[kmb]?\s+(?:views|vues)\b[^|]*\|\s*")).Append(" \"\" ");
            args.Append("--replace-in-metadata title ")
                .Append(FFmpeg.Quote(@"\s*[\r\n]+\s*")).Append(' ').Append(FFmpeg.Quote(" ")).Append(' ');
            args.Append("--replace-in-metadata title ")
                .Append(FFmpeg.Quote(@"\s{2,}")).Append(' ').Append(FFmpeg.Quote(" ")).Append(' ');
            args.Append("--js-runtimes ").Append(FFmpeg.Quote("deno:" + YtTools.Deno)).Append(' ');
            args.Append("--ffmpeg-location ").Append(FFmpeg.Quote(ffDir)).Append(' ');
            // Uses the best audio-only stream and falls back to the best combined stream; -x then
            // extracts the audio into Format.Id.
            args.Append("-f bestaudio/best -x --audio-format ").Append(Format.Id).Append(' ');
            // Added only for formats that use a bitrate; for example, 192 gives "--audio-quality
            // 192K".
            if (Format.UsesBitrate) args.Append("--audio-quality ").Append(Bitrate).Append("K ");
            args.Append("--embed-metadata ");   // titre / artiste / album dans le fichier
            // The cover is embedded only when the user asked for it and the format can hold one.
            if (Thumbnail && Format.Thumbnail) args.Append("--embed-thumbnail --convert-thumbnails jpg ");

            // Lignes lisibles par le programme, reconnaissables à leur étiquette.
            args.Append("--progress-template ").Append(FFmpeg.Quote(
                "download:[ERW] %(progress._percent_str)s|%(progress._total_bytes_str|)s%(progress._total_bytes_estimate_str|)s|%(progress._speed_str)s|%(info.title)s")).Append(' ');
            // Together with the progress template above, this prints the tagged, pipe-separated
            // lines that OnLine parses. [ERW] carries the percent, the size (total or estimate),
            // the speed and the title. [ERWFILE] is printed after the final move and carries the
            // playlist index (0 if none), the duration in whole seconds (-1 if unknown), the final
            // path and the title. The title comes last so that any pipes inside it stay in the
            // fourth field.
            args.Append("--print ").Append(FFmpeg.Quote(
                "after_move:[ERWFILE] %(playlist_index|0)s|%(duration|-1)d|%(filepath)s|%(title)s")).Append(' ');
            return args.ToString();
        }

        private int RunProcess(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(YtDlpPath(), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Forces Python to use UTF-8 so that non-ASCII titles match the UTF-8 decoding set on
            // both streams.
            info.EnvironmentVariables["PYTHONUTF8"] = "1";
            info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            Process p = Process.Start(info);
            // Published for Cancel before any output is read.
            proc = p;
            Job.Add(p);

            // Standard error is read on its own thread so that neither pipe fills up and stalls
            // yt-dlp. Because OnLine can then run on two threads at once, every access to Files
            // and tracks takes the lock.
            Thread errThread = new Thread(delegate ()
            {
                try
                {
                    string line;
                    while ((line = p.StandardError.ReadLine()) != null) OnLine(line);
                }
                catch { }
            }) { IsBackground = true };
            errThread.Start();

            string outLine;
            while ((outLine = p.StandardOutput.ReadLine()) != null) OnLine(outLine);
            p.WaitForExit();
            // The join is limited to 3 seconds so that a stuck reader cannot hang the worker.
            errThread.Join(3000);
            try { return p.ExitCode; } finally { p.Dispose(); }
        }

        private void RunUrl()
        {
            StringBuilder args = new StringBuilder(CommonArgs());
            args.Append(Playlist ? "--yes-playlist " : "--no-playlist ");

            // % is doubled because yt-dlp output templates treat % as the start of a field. An
            // empty name lets yt-dlp use the playlist title, or "Liste YouTube" when there is
            // none.
            string listName = SafeName(PlaylistName).Replace("%", "%%");
            string listFolder = listName.Length > 0 ? listName : "%(playlist_title|Liste YouTube)s";
            // Playlist items become "03 - Title.ext" inside the list folder, with the title cut to
            // 120 bytes; a single video uses its title cut to 150 bytes.
            string template = Playlist
                ? Path.Combine(Folder, listFolder, "%(playlist_index|0)02d - %(title).120B.%(ext)s")
                : Path.Combine(Folder, "%(title).150B.%(ext)s");
            args.Append("-o ").Append(FFmpeg.Quote(template)).Append(' ');
            // Printed before each download so that OnLine learns the playlist title through an
            // [ERWPL] line.
            if (Playlist) args.Append("--print ").Append(FFmpeg.Quote("before_dl:[ERWPL] %(playlist_title|)s")).Append(' ');
            // "--" ends the options, so a URL that begins with "-" cannot be read as an option.
            args.Append("-- ").Append(FFmpeg.Quote(Url));

            Status = "Connexion à YouTube…";
            int code = RunProcess(args.ToString());
            // Cancellation is checked only after the process has ended, which takes priority over
            // every other outcome.
            if (Canceled) { Status = "Annulé"; return; }

            // The playlist file is also written when some items failed, listing only the files
            // that exist.
            if (Playlist && MakeM3u) WriteM3u();

            int got;
            lock (Files) got = Files.Count;
            // The job counts as failed only when the exit code is non-zero and no file was
            // produced. A non-zero exit with some files becomes "Terminé avec erreurs".
            if (code != 0 && got == 0)
            {
                Failed = true;
                Status = "Erreur : " + Friendly(lastError);
                return;
            }
            Percent = 100;
            // For example, 12 files with a playlist give "Terminé — 12 fichiers + liste «
            // Name.m3u8 »".
            string m3uInfo = M3uPath.Length > 0 ? " + liste « " + Path.GetFileName(M3uPath) + " »" : "";
            Status = code != 0
                ? "Terminé avec erreurs (" + got + " fichier" + (got > 1 ? "s" : "") + ") — " + Friendly(lastError)
                : (got > 1 ? "Terminé — " + got + " fichiers" + m3uInfo : "Terminé" + m3uInfo);
        }

        // ------------------------------------------------------------------
        //  Collection de morceaux : chaque chanson est trouvée sur YouTube
        // ------------------------------------------------------------------
        private void RunTracks()
        {
            // Must be set before any process starts so that OnLine treats every line in collection
            // mode.
            tracksMode = true;
            trackCount = Tracks.Count;

            // The folder name falls back from the user's name to the service's collection name,
            // and then to "Liste".
            string cname = SafeName(PlaylistName);
            if (cname.Length == 0) cname = SafeName(CollectionName);
            if (cname.Length == 0) cname = "Liste";
            // Only collections get their own subfolder; a single song goes straight into Folder.
            string baseFolder = IsCollection ? Path.Combine(Folder, cname) : Folder;
            Directory.CreateDirectory(baseFolder);

            List<string> notFound = new List<string>();
            int found = 0;
            for (int i = 0; i < Tracks.Count && !Canceled; i++)
            {
                TrackRef tr = Tracks[i];
                trackIndex = i;
                // Left empty for a single song so that its status messages carry no counter.
                Item = trackCount <= 1 ? "" : " (" + (i + 1) + "/" + trackCount + ")";
                string label = tr.Display;
                string baseName = SafeName(label);
                // The label is cut to 120 characters and trimmed again in case the cut leaves a
                // trailing space.
                if (baseName.Length > 120) baseName = baseName.Substring(0, 120).Trim();
                // Numbering is padded to match the list size. The 3rd of 12 songs becomes "03 -
                // Artist - Title"; with 150 songs it becomes "003 - …".
                if (IsCollection) baseName = (i + 1).ToString(trackCount >= 100 ? "000" : "00") + " - " + baseName;

                // déjà téléchargée depuis un lien précédent (même chanson)
                string existing = Directory.GetFiles(baseFolder, baseName + ".*")
                    .FirstOrDefault(delegate (string f) { return !f.EndsWith(".part") && !f.EndsWith(".m3u8") && !f.EndsWith(".jpg") && !f.EndsWith(".webp"); });

                // A file already named baseName.* is reused, ignoring .part, .m3u8, .jpg and .webp
                // files. Reused files are neither searched for again nor retagged.
                string saved = existing ?? FindOnYouTube(tr, baseFolder, baseName, label);
                // Breaking before the null check keeps a cancelled search from being reported as a
                // song that was not found.
                if (Canceled) break;
                if (saved == null) { notFound.Add(label); continue; }

                // Tags : titre, artiste, album de la liste.
                if (existing == null)
                    Retag(saved, tr, i + 1, trackCount, IsCollection ? cname : "");

                found++;
                // Locked because WriteM3u and OnLine read and write the same lists.
                lock (Files)
                {
                    Files.Add(saved);
                    // The duration comes from the music service, not from YouTube; -1 marks it as
                    // unknown in the .m3u8.
                    tracks.Add(Tuple.Create(i + 1, tr.DurationSec > 0 ? tr.DurationSec : -1, saved, label));
                }
                Found = found + "/" + trackCount;
            }

            // For example, 3 songs kept before cancelling give "Annulé (3 chansons gardées)".
            if (Canceled) { Status = "Annulé" + (found > 0 ? " (" + found + " chanson" + (found > 1 ? "s" : "") + " gardée" + (found > 1 ? "s" : "") + ")" : ""); return; }

            // PlaylistTitle is set so that WriteM3u names the file after cname when PlaylistName
            // is empty.
            if (IsCollection && MakeM3u && found > 0) { PlaylistTitle = cname; WriteM3u(); }
            Percent = 100;

            if (found == 0)
            {
                Failed = true;
                Status = "Erreur : aucune chanson trouvée sur YouTube" + (lastError.Length > 0 ? " — " + Friendly(lastError) : ".");
                return;
            }
            string m3uInfo = M3uPath.Length > 0 ? " + liste « " + Path.GetFileName(M3uPath) + " »" : "";
            Status = trackCount == 1 ? "Terminé" : "Terminé — " + found + "/" + trackCount + " chansons" + m3uInfo;
            // The status names at most the first three missing songs. The full list goes to a
            // UTF-8 text file with a byte-order mark, and a failure to write it is ignored.
            if (notFound.Count > 0)
            {
                Status += " — introuvable" + (notFound.Count > 1 ? "s" : "") + " : " + string.Join(" ; ", notFound.Take(3)) + (notFound.Count > 3 ? "…" : "");
                try { File.WriteAllLines(Path.Combine(baseFolder, "Chansons introuvables.txt"), notFound, new UTF8Encoding(true)); }
                catch { }
            }
        }

        /// <summary>Cherche « Artiste - Titre » sur YouTube et télécharge la meilleure correspondance.</summary>
        private string FindOnYouTube(TrackRef t, string folder, string baseName, string label)
        {
            // The query is "Artist - Title", or just the title when the artist is empty.
            string query = (t.Artist.Length > 0 ? t.Artist + " - " : "") + t.Title;
            string tpl = Path.Combine(folder, baseName.Replace("%", "%%") + ".%(ext)s");

            var searches = new List<string>();
            {
                // Première recherche filtrée : durée proche, sans version live, karaoké, reprise…
                var filters = new List<string>();
                // The duration window is applied only to songs longer than 30 s. A 200 s song
                // accepts 185 to 225 s, and Math.Max keeps the lower bound at least 1.
                if (t.DurationSec > 30)
                    filters.Add("duration >= " + Math.Max(1, t.DurationSec - 15) + " & duration <= " + (t.DurationSec + 25));
                // A word is excluded only when the query itself does not contain it, so a song
                // whose own title has "Live" or "Remix" can still match. Each word is checked
                // case-insensitively on word boundaries.
                foreach (string bad in new string[] { "live", "karaoke", "cover", "8d", "slowed", "sped up", "nightcore", "remix", "instrumental" })
                    if (query.IndexOf(bad, StringComparison.OrdinalIgnoreCase) < 0)
                        filters.Add("title !~= '(?i)\\b" + bad + "\\b'");
                // The first pass looks at 8 search results and stops after the first one that
                // passes every filter.
                searches.Add("--max-downloads 1 --match-filters " + FFmpeg.Quote(string.Join(" & ", filters)) + " -- " + FFmpeg.Quote("ytsearch8:" + query));
            }
            // The fallback takes the single top result with no filters at all.
            searches.Add("--max-downloads 1 -- " + FFmpeg.Quote("ytsearch1:" + query));

            foreach (string search in searches)
            {
                if (Canceled) return null;
                lastFile = null;
                Status = "Recherche sur YouTube" + Item + " — " + label;
                // The exit code is ignored; a search succeeds only if an [ERWFILE] line reported a
                // path that now exists.
                RunProcess(CommonArgs() + "--no-playlist -o " + FFmpeg.Quote(tpl) + " " + search);
                if (lastFile != null && File.Exists(lastFile)) return lastFile;
            }
            return null;
        }

        /// <summary>Réécrit les tags du fichier (ffmpeg, copie sans réencodage).</summary>
        private void Retag(string file, TrackRef t, int num, int total, string listName)
        {
            // Any failure while tagging leaves the downloaded file with the tags yt-dlp wrote.
            try
            {
                Status = "Étiquettes" + Item + " — " + t.Display;
                string ext = Path.GetExtension(file);
                // The temporary file sits in the same folder and keeps the extension, so ffmpeg
                // picks the same container and the later File.Move stays on the same volume.
                string tmp = Path.Combine(Path.GetDirectoryName(file), "~tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);

                // -map 0 -c copy keeps every stream of the input without re-encoding it.
                StringBuilder args = new StringBuilder("-hide_banner -loglevel error -nostdin -i ").Append(FFmpeg.Quote(file))
                    .Append(" -map 0 -c copy ");
                // Empty values add no option, so ffmpeg keeps whatever the input already carries
                // for that key.
                Action<string, string> meta = delegate (string k, string v)
                {
                    if (!string.IsNullOrEmpty(v)) args.Append("-metadata ").Append(k).Append('=').Append(FFmpeg.Quote(v)).Append(' ');
                };
                meta("title", t.Title);
                meta("artist", t.Artist);
                // A track without an album takes the list name, which is empty for a single song.
                string album = t.Album.Length > 0 ? t.Album : listName;
                meta("album", album);
                // Uses the service's album artist; otherwise "Artistes variés" only for a named
                // list whose track has no album; otherwise nothing.
                meta("album_artist", t.AlbumArtist.Length > 0 ? t.AlbumArtist : (listName.Length > 0 && t.Album.Length == 0 ? "Artistes variés" : ""));
                // In a list the number is the position, such as "3/12". For a single song it is
                // the service's track number, when there is one.
                if (total > 1) meta("track", num + "/" + total); else if (t.Number > 0) meta("track", t.Number.ToString());
                // Forces ID3v2.3 tags for MP3 output.
                if (ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)) args.Append("-id3v2_version 3 ");
                args.Append("-y ").Append(FFmpeg.Quote(tmp));

                Process p = FFmpeg.Start(args.ToString(), false, false);
                // Standard error is drained before waiting so that ffmpeg cannot block on a full
                // pipe.
                p.StandardError.ReadToEnd();
                // ffmpeg is killed if it runs for more than 60 seconds.
                if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } }
                // The original is replaced only after a zero exit code and a non-empty temporary
                // file; otherwise the temporary file is removed and the original is kept.
                if (p.ExitCode == 0 && File.Exists(tmp) && new FileInfo(tmp).Length > 0)
                {
                    File.Delete(file); File.Move(tmp, file);
                }
                else if (File.Exists(tmp)) File.Delete(tmp);
                p.Dispose();
            }
            catch { }
        }

        /// <summary>Recherche YouTube (yt-dlp « ytsearch ») : retourne id | durée(s) | chaîne | titre.</summary>
        public static List<string[]> Search(string query, int count)
        {
            // --flat-playlist lists search entries without downloading them. Each printed line is
            // "id|duration|channel or uploader|title".
            string args = "--ignore-config --no-colors --flat-playlist --no-warnings" +
                " --js-runtimes " + FFmpeg.Quote("deno:" + YtTools.Deno) +
                " --encoding utf-8 --print " +
                FFmpeg.Quote("%(id)s|%(duration|0)s|%(channel,uploader|)s|%(title)s") +
                " -- " + FFmpeg.Quote("ytsearch" + count + ":" + query);
            ProcessStartInfo info = new ProcessStartInfo(YtDlpPath(), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["PYTHONUTF8"] = "1";
            Process p = Process.Start(info);
            Job.Add(p);

            string err = "";
            // The whole of standard error is read so that an ERROR message can be reported if the
            // search fails.
            Thread et = new Thread(delegate () { try { err = p.StandardError.ReadToEnd(); } catch { } }) { IsBackground = true };
            et.Start();

            List<string[]> res = new List<string[]>();
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                // Split into at most 4 parts so that pipes inside the title stay in the last
                // field. Only lines with 4 fields and an id of at least 6 characters are kept.
                string[] f = line.Split(new char[] { '|' }, 4);
                if (f.Length == 4 && f[0].Length >= 6) res.Add(f);
            }
            p.WaitForExit();
            et.Join(2000);
            // Throws only when there are no results and the exit code is non-zero, using the text
            // after the first "ERROR:" when one is present.
            if (res.Count == 0 && p.ExitCode != 0)
            {
                Match m = Regex.Match(err, @"ERROR:\s*(.+)");
                throw new Exception(m.Success ? m.Groups[1].Value.Trim() : "la recherche a échoué.");
            }
            return res;
        }

        /// <summary>Écrit un .m3u8 (UTF‑8) dans le dossier de la liste, avec les fichiers
        /// rangés dans l'ordre de la liste.</summary>
        private void WriteM3u()
        {
            List<Tuple<int, int, string, string>> items;
            // A snapshot is taken under the lock; only files that still exist are kept, ordered by
            // playlist index.
            lock (Files)
            {
                items = tracks.Where(delegate (Tuple<int, int, string, string> t) { return File.Exists(t.Item3); })
                              .OrderBy(delegate (Tuple<int, int, string, string> t) { return t.Item1; }).ToList();
            }
            if (items.Count == 0) return;

            // The playlist is written into the folder of the lowest-indexed file.
            string dir = Path.GetDirectoryName(items[0].Item3);
            // The name falls back from the user's name to the playlist title, and then to that
            // folder's name.
            string name = SafeName(PlaylistName);
            if (name.Length == 0) name = SafeName(PlaylistTitle);
            if (name.Length == 0) name = Path.GetFileName(dir);

            StringBuilder sb = new StringBuilder();
            sb.Append("#EXTM3U\r\n");
            sb.Append("#PLAYLIST:").Append(name).Append("\r\n");
            foreach (Tuple<int, int, string, string> t in items)
            {
                // Each entry is "#EXTINF:duration,title", with -1 when the duration is unknown,
                // followed by the path.
                sb.Append("#EXTINF:").Append(t.Item2).Append(',').Append(t.Item4).Append("\r\n");
                // Files in the playlist's own folder are listed by name only; any others are
                // listed by their full path.
                string rel = string.Equals(Path.GetDirectoryName(t.Item3), dir, StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFileName(t.Item3) : t.Item3;
                sb.Append(rel).Append("\r\n");
            }
            string path = Path.Combine(dir, name + ".m3u8");
            // Written as UTF-8 with a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            M3uPath = path;
        }

        /// <summary>
        /// A public replaceable delegate; the default reads YtTools.YtDlp each time it is called.
        /// </summary>
        public static Func<string> YtDlpPath = delegate () { return YtTools.YtDlp; };

        /// <summary>
        /// Matches yt-dlp lines such as "Downloading item 3 of 12" to track the position in a
        /// playlist.
        /// </summary>
        private static readonly Regex itemRx = new Regex(@"Downloading (?:item|video) (\d+) of (\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Called from both the standard-output and standard-error threads. The tagged prefixes are
        /// checked first, and each handled line returns at once.
        /// </summary>
        public void OnLine(string line)
        {
            if (line.StartsWith("[ERW] "))
            {
                // Skips the 6 characters of "[ERW] ".
                string[] p = line.Substring(6).Split(new char[] { '|' }, 4);
                double pct;
                if (p.Length > 0 && double.TryParse(p[0].Trim().TrimEnd('%'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out pct))
                {
                    pct = Math.Min(100, Math.Max(0, pct));
                    // In collection mode, song 3 of 5 (index 2) at 50% gives (200 + 50) / 5 = 50
                    // overall.
                    Percent = tracksMode && trackCount > 1 ? (int)((trackIndex * 100 + pct) / trackCount) : (int)pct;
                }
                // Size values containing "NA" are skipped. Units are translated, so "4.20MiB"
                // becomes "4.20 Mo".
                if (p.Length > 1 && p[1].Trim().Length > 0 && !p[1].Contains("NA"))
                    Size = p[1].Trim().Replace("MiB", " Mo").Replace("KiB", " Ko").Replace("GiB", " Go");
                if (p.Length > 2) Speed = p[2].Trim().Replace("MiB/s", " Mo/s").Replace("KiB/s", " Ko/s").Replace("Unknown B/s", "");
                string title = p.Length > 3 ? p[3].Trim() : "";
                if (title == "NA") title = "";
                // In collection mode the status shows the song label, in playlist mode the YouTube
                // title, and for a single video the title updates Title instead.
                if (tracksMode) Status = "Téléchargement" + Item + " — " + Tracks[trackIndex].Display;
                else if (Playlist) Status = "Téléchargement" + Item + (title.Length > 0 ? " — " + title : "");
                else { if (title.Length > 0) Title = title; Status = "Téléchargement"; }
                return;
            }
            if (line.StartsWith("[ERWFILE] "))
            {
                // Skips the 10 characters of "[ERWFILE] ".
                string[] p = line.Substring(10).Split(new char[] { '|' }, 4);
                // In collection mode only the path is kept; RunTracks adds the file to Files
                // itself once retagging is done.
                if (tracksMode)
                {
                    if (p.Length == 4) lastFile = p[2].Trim();
                    return;
                }
                if (p.Length == 4)
                {
                    // The index stays 0 when it cannot be parsed, and the duration falls back to
                    // -1.
                    int idx, dur; int.TryParse(p[0].Trim(), out idx);
                    if (!int.TryParse(p[1].Trim(), out dur)) dur = -1;
                    string fp = p[2].Trim();
                    lock (Files) { Files.Add(fp); tracks.Add(Tuple.Create(idx, dur, fp, p[3].Trim())); }
                }
                else lock (Files) { Files.Add(line.Substring(10).Trim()); }
                return;
            }
            if (line.StartsWith("[ERWPL] "))
            {
                // Skips the 8 characters of "[ERWPL] ".
                string t = line.Substring(8).Trim();
                if (t.Length > 0 && t != "NA")
                {
                    PlaylistTitle = t;
                    // The title is changed only when the user gave no list name of their own.
                    if (SafeName(PlaylistName).Length == 0) Title = "Liste : " + t;
                }
                return;
            }
            Match m = itemRx.Match(line);
            if (m.Success)
            {
                // Ignored in collection mode, where Item is set per song by RunTracks.
                if (tracksMode) return;
                Item = " (" + m.Groups[1].Value + "/" + m.Groups[2].Value + ")";
                // Percent restarts at 0 for each playlist item.
                Percent = 0;
                return;
            }
            if (line.StartsWith("[ExtractAudio]"))
            {
                Status = "Conversion en " + Format.Id.ToUpperInvariant() + "…" + Item;
                return;
            }
            if (line.StartsWith("[EmbedThumbnail]") || line.StartsWith("[Metadata]"))
            {
                Status = "Ajout du titre et de la pochette…" + Item;
                return;
            }
            if (line.StartsWith("ERROR:"))
            {
                // Only the last ERROR line is kept.
                lastError = line.Substring(6).Trim();
                return;
            }
            // Applies only while connecting, before a title is known.
            if (line.StartsWith("[youtube]") && Title.Length == 0 && Status.StartsWith("Connexion"))
                Status = "Analyse de la vidéo…";
        }

        /// <summary>
        /// Replaces invalid file-name characters and control characters with "_", then trims spaces
        /// and trailing dots; on Windows "AC/DC: Live." becomes "AC_DC_ Live". Null or blank input
        /// gives "".
        /// </summary>
        public static string SafeName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                sb.Append(Array.IndexOf(bad, c) >= 0 || c < ' ' ? '_' : c);
            }
            return sb.ToString().Trim().TrimEnd('.').Trim();
        }

        /// <summary>Adresse d'une liste sans vidéo précise.</summary>
        public static bool IsPlaylistOnly(string url)
        {
            // "…/playlist?list=X" counts as list-only, while "watch?v=A&list=X" and youtu.be links
            // do not, because they name a specific video.
            return url.IndexOf("/playlist?", StringComparison.OrdinalIgnoreCase) >= 0
                || (url.IndexOf("list=", StringComparison.OrdinalIgnoreCase) >= 0
                    && url.IndexOf("v=", StringComparison.OrdinalIgnoreCase) < 0
                    && url.IndexOf("youtu.be/", StringComparison.OrdinalIgnoreCase) < 0);
        }

        /// <summary>
        /// Order matters: the age check must come before the generic "Sign in to confirm" check.
        /// Unknown messages are cut to 180 characters, and an empty message gives a generic failure
        /// text.
        /// </summary>
        private static string Friendly(string e)
        {
            if (string.IsNullOrEmpty(e)) return "le téléchargement a échoué.";
            if (e.IndexOf("Private video", StringComparison.OrdinalIgnoreCase) >= 0) return "vidéo privée.";
            if (e.IndexOf("Video unavailable", StringComparison.OrdinalIgnoreCase) >= 0) return "vidéo non disponible.";
            if (e.IndexOf("Sign in to confirm your age", StringComparison.OrdinalIgnoreCase) >= 0) return "vidéo réservée aux adultes (connexion requise).";
            if (e.IndexOf("Sign in to confirm", StringComparison.OrdinalIgnoreCase) >= 0) return "YouTube demande une vérification ; réessayez plus tard.";
            if (e.IndexOf("Unsupported URL", StringComparison.OrdinalIgnoreCase) >= 0) return "adresse non reconnue.";
            if (e.IndexOf("live event will begin", StringComparison.OrdinalIgnoreCase) >= 0) return "diffusion en direct pas encore commencée.";
            return e.Length > 180 ? e.Substring(0, 180) + "…" : e;
        }
    }
}
