/*
 * Turns pasted links, search picks and copied clipboard links into YtDownload jobs held in one
 * shared items list, and runs at most two of them at a time. The constructor builds the controls,
 * writes every option change straight to Config through Save, and starts a 400 ms timer that
 * copies job state into the list view. AddLines is the single entry point for the text box, the
 * search dialog and the clipboard watcher. It queues jobs and calls StartPending, and OnFinished
 * calls StartPending again on the UI thread whenever a job ends. A Windows clipboard listener tied
 * to the tab's handle feeds OnClipboard, which either queues a link at once or appends it to the
 * box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EnregistreurRadio {
    /// <summary>Music → MP3 : links from music services (Spotify, Deezer, Apple Music, SoundCloud, YouTube, …) and
    /// plain song names, downloaded and converted to audio files.</summary>
    public class YouTubeTab : TabPage {
        /// <summary>
        /// Cap used by StartPending: with 2, a third queued job waits until OnFinished fires for
        /// one of the first two.
        /// </summary>
        const int MaxParallel = 2;
        readonly Config cfg;
        readonly NotifyIcon tray;

        /// <summary>
        /// Queue and history shared by AddLines, StartPending, RefreshList and the action buttons; job
        /// callbacks reach it only through BeginInvoke, so it is read and changed on the UI thread
        /// here.
        /// </summary>
        readonly List<YtDownload> items = new List<YtDownload>();
        readonly TextBox tbUrls = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), AcceptsReturn = true };
        readonly ComboBox cbFormat = new ComboBox { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox cbQuality = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly CheckBox chkThumb = new CheckBox { Text = "Ajouter la pochette", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
        readonly CheckBox chkPlaylist = new CheckBox { Text = "Liste de lecture entière", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
        readonly TextBox tbFolder = new TextBox { Width = 330 };
        readonly TextBox tbPlName = new TextBox { Width = 260 };
        readonly CheckBox chkM3u = new CheckBox { Text = "Créer le fichier de liste (.m3u8)", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
        readonly Label lblPlHint = new Label { AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(6, 7, 3, 3), Text = "(vide = nom de la liste sur YouTube)" };
        /// <summary>
        /// Owner-drawn so that column 2 can be painted as a bar by DrawProgress, while every other
        /// column asks for default drawing.
        /// </summary>
        readonly ListView lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable, OwnerDraw = true };
        readonly Label lblModule = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(12, 9, 3, 3) };
        /// <summary>
        /// Drives RefreshList, so job progress reaches the list by polling instead of the jobs
        /// touching controls.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 400 };

        // search on YouTube
        readonly TextBox tbSearch = new TextBox { Width = 420, Font = new Font("Segoe UI", 10f) };

        // clipboard watcher ("Share → Copy link" in YouTube)
        readonly CheckBox chkClip = new CheckBox { Text = "Surveiller le presse-papiers (« Partager → Copier le lien »)", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
        readonly CheckBox chkAuto = new CheckBox { Text = "Télécharger aussitôt", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
        readonly Label lblClip = new Label { AutoSize = true, ForeColor = Color.FromArgb(20, 120, 50), Margin = new Padding(12, 7, 3, 3) };
        /// <summary>
        /// Last link-like clipboard text that OnClipboard acted on, so the same copy reported more
        /// than once is handled only once.
        /// </summary>
        string lastClip = "";

        public YouTubeTab(Config cfg, NotifyIcon tray) : base("YouTube → MP3") {
            this.cfg = cfg;
            this.tray = tray;
            Padding = new Padding(8);

            // ---- URLs box ----
            var grp = new GroupBox { Text = "Liens YouTube, Spotify, Deezer, Apple Music, SoundCloud… ou noms de chansons « Artiste - Titre » (un par ligne)", Dock = DockStyle.Top, Height = 118, Padding = new Padding(8) };
            var rowS = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(0, 0, 0, 6) };
            rowS.Controls.Add(UI.Lbl("Rechercher sur YouTube :"));
            rowS.Controls.Add(tbSearch);
            var bSearch = new Button { Text = "🔍  Rechercher", AutoSize = true, MinimumSize = new Size(0, 28) };
            bSearch.Click += (o, e) => DoSearch();
            tbSearch.KeyDown += (o, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoSearch(); } };
            rowS.Controls.Add(bSearch);
            var bPaste = new Button { Text = "Coller", Dock = DockStyle.Right, Width = 80 };
            bPaste.Click += (o, e) => PasteFromClipboard(true);
            grp.Controls.Add(tbUrls);
            grp.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 6 });
            grp.Controls.Add(bPaste);

            // ---- options ----
            foreach (var f in YtFormat.All) cbFormat.Items.Add(f);
            cbFormat.SelectedItem = YtFormat.Find(cfg.YtFormat);
            foreach (int b in YtFormat.Bitrates) cbQuality.Items.Add(b + " kb/s");
            { int i = Array.IndexOf(YtFormat.Bitrates, cfg.YtBitrate); cbQuality.SelectedIndex = i >= 0 ? i : 3; }
            chkThumb.Checked = cfg.YtThumbnail;
            chkPlaylist.Checked = cfg.YtPlaylist;
            tbFolder.Text = cfg.YtFolder;
            cbFormat.SelectedIndexChanged += (o, e) => { UpdateEnabled(); Save(); };
            cbQuality.SelectedIndexChanged += (o, e) => Save();
            chkThumb.CheckedChanged += (o, e) => Save();
            chkPlaylist.CheckedChanged += (o, e) => { UpdateEnabled(); Save(); };
            chkM3u.Checked = cfg.YtM3u;
            chkM3u.CheckedChanged += (o, e) => Save();
            tbUrls.TextChanged += (o, e) => {
                // An http line that IsPlaylistOnly accepts turns whole-playlist mode on
                // automatically; this handler never turns it off.
                if (!chkPlaylist.Checked && tbUrls.Lines.Any(l => YtDownload.IsPlaylistOnly(l.Trim()) && l.Trim().StartsWith("http")))
                    chkPlaylist.Checked = true;
            };
            tbFolder.Leave += (o, e) => Save();
            // Run once so the enabled states match the restored format before the user changes
            // anything.
            UpdateEnabled();

            var rowOpts = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
            rowOpts.Controls.Add(UI.Lbl("Format :")); rowOpts.Controls.Add(cbFormat);
            rowOpts.Controls.Add(UI.Lbl("Qualité :")); rowOpts.Controls.Add(cbQuality);
            rowOpts.Controls.Add(chkThumb);
            rowOpts.Controls.Add(chkPlaylist);

            var rowDir = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
            rowDir.Controls.Add(UI.Lbl("Dossier :")); rowDir.Controls.Add(tbFolder);
            var bBrowse = new Button { Text = "…", AutoSize = true, MinimumSize = new Size(0, 26) };
            bBrowse.Click += (o, e) => Browse();
            rowDir.Controls.Add(bBrowse);
            var bGo = new Button {
                Text = "⬇  Télécharger et convertir", AutoSize = true, MinimumSize = new Size(230, 36),
                Margin = new Padding(16, 0, 3, 3),
                BackColor = Color.FromArgb(200, 30, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10.5f), Cursor = Cursors.Hand
            };
            bGo.FlatAppearance.BorderSize = 0;
            bGo.Click += (o, e) => AddDownloads();
            rowDir.Controls.Add(bGo);

            var rowName = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 2) };
            rowName.Controls.Add(UI.Lbl("Nom de la liste :"));
            rowName.Controls.Add(tbPlName);
            rowName.Controls.Add(lblPlHint);
            rowName.Controls.Add(chkM3u);

            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 2) };
            chkClip.Checked = cfg.YtWatchClipboard;
            chkAuto.Checked = cfg.YtAutoStart;
            chkClip.CheckedChanged += (o, e) => { chkAuto.Enabled = chkClip.Checked; Save(); };
            chkAuto.CheckedChanged += (o, e) => Save();
            chkAuto.Enabled = chkClip.Checked;
            row.Controls.Add(chkClip);
            row.Controls.Add(chkAuto);
            row.Controls.Add(lblClip);

            var legal = new Label {
                Dock = DockStyle.Top, AutoSize = false, Height = 24, ForeColor = Color.DimGray,
                Text = "Téléchargez seulement des contenus que vous avez le droit de copier (vos propres vidéos, musique libre de droits, contenus autorisés)."
            };

            // ---- list ----
            lv.Columns.Add("Titre", 300);
            lv.Columns.Add("État", 220);
            lv.Columns.Add("Progression", 130);
            lv.Columns.Add("Taille", 80);
            lv.Columns.Add("Vitesse", 80);
            lv.Columns.Add("Lien", 260);
            lv.DrawColumnHeader += (o, e) => { e.DrawDefault = true; };
            // Rows are painted cell by cell in DrawSubItem, so DrawItem deliberately does nothing.
            lv.DrawItem += (o, e) => { };
            lv.DrawSubItem += (o, e) => {
                if (e.ColumnIndex != 2) { e.DrawDefault = true; return; }
                // Tag always holds the job attached when RefreshList created the row.
                var d = (YtDownload)e.Item.Tag;
                DrawProgress(e.Graphics, e.Bounds, d, e.Item.Selected && lv.Focused);
            };
            lv.DoubleClick += (o, e) => OpenFile();
            // Sets the protected DoubleBuffered property through reflection to cut flicker from
            // the timer repaints; if that fails, the list just draws unbuffered.
            try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(lv, true, null); } catch { }

            var grpL = new GroupBox { Text = "Téléchargements", Dock = DockStyle.Fill, Padding = new Padding(8) };
            grpL.Controls.Add(lv);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            actions.Controls.Add(Btn("Annuler", (o, e) => { foreach (ListViewItem it in lv.SelectedItems) ((YtDownload)it.Tag).Cancel(); }));
            actions.Controls.Add(Btn("Écouter", (o, e) => OpenFile()));
            actions.Controls.Add(Btn("Ouvrir le dossier", (o, e) => OpenFolder()));
            actions.Controls.Add(Btn("Retirer les terminés", (o, e) => { items.RemoveAll(d => d.Done); RefreshList(); }));
            actions.Controls.Add(Btn("Mettre à jour yt-dlp", (o, e) => UpdateModule()));
            actions.Controls.Add(lblModule);
            grpL.Controls.Add(actions);

            // Docked controls added last are laid out first, so rowS ends up at the very top, then
            // grp, rowOpts and the other rows, and grpL fills what is left.
            Controls.Add(grpL);
            Controls.Add(legal);
            Controls.Add(row);
            Controls.Add(rowDir);
            Controls.Add(rowName);
            Controls.Add(rowOpts);
            Controls.Add(grp);
            Controls.Add(rowS);

            lblModule.Text = YtTools.Installed ? "Module YouTube installé" : "Le module YouTube (≈ 60 Mo) sera installé au premier téléchargement.";

            timer.Tick += (o, e) => RefreshList();
            timer.Start();
        }

        internal static Button Btn(string t, EventHandler h) {
            var b = new Button { Text = t, AutoSize = true, MinimumSize = new Size(0, 28), Margin = new Padding(0, 0, 6, 0) };
            b.Click += h;
            return b;
        }

        void UpdateEnabled() {
            var f = (YtFormat)cbFormat.SelectedItem;
            cbQuality.Enabled = f.UsesBitrate;
            chkThumb.Enabled = f.Thumbnail;
            // The list-name box, its hint and the m3u option stay enabled whatever the format or
            // playlist setting.
            tbPlName.Enabled = chkM3u.Enabled = lblPlHint.Enabled = true;
        }

        /// <summary>
        /// Reads every option control and writes all of them to cfg, so any handler can call it
        /// without knowing which setting changed.
        /// </summary>
        internal void Save() {
            cfg.YtFormat = ((YtFormat)cbFormat.SelectedItem).Id;
            // Math.Max maps a SelectedIndex of -1 (nothing selected) to the first bitrate instead
            // of throwing.
            cfg.YtBitrate = YtFormat.Bitrates[Math.Max(0, cbQuality.SelectedIndex)];
            cfg.YtThumbnail = chkThumb.Checked;
            cfg.YtPlaylist = chkPlaylist.Checked;
            cfg.YtFolder = tbFolder.Text.Trim();
            cfg.YtM3u = chkM3u.Checked;
            cfg.YtWatchClipboard = chkClip.Checked;
            cfg.YtAutoStart = chkAuto.Checked;
            cfg.Save();
        }

        void Browse() {
            using (var d = new FolderBrowserDialog { SelectedPath = tbFolder.Text, Description = "Dossier des fichiers audio YouTube" }) {
                if (d.ShowDialog(this) == DialogResult.OK) { tbFolder.Text = d.SelectedPath; Save(); }
            }
        }

        /// <summary>
        /// True only for one-line http text under 1000 characters that names a recognised music
        /// service, SoundCloud or a YouTube host.
        /// </summary>
        static bool LooksLikeLink(string s) {
            return (s.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                && s.IndexOf('\n') < 0 && s.Length < 1000
                && (MusicLinks.IsMusicService(s) || s.IndexOf("soundcloud.com/", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("youtube.com/", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("youtu.be/", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("music.youtube.com/", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>Append a clipboard link (manual always; automatic only if the box is empty and it looks like a music link).</summary>
        public void PasteFromClipboard(bool manual) {
            // Clipboard access can throw when another program holds it; any exception is swallowed
            // and the paste does nothing.
            try {
                if (!Clipboard.ContainsText()) return;
                string s = Clipboard.GetText().Trim();
                // Automatic calls need an empty box and link-like text, while a manual paste
                // accepts any text.
                if (!manual && (tbUrls.Text.Trim().Length > 0 || !LooksLikeLink(s))) return;
                // Text already present anywhere in the box, by ordinal substring match, is not
                // added twice.
                if (tbUrls.Text.IndexOf(s, StringComparison.Ordinal) >= 0) return;
                tbUrls.Text = (tbUrls.Text.Trim().Length > 0 ? tbUrls.Text.TrimEnd() + Environment.NewLine : "") + s;
            } catch { }
        }

        void AddDownloads() {
            // Splitting on both CR and LF with RemoveEmptyEntries handles Windows line ends
            // without producing blank lines.
            AddLines(tbUrls.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), true);
        }

        /// <summary>
        /// Turns raw lines into jobs: http lines become one job each, and name lines are grouped
        /// afterwards. fromBox decides whether an empty input warns and whether the inputs are
        /// cleared.
        /// </summary>
        public void AddLines(IEnumerable<string> raw, bool fromBox) {
            // Lines are trimmed, one-character lines dropped and exact duplicates removed; for
            // example "a", " x - y " and "x - y" leave the single entry "x - y".
            var urls = raw.Select(x => x.Trim()).Where(x => x.Length > 1).Distinct().ToList();
            // Only the box's own submit warns about empty input; search and clipboard callers
            // return silently.
            if (urls.Count == 0) { if (fromBox) MessageBox.Show(this, "Collez un lien (YouTube, Spotify, Deezer, Apple Music…) ou tapez « Artiste - Titre ».", "YouTube → MP3", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Saving first makes cfg.YtFolder match the folder box before it is read below.
            Save();
            // An empty folder setting means a "YouTube MP3" folder inside the user's Music folder.
            string folder = string.IsNullOrWhiteSpace(cfg.YtFolder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "YouTube MP3") : cfg.YtFolder;
            string listName = tbPlName.Text.Trim();
            int n = 0;
            var names = new List<TrackRef>();
            foreach (var u in urls) {
                // Plain "Artiste - Titre" lines are collected and grouped below.
                if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    int k = u.IndexOf(" - ", StringComparison.Ordinal);
                    // Splits at the first " - ": "A - B - C" gives artist "A" and title "B - C",
                    // and a line without the separator becomes a title only.
                    names.Add(k > 0 ? new TrackRef { Artist = u.Substring(0, k).Trim(), Title = u.Substring(k + 3).Trim() } : new TrackRef { Title = u });
                    continue;
                }
                // Music-service links never get Playlist set, even when the playlist box is
                // checked.
                bool meta = MusicLinks.IsMusicService(u);
                var d = new YtDownload { Url = u, Folder = folder, Format = (YtFormat)cbFormat.SelectedItem, Bitrate = YtFormat.Bitrates[Math.Max(0, cbQuality.SelectedIndex)], Thumbnail = chkThumb.Checked, Playlist = !meta && (chkPlaylist.Checked || YtDownload.IsPlaylistOnly(u)), Title = u, MakeM3u = chkM3u.Checked };
                if (d.Playlist || meta) {
                    string nm = listName;
                    // With list name "Mix" and three playlist or service links, the names become
                    // "Mix", "Mix (2)" and "Mix (3)"; n counts every such link even when the name
                    // is empty.
                    if (nm.Length > 0 && n > 0) nm += " (" + (n + 1) + ")";
                    d.PlaylistName = nm;
                    // Only real playlists get a "Liste :" title, and service links keep their URL
                    // as the title.
                    if (nm.Length > 0 && d.Playlist) d.Title = "Liste : " + nm;
                    n++;
                }
                items.Add(d);
            }
            if (names.Count > 0) {
                // Two or more names with a list name become one collection job; otherwise each
                // name is its own job with no list name.
                if (names.Count > 1 && listName.Length > 0)
                    items.Add(NewTracks(folder, names, true, listName, "Liste : " + listName + " (" + names.Count + " chansons)"));
                else foreach (var nm in names)
                    items.Add(NewTracks(folder, new List<TrackRef> { nm }, false, "", nm.Display));
            }
            // Only the box's own submit clears the box and the list name, so search and clipboard
            // adds leave the user's typing alone.
            if (fromBox) { tbUrls.Clear(); tbPlName.Clear(); }
            // Jobs are started before RefreshList so that new rows show their started state right
            // away.
            StartPending();
            RefreshList();
        }

        /// <summary>
        /// Builds a name-only job with an empty Url, taking format, bitrate, cover and m3u options
        /// from the current controls; name fills both CollectionName and PlaylistName.
        /// </summary>
        YtDownload NewTracks(string folder, List<TrackRef> tracks, bool collection, string name, string title) {
            return new YtDownload {
                Url = "", Folder = folder, Format = (YtFormat)cbFormat.SelectedItem,
                Bitrate = YtFormat.Bitrates[Math.Max(0, cbQuality.SelectedIndex)],
                Thumbnail = chkThumb.Checked, MakeM3u = chkM3u.Checked, Tracks = tracks,
                IsCollection = collection, CollectionName = name, PlaylistName = name, Title = title
            };
        }

        // ---------------- search ----------------
        void DoSearch() {
            string q = tbSearch.Text.Trim();
            if (q.Length == 0) return;
            using (var dlg = new SearchDialog(q)) {
                // Picked results go through AddLines as if they were typed, with fromBox false,
                // and the search text is cleared only when something was picked.
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Selected.Count > 0) {
                    AddLines(dlg.Selected, false);
                    tbSearch.Clear();
                }
            }
        }

        // ---------------- clipboard watcher ----------------
        const int WM_CLIPBOARDUPDATE = 0x031D;
        /// <summary>
        /// After registration, the window receives WM_CLIPBOARDUPDATE whenever the clipboard
        /// content changes.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)] static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        /// <summary>
        /// Registration follows the handle's lifetime: a recreated handle registers again, and the
        /// old one is removed before it is destroyed.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); try { AddClipboardFormatListener(this.Handle); } catch { } }
        protected override void OnHandleDestroyed(EventArgs e) { try { RemoveClipboardFormatListener(this.Handle); } catch { } base.OnHandleDestroyed(e); }

        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            // BeginInvoke defers the clipboard read until after the notification has been handled;
            // messages are ignored while watching is off in cfg.
            if (m.Msg == WM_CLIPBOARDUPDATE && cfg.YtWatchClipboard)
                BeginInvoke(new Action(OnClipboard));
        }

        public void OnClipboard() {
            string s; 
            try { if (!Clipboard.ContainsText()) return; s = Clipboard.GetText().Trim(); } catch { return; }
            // lastClip is updated only for link-like text and before the duplicate checks, so a
            // link already queued is still remembered.
            if (s == lastClip || !LooksLikeLink(s)) return;
            lastClip = s;
            // Links already queued with the same exact Url, or already in the box, are skipped.
            if (items.Any(d => d.Url == s) || tbUrls.Text.IndexOf(s, StringComparison.Ordinal) >= 0) return;
            // Used only for the status text. Spotify, Deezer and Apple are tested before
            // SoundCloud, and anything else that passed LooksLikeLink is reported as YouTube.
            string kind = MusicLinks.IsSpotify(s) ? "Spotify" : MusicLinks.IsDeezer(s) ? "Deezer"
                : MusicLinks.IsApple(s) ? "Apple Music" : s.IndexOf("soundcloud", StringComparison.OrdinalIgnoreCase) >= 0 ? "SoundCloud" : "YouTube";
            if (cfg.YtAutoStart) {
                AddLines(new[] { s }, false);
                lblClip.Text = "✔ Lien " + kind + " copié : téléchargement lancé";
            } else {
                tbUrls.Text = (tbUrls.Text.Trim().Length > 0 ? tbUrls.Text.TrimEnd() + Environment.NewLine : "") + s;
                lblClip.Text = "✔ Lien " + kind + " copié : ajouté à la liste ci-dessus";
            }
            // A tray balloon is shown only when the owning form is not visible.
            var frm = this.FindForm();
            if (frm != null && !frm.Visible)
                tray.ShowBalloonTip(3000, "Lien " + kind + " copié", cfg.YtAutoStart ? "Téléchargement lancé dans l'onglet YouTube → MP3." : "Ajouté à l'onglet YouTube → MP3.", ToolTipIcon.Info);
        }

        // ---------------- queue ----------------
        void StartPending() {
            // Counts running jobs, then walks jobs that are neither started nor done, in queue
            // order. For example, with 1 running and 3 waiting, only the first waiting job starts.
            int running = items.Count(d => d.Running);
            foreach (var d in items.Where(d => !d.Started && !d.Done).ToList()) {
                if (running >= MaxParallel) break;
                d.Start(OnFinished); running++;
            }
        }

        /// <summary>
        /// Can be called from outside the UI thread, so the work is posted with BeginInvoke; the
        /// catch covers a tab whose handle no longer exists.
        /// </summary>
        void OnFinished(YtDownload d) {
            try { BeginInvoke(new Action(() => {
                StartPending();
                // The balloon is shown only for a job that was neither canceled nor failed, and
                // only while this tab is not visible.
                if (!d.Canceled && !d.Failed && !this.Visible)
                    tray.ShowBalloonTip(3000, "Téléchargement terminé", d.Title, ToolTipIcon.Info);
                if (YtTools.Installed) lblModule.Text = "Module YouTube installé";
            })); } catch { }
        }

        /// <summary>
        /// ForceUpdate runs on the UI thread before Ensure runs on a pool thread. Ensure's progress
        /// callback is ignored, and the result text is posted back through BeginInvoke.
        /// </summary>
        void UpdateModule() {
            YtTools.ForceUpdate();
            lblModule.Text = "Mise à jour de yt-dlp…";
            Task.Run(() => {
                string msg;
                try { YtTools.Ensure(s => { }); msg = "yt-dlp " + YtTools.Version() + " — à jour"; }
                catch (Exception ex) { msg = "Échec de la mise à jour : " + ex.Message; }
                try { BeginInvoke(new Action(() => lblModule.Text = msg)); } catch { }
            });
        }

        // ---------------- UI update ----------------
        void RefreshList() {
            // Maps each job to its existing row; this relies on each job being tagged on exactly
            // one row.
            var map = lv.Items.Cast<ListViewItem>().ToDictionary(i => (YtDownload)i.Tag, i => i);
            lv.BeginUpdate();
            // Rows whose job has left items, for example through "Retirer les terminés", are
            // deleted.
            foreach (var d in map.Keys.Where(d => !items.Contains(d))) lv.Items.Remove(map[d]);
            foreach (var d in items) {
                ListViewItem it;
                if (!map.TryGetValue(d, out it)) {
                    it = new ListViewItem(new[] { "", "", "", "", "", d.Url }) { Tag = d };
                    // New rows go in at index 0, so the newest job is on top; the link column is
                    // filled only here.
                    lv.Items.Insert(0, it);
                }
                // Set writes a cell only when its text changed, which avoids needless redraws on
                // every tick.
                Set(it, 0, d.Title);
                Set(it, 1, d.Status);
                Set(it, 2, d.Percent + " %");
                Set(it, 3, d.Size);
                Set(it, 4, d.Running ? d.Speed : "");
                // Failed jobs are red, finished ones green, canceled ones gray and the rest use
                // the default color.
                Color fg = d.Failed ? Color.Firebrick : d.Done ? (d.Canceled ? SystemColors.GrayText : Color.FromArgb(20, 120, 50)) : SystemColors.WindowText;
                if (it.ForeColor != fg) it.ForeColor = fg;
            }
            lv.EndUpdate();
            // Invalidate makes the owner-drawn bars repaint on every tick.
            lv.Invalidate();
        }
        /// <summary>
        /// A null value is shown as an empty cell.
        /// </summary>
        static void Set(ListViewItem it, int i, string v) { if (it.SubItems[i].Text != (v ?? "")) it.SubItems[i].Text = v ?? ""; }

        void DrawProgress(Graphics g, Rectangle b, YtDownload d, bool selected) {
            g.FillRectangle(selected ? SystemBrushes.Highlight : SystemBrushes.Window, b);
            // The bar is inset 4 px and leaves about 50 px on the right for the percentage; a 130
            // px cell gives an 80 px bar, with the text starting 4 px after it.
            var r = new Rectangle(b.X + 4, b.Y + 4, Math.Max(10, b.Width - 50), b.Height - 8);
            using (var bg = new SolidBrush(Color.FromArgb(225, 228, 235))) g.FillRectangle(bg, r);
            // Failed is checked before done, so a canceled job keeps the blue color.
            Color c = d.Failed ? Color.FromArgb(210, 60, 60) : (d.Done && !d.Canceled ? Color.FromArgb(40, 170, 80) : Color.FromArgb(50, 120, 220));
            // Percent is clamped to 0–100; 45 % of an 80 px bar fills 36 px.
            int w = (int)(r.Width * Math.Max(0, Math.Min(100, d.Percent)) / 100.0);
            using (var fb = new SolidBrush(c)) g.FillRectangle(fb, r.X, r.Y, w, r.Height);
            TextRenderer.DrawText(g, d.Percent + " %", lv.Font, new Rectangle(r.Right + 4, b.Y, 44, b.Height),
                selected ? SystemColors.HighlightText : SystemColors.WindowText, TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// First selected job, or null when no row is selected.
        /// </summary>
        YtDownload Selected { get { return lv.SelectedItems.Count > 0 ? (YtDownload)lv.SelectedItems[0].Tag : null; } }

        void OpenFile() {
            var d = Selected; if (d == null) return;
            // Prefers an existing m3u8 list, then the last listed file that still exists, and
            // falls back to opening the folder.
            string path = d.M3uPath.Length > 0 && File.Exists(d.M3uPath) ? d.M3uPath : null;
            if (path == null) { lock (d.Files) path = d.Files.LastOrDefault(File.Exists); }
            if (path == null) { OpenFolder(); return; }
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { Process.Start("explorer.exe", "/select," + FFmpeg.Quote(path)); }
        }

        /// <summary>
        /// Opens Explorer with the selected job's last existing file selected; otherwise it opens
        /// the job's folder or the default folder, creating it first.
        /// </summary>
        void OpenFolder() {
            var d = Selected;
            string f = null;
            if (d != null) lock (d.Files) f = d.Files.LastOrDefault(File.Exists);
            if (f != null) { Process.Start("explorer.exe", "/select," + FFmpeg.Quote(f)); return; }
            string folder = d != null ? d.Folder : null;
            if (folder == null) folder = string.IsNullOrWhiteSpace(cfg.YtFolder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "YouTube MP3") : cfg.YtFolder;
            try { Directory.CreateDirectory(folder); Process.Start("explorer.exe", FFmpeg.Quote(folder)); } catch { }
        }

        /// <summary>
        /// Busy stays true while any job runs, and CancelAll cancels every job not yet done,
        /// including jobs that have not started.
        /// </summary>
        public bool Busy { get { return items.Any(d => d.Running); } }
        public void CancelAll() { foreach (var d in items) if (!d.Done) d.Cancel(); }
    }
}
