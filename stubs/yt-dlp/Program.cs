/*
 * Stand-in for yt-dlp, used to try and test the "YouTube → MP3" tab here, where neither yt-dlp nor
 * YouTube can be reached. Built as yt-dlp.exe and installed as the YouTube module, it does what
 * YtDownload and YtTools ask of the real tool, on its own catalog of videos and playlists
 * (catalog.txt, embedded): --version and -U; the search listing (--print with "ytsearchN:query",
 * which only prints); downloads of a watch, youtu.be or playlist link or of a search, with
 * --match-filters, --max-downloads (exit code 101), --replace-in-metadata, the -o output template,
 * --progress-template and --print lines. A download is paced over about a second, then the ffmpeg
 * in --ffmpeg-location makes a sine tone of the video's length in the asked audio format.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Program
{
    /// <summary>
    /// The version is fixed, so --version and -U always report this one.
    /// </summary>
    const string Version = "2025.01.15";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Regex StageRx = new Regex(@"^(pre_process|after_filter|video|before_dl|post_process|after_move|after_video|playlist):");
    static readonly string[] WithValue = { "-o", "--print", "--progress-template", "--match-filters", "--max-downloads",
        "--audio-format", "--audio-quality", "--ffmpeg-location", "--js-runtimes", "--convert-thumbnails", "--encoding", "-f" };

    /// <summary>Catalog: videos by id (id, duration, channel, title) in search order, playlists by id.</summary>
    static readonly Dictionary<string, string[]> videos = new Dictionary<string, string[]>();
    static readonly Dictionary<string, string[]> lists = new Dictionary<string, string[]>();
    static readonly Dictionary<string, List<string>> opts = new Dictionary<string, List<string>>();
    static readonly List<string[]> replaces = new List<string[]>();
    static bool simulate;
    static int downloads;

    static int Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
        using (var r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("catalog.txt")))
            foreach (string line in r.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                string[] f = line.Split(new[] { '|' }, 4);
                if (f[0] == "liste") lists[f[1]] = f; else videos[f[0]] = f;
            }

        var urls = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "--") { urls.AddRange(args.Skip(i + 1)); break; }
            if (!a.StartsWith("-")) { urls.Add(a); continue; }
            // Values are read only as the next argument: an option written as --name=value is
            // taken as an unknown flag with no value, unlike yt-dlp, which accepts both forms.
            int n = a == "--replace-in-metadata" ? 3 : Array.IndexOf(WithValue, a) >= 0 ? 1 : 0;
            if (n == 3) replaces.Add(args.Skip(i + 1).Take(3).ToArray());
            else Opt(a).Add(n == 1 ? args[i + 1] : "");
            i += n;
        }
        if (Opt("--version").Any()) { Console.WriteLine(Version); return 0; }
        // -U changes nothing and checks nothing over the network, whereas yt-dlp looks for a newer
        // release and may replace itself.
        if (Opt("-U").Any())
        {
            Console.WriteLine("Latest version: " + Version);
            Console.WriteLine("yt-dlp is up to date (" + Version + ")");
            return 0;
        }
        if (urls.Count == 0) { Console.Error.WriteLine("ERROR: You must provide at least one URL."); return 2; }
        // Like yt-dlp, a --print of the "video" stage only prints: no download, no other output.
        simulate = Opt("--print").Any(p => Stage(p) == "video");

        int code = 0;
        foreach (string u in urls)
        {
            int c = Url(u);
            if (c == 101) return c;
            code = Math.Max(code, c);
        }
        return code;
    }

    static List<string> Opt(string name)
    {
        if (!opts.ContainsKey(name)) opts[name] = new List<string>();
        return opts[name];
    }
    static string One(string name) { return Opt(name).LastOrDefault(); }
    static void Say(string s) { if (!simulate) Console.WriteLine(s); }
    static void Err(string s) { Console.Error.WriteLine("ERROR: " + s); }
    static string Stage(string print) { Match m = StageRx.Match(print); return m.Success ? m.Groups[1].Value : "video"; }

    /// <summary>Handles one link or search: 0 done, 1 an error, 101 --max-downloads reached.</summary>
    static int Url(string u)
    {
        string plTitle = null;
        List<string> ids;
        Match s = Regex.Match(u, @"^ytsearch(\d*):(.*)$", RegexOptions.Singleline);
        if (s.Success)
        {
            plTitle = s.Groups[2].Value;
            ids = Search(plTitle, s.Groups[1].Length > 0 ? int.Parse(s.Groups[1].Value) : 1);
        }
        else
        {
            string v = Regex.Match(u, @"(?:[?&]v=|youtu\.be/)([\w-]{11})").Groups[1].Value;
            string l = Regex.Match(u, @"[?&]list=([\w-]+)").Groups[1].Value;
            if (!Regex.IsMatch(u, @"^https?://([\w-]+\.)?(youtube\.com|youtu\.be)/") || v.Length + l.Length == 0)
            {
                Err("Unsupported URL: " + u);
                return 1;
            }
            if (l.Length > 0 && (v.Length == 0 || !Opt("--no-playlist").Any()))
            {
                Say("[youtube:tab] Extracting URL: " + u);
                string[] pl;
                if (!lists.TryGetValue(l, out pl)) { Err("[youtube:tab] " + l + ": The playlist does not exist"); return 1; }
                plTitle = pl[2];
                ids = pl[3].Split(',').ToList();
            }
            else ids = new List<string> { v };
        }
        if (plTitle != null) Say("[download] Downloading playlist: " + plTitle);

        int code = 0;
        for (int i = 0; i < ids.Count; i++)
        {
            if (plTitle != null) Say("[download] Downloading item " + (i + 1) + " of " + ids.Count);
            Say("[youtube] Extracting URL: https://www.youtube.com/watch?v=" + ids[i]);
            string[] v;
            if (!videos.TryGetValue(ids[i], out v)) { Err("[youtube] " + ids[i] + ": Video unavailable"); code = 1; continue; }
            var f = new Dictionary<string, string> { ["id"] = v[0], ["duration"] = v[1], ["channel"] = v[2], ["uploader"] = v[2], ["title"] = v[3], ["ext"] = "webm" };
            if (plTitle != null) { f["playlist_index"] = (i + 1).ToString(); f["playlist_title"] = plTitle; }
            foreach (string[] r in replaces)
                foreach (string k in r[0].Split(','))
                    if (f.ContainsKey(k)) f[k] = Regex.Replace(f[k], r[1], r[2]);

            string failed = Opt("--match-filters").Select(m => Failed(m, f)).OrderBy(x => x != null).FirstOrDefault();
            if (failed != null) { Say("[download] " + f["title"] + " does not pass filter (" + failed + "), skipping .."); continue; }
            if (!simulate && !Download(f)) { code = 1; continue; }
            Print("video", f);
            string max = One("--max-downloads");
            if (max != null && ++downloads >= int.Parse(max))
            {
                Say("[info] Maximum number of downloads reached, stopping due to --max-downloads");
                return 101;
            }
        }
        return code;
    }

    /// <summary>Catalog videos whose title or channel hold every word of the query, in catalog order.</summary>
    static List<string> Search(string query, int count)
    {
        string[] words = Words(query);
        return videos.Values.Where(v => words.All(Words(v[2] + " " + v[3]).Contains)).Select(v => v[0]).Take(count).ToList();
    }
    static string[] Words(string s)
    {
        var b = new StringBuilder();
        foreach (char c in s.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return b.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>The first condition of a match filter ("a >= 1 &amp; title !~= 're'") that the video fails, or null.</summary>
    static string Failed(string filter, Dictionary<string, string> f)
    {
        // Only the operators in this pattern are read, with no ? for a missing field and no *=, ^=
        // or $=, which yt-dlp's match filters also accept.
        foreach (Match c in Regex.Matches(filter, @"(\w+)\s*(!?~=|[<>!]?=|[<>])\s*('[^']*'|[^\s&]+)"))
        {
            string have, op = c.Groups[2].Value, want = c.Groups[3].Value.Trim('\'');
            double a, b;
            bool ok = f.TryGetValue(c.Groups[1].Value, out have);
            if (ok && op.EndsWith("~=")) ok = Regex.IsMatch(have, want) == (op == "~=");
            else if (ok && double.TryParse(have, NumberStyles.Float, Inv, out a) && double.TryParse(want, NumberStyles.Float, Inv, out b))
                ok = op == ">=" ? a >= b : op == "<=" ? a <= b : op == ">" ? a > b : op == "<" ? a < b : op == "=" ? a == b : a != b;
            else if (ok) ok = op == "=" ? have == want : op == "!=" && have != want;
            if (!ok) return c.Value.Trim();
        }
        return null;
    }

    static void Print(string stage, Dictionary<string, string> f)
    {
        foreach (string p in Opt("--print"))
            if (Stage(p) == stage) Console.WriteLine(Fill(StageRx.Replace(p, ""), f, false));
    }

    /// <summary>Paced progress lines, then ffmpeg writes the audio file that -o and -x name.</summary>
    static bool Download(Dictionary<string, string> f)
    {
        string tpl = One("-o") ?? "%(title)s [%(id)s].%(ext)s";
        string src = Fill(tpl, f, true);
        // Without -x the file is still made from ffmpeg's sine source and only named .webm, where
        // yt-dlp would keep the downloaded stream.
        f["ext"] = Opt("-x").Any() ? One("--audio-format") ?? "opus" : "webm";
        string dest = Path.GetFullPath(Fill(tpl, f, true));
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        Print("before_dl", f);
        Say("[info] " + f["id"] + ": Downloading 1 format(s): 251");
        Say("[download] Destination: " + src);

        string pt = Opt("--progress-template").Select(t => t.StartsWith("download:") ? t.Substring(9) : t)
            .LastOrDefault(t => !Regex.IsMatch(t, @"^[\w-]+:")) ?? "[download] %(progress._percent_str)s of %(progress._total_bytes_str)s at %(progress._speed_str)s";
        int dur = int.Parse(f["duration"]);
        // The sizes shown come from the duration alone: e.g. 180 s gives 3600000 bytes, shown as
        // 3.43MiB, and nothing is downloaded.
        double total = dur * 20000.0;   // 160 kb/s
        var clock = Stopwatch.StartNew();
        for (int step = 1; step <= 10; step++)
        {
            Thread.Sleep(100);
            Say(Fill(pt, new Dictionary<string, string>(f)
            {
                ["progress._percent_str"] = (step * 10.0).ToString("0.0", Inv).PadLeft(5) + "%",
                ["progress._total_bytes_str"] = Bytes(total),
                ["progress._speed_str"] = Bytes(total * step / 10 / clock.Elapsed.TotalSeconds) + "/s",
            }, false));
        }

        Say("[ExtractAudio] Destination: " + dest);
        string loc = One("--ffmpeg-location");
        var a = new StringBuilder("-hide_banner -loglevel error -nostdin -f lavfi -i sine=frequency=440:duration=" + dur + " ");
        string q = One("--audio-quality");
        if (q != null && q.EndsWith("K", StringComparison.OrdinalIgnoreCase)) a.Append("-b:a ").Append(q.ToLowerInvariant()).Append(' ');
        if (Opt("--embed-metadata").Any()) a.Append("-metadata title=").Append(Q(f["title"])).Append(" -metadata artist=").Append(Q(f["channel"])).Append(' ');
        a.Append("-y ").Append(Q(dest));
        var info = new ProcessStartInfo(loc == null ? "ffmpeg" : Directory.Exists(loc) ? Path.Combine(loc, "ffmpeg.exe") : loc, a.ToString())
        { UseShellExecute = false, RedirectStandardError = true };
        string err;
        int code;
        try
        {
            using (Process p = Process.Start(info)) { err = p.StandardError.ReadToEnd(); p.WaitForExit(); code = p.ExitCode; }
        }
        catch (Exception ex) { err = ex.Message; code = -1; }
        if (code != 0) { Err("Postprocessing: audio conversion failed: " + err.Trim()); return false; }
        if (Opt("--embed-metadata").Any()) Say("[Metadata] Adding metadata to \"" + dest + "\"");
        f["filepath"] = dest;
        Print("after_move", f);
        return true;
    }

    /// <summary>
    /// Output template: %(a,b|default)s, .NB cuts to N bytes, 02d pads numbers, %% is a percent
    /// sign; a missing field gives NA. In file names (file) the fields lose the characters that
    /// file names can't hold.
    /// </summary>
    static string Fill(string t, Dictionary<string, string> f, bool file)
    {
        // Only a subset of yt-dlp's template is read: the s, d and B conversions on flat names,
        // with no arithmetic, date formats or nested field traversal.
        return Regex.Replace(t, @"%(%|\((?<k>[^)]*)\)(?<z>0?)(?<w>\d*)(?:\.(?<p>\d+))?(?<c>[sdB]))", m =>
        {
            if (m.Value == "%%") return "%";
            string k = m.Groups["k"].Value, def = null, p = m.Groups["p"].Value, x;
            int bar = k.IndexOf('|'), w = m.Groups["w"].Length > 0 ? int.Parse(m.Groups["w"].Value) : 0;
            if (bar >= 0) { def = k.Substring(bar + 1); k = k.Substring(0, bar); }
            string v = k.Split(',').Select(n => n.Trim()).Select(n => f.TryGetValue(n.StartsWith("info.") ? n.Substring(5) : n, out x) ? x : null)
                .FirstOrDefault(n => n != null) ?? def ?? "NA";
            double d = 0;
            bool number = m.Groups["c"].Value == "d" && double.TryParse(v, NumberStyles.Float, Inv, out d);
            if (number) v = ((long)d).ToString(Inv);
            if (file) v = Opt("--windows-filenames").Any()
                ? string.Concat(v.Select(c => "<>:\"/\\|?*".IndexOf(c) < 0 ? c : "＜＞：＂⧸⧹｜？＊"["<>:\"/\\|?*".IndexOf(c)]))
                : v.Replace("/", "⧸");
            if (p.Length > 0 && m.Groups["c"].Value == "B")
                while (Encoding.UTF8.GetByteCount(v) > int.Parse(p)) v = v.Substring(0, v.Length - 1);
            else if (p.Length > 0 && v.Length > int.Parse(p)) v = v.Substring(0, int.Parse(p));
            return v.PadLeft(w, number && m.Groups["z"].Length > 0 ? '0' : ' ');
        });
    }

    static string Bytes(double b)
    {
        return b >= 1048576 ? (b / 1048576).ToString("0.00", Inv) + "MiB" : (b / 1024).ToString("0.00", Inv) + "KiB";
    }

    /// <summary>Quotes one argument for ProcessStartInfo.Arguments, which Mono reads like a shell.</summary>
    static string Q(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
}
