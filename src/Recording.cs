/*
 * Runs one recording on its own background thread. Run chooses a path from the URL: system sound
 * through WASAPI, an HTTP/ICY stream read here, or anything else handed whole to ffmpeg. It always
 * closes the current file and the meter at the end. Audio reaches disk through one sink, either a
 * raw FileStream or an ffmpeg process fed on stdin; Write opens that sink lazily, and it is
 * reopened on an ICY title change when SplitByTitle is set. Stop may be called from another
 * thread: it sets a flag and an event, then under gate disposes the live response or sends q to
 * the running ffmpeg. Volatile public fields let a UI poll status, title, file and byte count
 * while the worker writes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EnregistreurRadio {

public sealed class Recording {
    public string StationName, Url, OutputFolder;
    public AudioFormat Format;
    public int Bitrate;
    /// <summary>
    /// Local time after which every loop stops; null records until Stop or an error that ends the
    /// run. RunDirect also turns it into an ffmpeg -t limit.
    /// </summary>
    public DateTime? Deadline;
    public bool AutoReconnect, SplitByTitle, FromSchedule;
    /// <summary>
    /// Set when the object is constructed, not when Start runs.
    /// </summary>
    public DateTime Started = DateTime.Now;
    public DateTime? Ended;
    /// <summary>
    /// The worker writes these and other threads poll them; the worker itself replaces Status with
    /// "Arrêté", "Terminé" or an error text at the end.
    /// </summary>
    public volatile string Status = "Connexion…";
    public volatile string CurrentTitle = "";
    public volatile string CurrentFile = "";
    public volatile bool Running = true;
    public volatile bool Failed;
    /// <summary>
    /// Every output path in creation order. The worker takes lock(Files) for each add and remove,
    /// and a file that stays empty is removed again.
    /// </summary>
    public readonly List<string> Files = new List<string>();
    /// <summary>
    /// Total size of files already closed, added with Interlocked; TotalBytes adds the open file's
    /// size to it.
    /// </summary>
    long completedBytes;
    /// <summary>
    /// Makes Stop run only once and is tested by every loop, including the retry logic, so a stop
    /// is never treated as a failure.
    /// </summary>
    volatile bool stopRequested;
    Thread thread;
    /// <summary>
    /// Whatever the worker is currently blocked on, published under gate so Stop can dispose or
    /// quit it from another thread.
    /// </summary>
    StreamResponse currentResp;
    Process currentProc;
    /// <summary>
    /// Wakes RetryAfter's backoff wait and the capture poll at once when Stop is called.
    /// </summary>
    readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
    readonly object gate = new object();

    /// <summary>
    /// At most one of rawSink and ffSink is non-null while a file is open; ffIn is ffSink's stdin;
    /// sinkPath is null between files.
    /// </summary>
    Stream rawSink;
    Process ffSink;
    Stream ffIn;
    string sinkPath;
    /// <summary>
    /// Container taken from the first response's Content-Type (mp3, aac, ogg, flac or null) and
    /// kept across reconnects.
    /// </summary>
    string sourceKind;
    /// <summary>
    /// Rolling tail of ffmpeg's stderr for LastError, locked because reader threads append to it.
    /// </summary>
    readonly System.Text.StringBuilder ffErr = new System.Text.StringBuilder();
    static readonly System.Text.RegularExpressions.Regex titleRx =
        new System.Text.RegularExpressions.Regex(@"^\s*StreamTitle\s*:\s*(.*)$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Holds stream bytes received before the first ICY metadata block, so they land in the file
    /// named after the first title; null when not buffering.
    /// </summary>
    MemoryStream pending;
    /// <summary>
    /// Stays set across reconnects, so the start-of-stream buffering happens only once per
    /// recording.
    /// </summary>
    bool gotFirstMeta;
    /// <summary>
    /// ffmpeg input options for raw capture PCM, built as "-f &lt;format&gt; -ar &lt;rate&gt; -ac
    /// &lt;channels&gt;"; null for network streams, which is how OpenSink tells the two apart.
    /// </summary>
    string pcmInput;
    int pcmChannels;

    /// <summary>
    /// Errors that end the recording without retry; both run loops catch it before their generic
    /// handler.
    /// </summary>
    sealed class FatalException : Exception {
        public FatalException(string m) : base(m) { }
    }

    /// <summary>
    /// Closed files plus the open file's size read from disk; any IO error counts the open file as
    /// 0.
    /// </summary>
    public long TotalBytes {
        get {
            long cur = 0;
            try {
                // CurrentFile is read once into a local, because the worker may reset it to ""
                // between the check and the FileInfo call.
                string f = CurrentFile;
                if (!string.IsNullOrEmpty(f) && File.Exists(f)) cur = new FileInfo(f).Length;
            } catch { }
            return Interlocked.Read(ref completedBytes) + cur;
        }
    }

    /// <summary>
    /// Runs Run on a background thread, so an unfinished recording does not keep the process alive.
    /// </summary>
    public void Start() {
        thread = new Thread(Run) { IsBackground = true, Name = "Enregistrement " + StationName };
        thread.Start();
    }

    /// <summary>
    /// RunIcy treats any exception raised while stopRequested is set as a stop, not a failure.
    /// ffmpeg gets q on stdin to finish its file and is killed if it is still running 10 s later;
    /// that wait runs on the thread pool, so the caller never blocks.
    /// </summary>
    public void Stop() {
        if (stopRequested) return;
        stopRequested = true;
        stopEvent.Set();
        lock (gate) {
            try { currentResp?.Dispose(); } catch { }
            Process p = currentProc;
            if (p != null) {
                try { p.StandardInput.Write("q"); p.StandardInput.Flush(); } catch { }
                ThreadPool.QueueUserWorkItem(_ => {
                    try { if (!p.WaitForExit(10000)) p.Kill(); } catch { }
                });
            }
        }
    }

    /// <summary>
    /// True when no thread was started or when it ended within ms.
    /// </summary>
    public bool Join(int ms) {
        return thread == null || thread.Join(ms);
    }

    bool DeadlinePassed { get { return Deadline.HasValue && DateTime.Now >= Deadline.Value; } }

    /// <summary>
    /// Worker body. The finally block runs on every path: it closes the sink (which also flushes
    /// buffered bytes) and the meter, and sets the final Status before Running goes false. The
    /// pacer thread also ends once Running is false.
    /// </summary>
    void Run() {
        try {
            Directory.CreateDirectory(OutputFolder);
            // Capture URLs are tested first, then HTTP; anything else goes straight to ffmpeg.
            if (Wasapi.IsAudioUrl(Url)) RunWasapi();
            else if (Net.IsHttp(Url)) RunIcy();
            else RunDirect(Url);
        } catch (Exception ex) {
            Fail(ex.Message);
        } finally {
            try { CloseSink(); } catch { }
            StopMeter();
            Ended = DateTime.Now;
            if (!Failed) Status = stopRequested ? "Arrêté" : "Terminé";
            Running = false;
        }
    }

    void Fail(string msg) {
        Failed = true;
        Status = "Erreur : " + msg;
    }

    // ------------------------------------------------------------------
    // Flux ICY/HTTP, y compris HLS, avec reconnexion
    // ------------------------------------------------------------------
    void RunIcy() {
        // Consecutive failures, reset after each successful connection; everConnected changes how
        // many first failures are tolerated.
        int failures = 0;
        bool everConnected = false;

        while (!stopRequested && !DeadlinePassed) {
            StreamResponse resp;
            OpenResult opened;
            try {
                // Net.Open either gives an HLS address or an open response.
                opened = Net.Open(Url, 0);
            } catch (Exception ex) {
                if (stopRequested) break;
                if (!RetryAfter(ex, ++failures, everConnected)) break;
                continue;
            }
            // An HLS address hands the whole job to RunDirect, and this loop never resumes.
            if (opened.HlsUrl != null) { RunDirect(opened.HlsUrl); return; }
            resp = opened.Response;

            lock (gate) currentResp = resp;
            try {
                // Checked after publishing the response: either Stop saw it under gate, or this
                // test sees the flag.
                if (stopRequested) break;
                if (sourceKind == null) sourceKind = KindFromContentType(resp.ContentType);
                // Returns at once if a meter is already running, so reconnects reuse the same
                // decoder.
                StartMeter();
                everConnected = true;
                failures = 0;
                Status = "Enregistrement";

                // ReadLoop returns normally only on end of stream, stop or deadline; an orderly
                // close by the server becomes an IOException so it goes through the retry path.
                ReadLoop(resp.Body, resp.MetaInt);
                if (stopRequested || DeadlinePassed) break;
                throw new IOException("Le serveur a fermé la connexion.");
            } catch (FatalException ex) {
                Fail(ex.Message); break;
            } catch (Exception ex) {
                if (stopRequested) break;
                if (!RetryAfter(ex, ++failures, everConnected)) break;
            } finally {
                // Cleared under gate before disposal, so Stop never reaches a response this loop
                // has finished with.
                lock (gate) currentResp = null;
                resp.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns true to try again. Before any successful connection the third failure gives up; once
    /// connected it retries without limit while AutoReconnect holds. The delay is 3 s per failure,
    /// capped at 30: failure 1 waits 3 s, failure 4 waits 12 s, failure 10 or later 30 s.
    /// </summary>
    bool RetryAfter(Exception ex, int failures, bool everConnected) {
        // Tasks wrap the real error, so its base message is shown instead.
        string msg = ex is AggregateException ? ex.GetBaseException().Message : ex.Message;
        if (!AutoReconnect || (!everConnected && failures >= 3)) {
            Fail(msg);
            return false;
        }
        int delay = Math.Min(30, 3 * failures);
        Status = "Reconnexion dans " + delay + " s (tentative " + failures + ") — " + msg;
        // Returns early when Stop sets the event.
        stopEvent.WaitOne(delay * 1000);
        if (!stopRequested) Status = "Reconnexion…";
        return !stopRequested;
    }

    /// <summary>
    /// Substring tests in this order: "audio/mpeg" gives mp3 and "audio/aacp" gives aac. An unknown
    /// type gives null, which makes OpenSink transcode to MP3.
    /// </summary>
    static string KindFromContentType(string ct) {
        if (ct.Contains("mpeg") || ct.Contains("mp3")) return "mp3";
        if (ct.Contains("aac") || ct.Contains("mp4a")) return "aac";
        if (ct.Contains("ogg") || ct.Contains("opus") || ct.Contains("vorbis")) return "ogg";
        if (ct.Contains("flac")) return "flac";
        return null;
    }

    /// <summary>
    /// In ICY streams, every metaInt audio bytes are followed by one length byte; that byte times
    /// 16 is the size of the metadata block. Reads are capped at the bytes left before the next
    /// block, so they never cross into it. Example: with metaInt 8192, at most 8192 bytes are read,
    /// then a length byte of 2 means 32 bytes of metadata.
    /// </summary>
    void ReadLoop(Stream body, int metaInt) {
        byte[] buf = new byte[16384];
        int until = metaInt;

        // Tampon jusqu'à reconnaître le titre en cours. Les premières
        // secondes sont donc conservées dans le bon fichier au lieu d'en
        // être amputées. Pas de tampon du tout sans découpage ni ICY.
        if (SplitByTitle && metaInt > 0 && !gotFirstMeta && pending == null) pending = new MemoryStream();

        while (!stopRequested && !DeadlinePassed) {
            int want = metaInt > 0 ? Math.Min(buf.Length, until) : buf.Length;
            // metaInt 0 means the server sends no metadata, so full buffers are read.
            int n = body.Read(buf, 0, want);
            if (n <= 0) break; // fin du flux

            // The meter sees every audio byte, buffered ones included.
            FeedMeter(buf, n);

            if (pending != null) {
                pending.Write(buf, 0, n);
                // Once buffering is abandoned, pending is null, so later bytes go straight to the
                // file.
                if (pending.Length > 4 * 1024 * 1024) FlushPending(); // reconnaissance ratée
            } else {
                Write(buf, n);
            }

            if (metaInt > 0) {
                until -= n;
                // Reaches exactly 0 because each read was capped at until.
                if (until == 0) {
                    until = metaInt;
                    int lenByte = body.ReadByte();
                    if (lenByte < 0) break;
                    int metaLen = lenByte * 16;
                    if (metaLen > 0) {
                        byte[] meta = new byte[metaLen];
                        // Throws on a truncated block, which RunIcy retries like any other IO
                        // error.
                        ReadFully(body, meta, metaLen);
                        // The block is padded with NULs up to its 16-byte multiple.
                        string raw = Net.DecodeText(meta).TrimEnd('\0');
                        string title = Net.ParseStreamTitle(raw);
                        // The title is recorded before the flush below, so the buffered audio
                        // opens a file named after this title.
                        if (title != null) OnTitle(title);
                    }
                    // Even an empty metadata block ends buffering, so a station that sends no
                    // titles still starts writing at its first block.
                    if (!gotFirstMeta) {
                        gotFirstMeta = true;
                        if (pending != null) FlushPending();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Detaches the buffer first, so Write's OpenSink and later reads see buffering as finished.
    /// GetBuffer avoids a copy; only the first Length bytes are valid.
    /// </summary>
    void FlushPending() {
        MemoryStream p = pending;
        pending = null;
        if (p != null && p.Length > 0) Write(p.GetBuffer(), (int)p.Length);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked for.
    /// </summary>
    static void ReadFully(Stream s, byte[] b, int len) {
        int got = 0;
        while (got < len) {
            int n = s.Read(b, got, len - got);
            if (n <= 0) throw new IOException("Flux interrompu.");
            got += n;
        }
    }

    void OnTitle(string title) {
        if (title == CurrentTitle) return;
        // True when an earlier title exists. While nothing is open yet, the title is only stored,
        // so the first file takes its name.
        bool hadTitle = CurrentTitle.Length > 0;
        CurrentTitle = title;
        // CurrentTitle is already updated, so the reopened file gets the new title in its name and
        // tags.
        if (SplitByTitle && title.Length > 0 && (hadTitle || sinkPath != null)) {
            if (rawSink != null || ffSink != null) {
                CloseSink();
                OpenSink();
            }
        }
    }

    /// <summary>
    /// Opens a file on the first write. An IOException while feeding ffmpeg becomes a
    /// FatalException carrying ffmpeg's last error; an IOException from a raw file propagates as an
    /// ordinary error.
    /// </summary>
    void Write(byte[] b, int n) {
        if (rawSink == null && ffSink == null) OpenSink();
        try {
            if (rawSink != null) rawSink.Write(b, 0, n);
            else ffIn.Write(b, 0, n);
        } catch (IOException) when (ffSink != null) {
            throw new FatalException("conversion interrompue — " + LastError());
        }
    }

    /// <summary>
    /// Raw copy only for the "original" format on a network stream of known kind, with that kind's
    /// extension. An unknown kind in "original" is transcoded to 320k MP3, and a capture in
    /// "original" becomes 16-bit PCM WAV. Every other case uses the chosen format's extension and
    /// codec arguments.
    /// </summary>
    void OpenSink() {
        bool raw = Format.Id == "original" && pcmInput == null;
        // WAV pour une capture système gardée dans son format d'origine
        string ext = Format.Id == "original" && pcmInput != null ? ".wav" : Format.Ext;
        if (raw) {
            if (sourceKind == "mp3" || sourceKind == "aac" || sourceKind == "ogg" || sourceKind == "flac") ext = "." + sourceKind;
            else { raw = false; ext = ".mp3"; }
        }
        sinkPath = BuildPath(ext);
        // The path is recorded before the file exists; CloseSink removes it again if the file
        // stays empty.
        lock (Files) Files.Add(sinkPath);
        CurrentFile = sinkPath;

        if (raw) {
            rawSink = new FileStream(sinkPath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536);
            if (ext == ".mp3") WriteId3(rawSink);
        } else {
            // Capture passes its PCM options. A network stream names its demuxer by kind, or
            // leaves ffmpeg to probe when the kind is unknown.
            string inFmt = pcmInput != null ? pcmInput + " " : sourceKind == "mp3" ? "-f mp3 " : sourceKind == "aac" ? "-f aac " : sourceKind == "ogg" ? "-f ogg " : sourceKind == "flac" ? "-f flac " : "";
            string codec = Format.Id == "original" ? (pcmInput != null ? "-c:a pcm_s16le" : "-c:a libmp3lame -b:a 320k")
                                                   : Format.BuildCodecArgs(Bitrate);
            // Plus de deux voies en capture : on descend à deux.
            if (pcmInput != null && pcmChannels > 2) codec += " -ac 2";
            string args = "-hide_banner -loglevel error " + inFmt + "-i pipe:0 -vn -map 0:a:0 "
                + codec + " " + MetadataArgs() + " -y " + FFmpeg.Quote(sinkPath);
            // Cleared so LastError reports only this process.
            lock (ffErr) ffErr.Clear();
            ffSink = FFmpeg.Start(args, true, false);
            ffIn = ffSink.StandardInput.BaseStream;
            var proc = ffSink;
            // proc is captured in a local so a later reopen cannot change which process this
            // reader drains.
            ThreadPool.QueueUserWorkItem(_ => DrainErrors(proc, null));
        }
    }

    /// <summary>
    /// Writes an ID3v2.3 tag at the start of a raw MP3 file with four UTF-16 text frames. A title
    /// "Foo - Bar" splits on its first " - " into artist Foo and title Bar; without the separator
    /// the whole text is the title and the station stays artist.
    /// </summary>
    void WriteId3(Stream s) {
        // Sans titre, la station et la date en tiennent lieu
        string artist = StationName, title = StationName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), album = StationName;
        string t = CurrentTitle;
        if (SplitByTitle && t.Length > 0) {
            int i = t.IndexOf(" - ", StringComparison.Ordinal);
            if (i > 0) { artist = t.Substring(0, i).Trim(); title = t.Substring(i + 3).Trim(); }
            else title = t;
        }
        var frames = new MemoryStream();
        // Frame layout: 4-char id, 4-byte big-endian size (plain in v2.3, not syncsafe), 2 flag
        // bytes, then the body: encoding byte 1, BOM, UTF-16LE text and a 2-byte terminator. "Hi"
        // gives a 9-byte body.
        void Frame(string id, string text) {
            var fb = new MemoryStream();
            fb.WriteByte(1); // UTF-16 avec marque d'ordre
            // Little-endian preamble, which matches the byte order of Encoding.Unicode below.
            byte[] bom = new System.Text.UnicodeEncoding(false, true).GetPreamble();
            fb.Write(bom, 0, bom.Length);
            byte[] tx = System.Text.Encoding.Unicode.GetBytes(text);
            fb.Write(tx, 0, tx.Length);
            fb.WriteByte(0); fb.WriteByte(0); // terminateur de chaîne
            byte[] hdr = System.Text.Encoding.ASCII.GetBytes(id);
            frames.Write(hdr, 0, 4);
            int len = (int)fb.Length;
            frames.WriteByte((byte)(len >> 24));
            frames.WriteByte((byte)(len >> 16));
            frames.WriteByte((byte)(len >> 8));
            frames.WriteByte((byte)len);
            frames.WriteByte(0); frames.WriteByte(0); // drapeaux
            fb.WriteTo(frames);
        }
        Frame("TIT2", title);
        Frame("TPE1", artist);
        Frame("TALB", album);
        Frame("TENC", "Enregistreur Radio Web");
        // The tag size excludes the 10-byte header and is stored syncsafe, 7 bits per byte: 300
        // becomes 0, 0, 2, 44, since 2×128+44 = 300.
        int size = (int)frames.Length;
        byte[] hdrBuf = { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0,
            (byte)((size >> 21) & 0x7F), (byte)((size >> 14) & 0x7F), (byte)((size >> 7) & 0x7F), (byte)(size & 0x7F) };
        s.Write(hdrBuf, 0, hdrBuf.Length);
        frames.WriteTo(s);
    }

    /// <summary>
    /// Flushing first may itself open a file. Closing ffmpeg's stdin signals end of input; ffmpeg
    /// gets 20 s to finish the file before it is killed. Then the file is counted into
    /// completedBytes, or deleted if empty. Clearing sinkPath and CurrentFile marks that no file is
    /// open.
    /// </summary>
    void CloseSink() {
        FlushPending(); // émission qui se termine avant même le premier titre
        if (rawSink != null) { try { rawSink.Dispose(); } catch { } rawSink = null; }
        if (ffSink != null) {
            try { ffIn.Close(); } catch { }
            try { if (!ffSink.WaitForExit(20000)) ffSink.Kill(); } catch { }
            // The process and its stderr pipe are released now, not left to finalization.
            try { ffSink.StandardError.Close(); } catch { }
            ffSink.Dispose();
            ffSink = null; ffIn = null;
        }
        if (sinkPath != null) {
            try {
                var fi = new FileInfo(sinkPath);
                if (fi.Exists) {
                    if (fi.Length == 0) { fi.Delete(); lock (Files) Files.Remove(sinkPath); }
                    else Interlocked.Add(ref completedBytes, fi.Length);
                }
            } catch { }
            sinkPath = null;
            CurrentFile = "";
        }
    }

    /// <summary>
    /// Same artist/title split as WriteId3, as ffmpeg -metadata options. Without a split title, the
    /// title is the station plus date and time, and the artist is the station.
    /// </summary>
    string MetadataArgs() {
        var b = new System.Text.StringBuilder();
        string t = CurrentTitle;
        if (SplitByTitle && t.Length > 0) {
            int i = t.IndexOf(" - ", StringComparison.Ordinal);
            if (i > 0) {
                b.Append("-metadata artist=").Append(FFmpeg.Quote(t.Substring(0, i).Trim())).Append(' ');
                b.Append("-metadata title=").Append(FFmpeg.Quote(t.Substring(i + 3).Trim())).Append(' ');
            } else {
                b.Append("-metadata title=").Append(FFmpeg.Quote(t)).Append(' ');
            }
            b.Append("-metadata album=").Append(FFmpeg.Quote(StationName));
        } else {
            b.Append("-metadata title=").Append(FFmpeg.Quote(StationName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"))).Append(' ');
            b.Append("-metadata artist=").Append(FFmpeg.Quote(StationName));
        }
        b.Append(" -metadata comment=").Append(FFmpeg.Quote("Enregistré avec Enregistreur Radio Web"));
        return b.ToString();
    }

    // ------------------------------------------------------------------
    // Flux système : la fréquence et le nombre de voies du périphérique
    // varient d'une machine à l'autre, on interroge donc WASAPI et on
    // rouvre le fichier seulement s'il change entre deux connexions.
    // ------------------------------------------------------------------
    void RunWasapi() {
        // Counted as in RunIcy, except that everConnected is set only when data or filled silence
        // is written, not when the device opens.
        int failures = 0;
        bool everConnected = false;

        while (!stopRequested && !DeadlinePassed) {
            Wasapi.Capture cap = null;
            try {
                // The device format is queried again on every connection.
                cap = new Wasapi.Capture(Url);
                string pcm = "-f " + cap.FfmpegFormat + " -ar " + cap.Rate + " -ac " + cap.Channels;
                // A new file starts only when the PCM format changed, for example from 44100 to
                // 48000 Hz; an identical reconnect keeps writing the same file.
                if (pcmInput != null && pcmInput != pcm) CloseSink();
                pcmInput = pcm;
                pcmChannels = cap.Channels;

                // The device name serves as the title, so SplitByTitle names the file after the
                // device.
                CurrentTitle = cap.DeviceName;
                Status = "Enregistrement";
                failures = 0;
                if (rawSink == null && ffSink == null) OpenSink();

                var clock = Stopwatch.StartNew();
                TimeSpan last = TimeSpan.Zero;
                int align = cap.BlockAlign;
                while (!stopRequested && !DeadlinePassed) {
                    // Polls every 10 ms and returns at once on Stop.
                    stopEvent.WaitOne(10);
                    string pf = cap.FfmpegFormat;
                    // Each chunk is both written and metered; got is the number of bytes
                    // delivered.
                    long got = cap.Read((b, n) => { Write(b, n); FeedPcm(b, n, pf); });
                    TimeSpan now = clock.Elapsed;
                    if (got > 0) {
                        last = now;
                        everConnected = true;
                    } else if ((now - last).TotalMilliseconds >= 100) {
                        // Pas de son : on comble par du silence au même rythme,
                        // faute de quoi la durée du fichier et l'heure réelle divergent.
                        long owed = (long)((now - last).TotalSeconds * cap.Rate) * align;
                        // Debt in whole frames: elapsed seconds × rate, times bytes per frame. At
                        // 48000 Hz with 8-byte frames, a 0.1 s gap owes 38400 bytes. Chunks are
                        // cut to a multiple of align, for example 65532 bytes for 6-byte frames,
                        // so frames never split.
                        while (owed > 0) {
                            int z = (int)Math.Min(zeros.Length - zeros.Length % align, owed);
                            Write(zeros, z);
                            owed -= z;
                        }
                        last = now;
                        everConnected = true;
                        // A level of 0 refreshes the data timer but not the sound timer.
                        ReportLevel(0);
                    }
                }
                // The inner loop ends only on stop or deadline.
                break;
            } catch (FatalException ex) {
                Fail(ex.Message); break;
            } catch (Exception ex) {
                if (stopRequested) break;
                if (!RetryAfter(ex, ++failures, everConnected)) break;
            } finally {
                // The capture is disposed on every pass, but the sink stays open across
                // reconnects.
                if (cap != null) cap.Dispose();
            }
        }
    }

    // Silence servant à combler les lacunes d'un périphérique muet.
    static readonly byte[] zeros = new byte[65536];

    // ------------------------------------------------------------------
    // Vumètre
    // ------------------------------------------------------------------
    const float SoundThreshold = 0.003f;
    /// <summary>
    /// Guards peak, which the worker and the pacer update while the UI takes it.
    /// </summary>
    readonly object levelLock = new object();
    /// <summary>
    /// 100 ms levels waiting for the pacer, capped at 200 entries (20 s).
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<float> levelQueue = new System.Collections.Concurrent.ConcurrentQueue<float>();
    float peak;
    /// <summary>
    /// UTC ticks of the last level and of the last level above SoundThreshold; 0 means never.
    /// </summary>
    long lastDataTicks;
    long lastSoundTicks;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so only one pacer thread ever starts.
    /// </summary>
    int pacerStarted;
    Process meter;
    System.Collections.Concurrent.BlockingCollection<byte[]> meterQ;

    /// <summary>
    /// Returns and resets the peak, so each poll gets the maximum since the previous one.
    /// </summary>
    public float TakePeak() {
        lock (levelLock) { float x = peak; peak = 0f; return x; }
    }

    /// <summary>
    /// Before any data it returns 1e9 s; ticks divided by 1e7 gives seconds.
    /// </summary>
    public double SecondsSinceData { get { return lastDataTicks == 0 ? 1e9 : (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastDataTicks)) / 1e7; } }
    public double SecondsSinceSound { get { return lastSoundTicks == 0 ? 1e9 : (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastSoundTicks)) / 1e7; } }

    void ReportLevel(float p) {
        lock (levelLock) { if (p > peak) peak = p; }
        long now = DateTime.UtcNow.Ticks;
        Interlocked.Exchange(ref lastDataTicks, now);
        if (p > SoundThreshold) Interlocked.Exchange(ref lastSoundTicks, now);
    }

    // Crête d'un bloc PCM brut venu de la capture système.
    void FeedPcm(byte[] b, int n, string fmt) {
        float max = 0;
        if (fmt == "f32le") {
            for (int j = 0; j + 3 < n; j += 4) { float v = Math.Abs(BitConverter.ToSingle(b, j)); if (v > max) max = v; }
        } else if (fmt == "s16le") {
            for (int j = 0; j + 1 < n; j += 2) { int v = (short)(b[j] | (b[j + 1] << 8)); if (v < 0) v = -v; if (v > max) max = v; }
            max /= 32768f;
        } else if (fmt == "s24le") {
            for (int j = 0; j + 2 < n; j += 3) {
                // Shifting left 8 then arithmetically right 8 sign-extends 24 bits: bytes 00 00 80
                // give -8388608, so a level of 1.0.
                int v = ((b[j] | (b[j + 1] << 8) | (b[j + 2] << 16)) << 8) >> 8;
                if (v < 0) v = -v; if (v > max) max = v;
            }
            max /= 8388608f;
        } else if (fmt == "s32le") {
            // Held in a long, so negating -2147483648 cannot overflow.
            for (int j = 0; j + 3 < n; j += 4) { long v = BitConverter.ToInt32(b, j); if (v < 0) v = -v; if (v > max) max = v; }
            max /= 2147483648f;
        } else {
            return;
        }
        ReportLevel(Math.Min(1f, max));
    }

    // Lit un flux mono s16le 8 kHz et met en file l'amplitude crête de
    // chaque tranche de 100 ms.
    void ReadLevels(Stream s) {
        // StartPacer is idempotent, so both stream paths may call it.
        StartPacer();
        byte[] b = new byte[1600]; // 100 ms à 8 kHz mono, multiple de deux
        int n = 0;
        try {
            int k;
            while ((k = s.Read(b, n, b.Length - n)) > 0) {
                n += k;
                if (n < b.Length) continue;
                int max = 0;
                for (int i = 0; i + 1 < n; i += 2) {
                    int v = (short)(b[i] | (b[i + 1] << 8));
                    if (v < 0) v = -v;
                    if (v > max) max = v;
                }
                levelQueue.Enqueue(max / 32768f);
                // Drops the oldest levels first.
                while (levelQueue.Count > 200) levelQueue.TryDequeue(out _);
                n = 0;
            }
        } catch { }
    }

    // Cadence fixe : un niveau de la file toutes les 100 ms, recalé sur
    // l'horloge en cas de gros retard.
    void StartPacer() {
        // Releases one level per 100 ms tick, timed against absolute elapsed time so sleeps do not
        // drift. More than 1 s behind, step jumps to the present and missed ticks are skipped, not
        // replayed.
        if (Interlocked.Exchange(ref pacerStarted, 1) == 1) return;
        new Thread(delegate() {
            var clock = Stopwatch.StartNew();
            long step = 0;
            while (Running) {
                step++;
                // Step 5 at 480 ms waits 20 ms. Step 5 at 1620 ms gives -1120, so step becomes 16
                // and the next tick is at 1700 ms.
                int wait = (int)(step * 100 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
                else if (wait < -1000) step = clock.ElapsedMilliseconds / 100;
                float p;
                if (levelQueue.TryDequeue(out p)) ReportLevel(p);
            }
        }) { IsBackground = true, Name = "Vumètre" }.Start();
    }

    // Décode à part le flux reçu pour en mesurer le niveau.
    void StartMeter() {
        // One decoding process per recording, reused across reconnects. A bounded queue and a
        // writer thread keep ReadLoop off the meter's stdin; a second thread reads the decoded
        // PCM. If ffmpeg fails to start, recording goes on without a meter.
        if (meter != null) return;
        try {
            string fmt = sourceKind == "mp3" ? "-f mp3 " : sourceKind == "aac" ? "-f aac " : sourceKind == "ogg" ? "-f ogg " : sourceKind == "flac" ? "-f flac " : "";
            // Short probing; mono 8 kHz s16le on stdout matches ReadLevels' 1600-byte blocks.
            meter = FFmpeg.Start("-hide_banner -loglevel quiet -probesize 65536 -analyzeduration 500000 "
                + fmt + "-i pipe:0 -vn -ac 1 -ar 8000 -f s16le -flush_packets 1 pipe:1", true, true);
            meterQ = new System.Collections.Concurrent.BlockingCollection<byte[]>(256);
            var p = meter; var q = meterQ;
            new Thread(delegate() {
                // Ends when StopMeter completes the queue, then closes stdin so ffmpeg reaches end
                // of input.
                try { foreach (var chunk in q.GetConsumingEnumerable()) p.StandardInput.BaseStream.Write(chunk, 0, chunk.Length); } catch { }
                try { p.StandardInput.Close(); } catch { }
            }) { IsBackground = true }.Start();
            new Thread(delegate() { ReadLevels(p.StandardOutput.BaseStream); }) { IsBackground = true }.Start();
        } catch { meter = null; meterQ = null; }
    }

    // Jamais une écriture bloquante : le bloc est abandonné si la file est pleine.
    void FeedMeter(byte[] b, int n) {
        var q = meterQ;
        if (q == null || q.IsAddingCompleted) return;
        // Copied because ReadLoop reuses buf on its next read.
        var copy = new byte[n];
        Buffer.BlockCopy(b, 0, copy, 0, n);
        q.TryAdd(copy);
    }

    // Jamais un WaitForExit bloquant l'arrêt de l'application.
    void StopMeter() {
        // Fields are detached first so FeedMeter sees null. Completing the queue ends the writer
        // thread; ffmpeg gets 3 s on the pool before it is killed.
        var p = meter; var q = meterQ;
        meter = null; meterQ = null;
        try { if (q != null) q.CompleteAdding(); } catch { }
        if (p != null) ThreadPool.QueueUserWorkItem(delegate {
            try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
        });
    }

    // ------------------------------------------------------------------
    // Flux direct géré par ffmpeg (M3U, PLS, HLS) avec reconnexion
    // ------------------------------------------------------------------
    void RunDirect(string url) {
        // The codec is chosen once per recording: "original" probes the stream and copies it,
        // falling back to 320k MP3 when CopyFor returns false. Each pass of the loop then writes a
        // new file from a new ffmpeg run.
        string codec, ext;
        if (Format.Id == "original") {
            // On sonde le codec du flux pour le copier tel quel.
            Status = "Analyse du flux…";
            if (!FFmpeg.CopyFor(FFmpeg.ProbeCodec(url), out ext, out codec)) { ext = ".mp3"; codec = "-c:a libmp3lame -b:a 320k"; }
        } else {
            ext = Format.Ext;
            codec = Format.BuildCodecArgs(Bitrate);
        }

        int attempt = 0;
        bool everConnected = false;
        while (!stopRequested && !DeadlinePassed) {
            string file = BuildPath(ext);
            lock (Files) Files.Add(file);
            CurrentFile = file;

            // Remaining seconds rounded up, at least 1: 90.2 s left gives -t 91.
            int secs = Deadline.HasValue ? Math.Max(1, (int)Math.Ceiling((Deadline.Value - DateTime.Now).TotalSeconds)) : 0;
            string dur = Deadline.HasValue ? " -t " + secs : "";
            // Deux sorties : le fichier, et le son décodé en mono 8 kHz
            // pour le vumètre, limitées à la même durée.
            string args = "-hide_banner -loglevel info -nostats "
                + FFmpeg.InputOptions(url) + " -i " + FFmpeg.Quote(url)
                + " -vn -map 0:a:0 " + codec + dur + " " + MetadataArgs() + " -y " + FFmpeg.Quote(file)
                + " -vn -map 0:a:0 -ac 1 -ar 8000" + dur + " -f s16le -flush_packets 1 pipe:1";
            lock (ffErr) ffErr.Clear();

            Process proc = FFmpeg.Start(args, true, true);
            // A new reader thread per process feeds the shared level queue.
            new Thread(delegate() { ReadLevels(proc.StandardOutput.BaseStream); }) { IsBackground = true }.Start();
            lock (gate) currentProc = proc;

            // Arrêt demandé pendant le démarrage de ffmpeg.
            if (stopRequested) {
                // Stop may have run before currentProc was set and found nothing to quit, so q is
                // sent here.
                try { proc.StandardInput.Write("q"); proc.StandardInput.Flush(); } catch { }
            }

            Status = "Enregistrement";

            Thread errThread = new Thread(delegate() {
                // A title line sets Status back to recording, replacing a reconnect message.
                DrainErrors(proc, (t) => { if (t.Length > 0) Status = "Enregistrement"; });
            }) { IsBackground = true };
            errThread.Start();

            DateTime t0 = DateTime.Now;
            // Blocks until ffmpeg exits: after q, at the -t limit, at stream end or on error.
            proc.WaitForExit();
            // Gives the stderr reader up to 3 s to finish, so LastError sees the final lines.
            errThread.Join(3000);

            lock (gate) currentProc = null;
            int exit = -1;
            // If ExitCode throws, -1 is kept and the run counts as a failure.
            try { exit = proc.ExitCode; } catch { }

            try {
                var fi = new FileInfo(file);
                if (fi.Exists) {
                    if (fi.Length == 0) { fi.Delete(); lock (Files) Files.Remove(file); }
                    else Interlocked.Add(ref completedBytes, fi.Length);
                }
            } catch { }
            CurrentFile = "";

            if (stopRequested || DeadlinePassed) break;
            // A clean exit with a deadline means the -t limit ended it when ffmpeg's final report
            // reached it; a stream that ended sooner is reconnected below.
            if (exit == 0 && Deadline.HasValue && ReportedSeconds() >= secs - 1) break; // durée atteinte

            // Un flux qui tenait depuis longtemps doit repartir d'une base propre.
            if ((DateTime.Now - t0).TotalSeconds > 20) { everConnected = true; attempt = 0; }

            // A run longer than 20 s counts as connected and resets attempt, so the backoff
            // restarts at 3 s. A clean exit is reported as the stream ending, anything else by
            // ffmpeg's last error.
            var err = new IOException(exit == 0 ? "Le flux s'est terminé." : LastError());
            if (!RetryAfter(err, ++attempt, everConnected)) break;
        }
    }

    /// <summary>
    /// Reads stderr until EOF or any error. StreamTitle lines update CurrentTitle and the callback
    /// and are not stored. Other lines are appended, and past 4000 characters the oldest 2000 are
    /// dropped, so only a recent tail is kept.
    /// </summary>
    void DrainErrors(Process p, Action<string> onTitle) {
        try {
            string line;
            while ((line = p.StandardError.ReadLine()) != null) {
                var m = titleRx.Match(line);
                if (m.Success) {
                    CurrentTitle = m.Groups[1].Value.Trim();
                    if (onTitle != null) onTitle(CurrentTitle);
                    continue;
                }
                lock (ffErr) {
                    if (ffErr.Length > 4000) ffErr.Remove(0, 2000);
                    ffErr.AppendLine(line);
                }
            }
        } catch { }
    }

    /// <summary>
    /// Scans from the newest line back, skipping progress and banner lines. Returns the first line
    /// with an error keyword, cut to 200 characters; otherwise the newest line as is; with no text
    /// at all, a generic message.
    /// </summary>
    string LastError() {
        string s;
        lock (ffErr) s = ffErr.ToString();
        string[] parts = s.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = parts.Length - 1; i >= 0; i--) {
            string p = parts[i].Trim();
            if (p.Length == 0 || p.StartsWith("Press [q]") || p.StartsWith("Stream mapping") || p.StartsWith("size=")) continue;
            if (p.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
                return p.Length > 200 ? p.Substring(0, 200) : p;
        }
        return parts.Length > 0 ? parts[parts.Length - 1] : "ffmpeg s'est arrêté.";
    }

    /// <summary>
    /// Seconds of the last "time=hh:mm:ss.xx" in ffmpeg's stderr (its final report), 0 without one.
    /// </summary>
    double ReportedSeconds() {
        string s;
        lock (ffErr) s = ffErr.ToString();
        var m = System.Text.RegularExpressions.Regex.Match(s, @"time=(\d+):(\d+):(\d+(?:\.\d+)?)", System.Text.RegularExpressions.RegexOptions.RightToLeft);
        return m.Success ? int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60
            + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
    }

    // ------------------------------------------------------------------
    // Construction des fichiers
    // ------------------------------------------------------------------
    string BuildPath(string ext) {
        // Name is the station (or "Radio") plus a timestamp to the second. With a split title, the
        // stamp stops at the minute and " - title" follows.
        string baseName = Safe(StationName);
        if (baseName.Length == 0) baseName = "Radio";
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH'h'mm'm'ss");
        string name = baseName + " " + stamp;
        string safeTitle = Safe(CurrentTitle);
        if (SplitByTitle && safeTitle.Length > 0) {
            name = baseName + " " + DateTime.Now.ToString("yyyy-MM-dd HH'h'mm") + " - " + safeTitle;
        }
        // Cut at 150 characters before the extension and any counter are added.
        if (name.Length > 150) name = name.Substring(0, 150).TrimEnd();
        string path = Path.Combine(OutputFolder, name + ext);
        // An existing file gets " (2)", " (3)" and so on until the name is free.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(OutputFolder, name + " (" + n + ")" + ext);
        return path;
    }

    /// <summary>
    /// Replaces invalid filename characters and control characters with '_', collapses whitespace
    /// runs to one space, trims, and drops trailing dots: "A/B.." becomes "A_B". null or empty
    /// gives "".
    /// </summary>
    static string Safe(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        char[] bad = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder();
        foreach (char c in s) sb.Append(Array.IndexOf(bad, c) >= 0 || c < 0x20 ? '_' : c);
        return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
    }
}

}
