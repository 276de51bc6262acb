/*
 * The "Enregistrer" tab of the main window. The upper part edits the station list (cfg.Stations)
 * through StationDialog and AudioSourceDialog, and holds the recording options, each written to
 * Config and saved as soon as it changes. "Enregistrer" builds a Recording of the selected station
 * from those options and hands it to Add, which the scheduler also calls; several recordings may
 * run at once. A 500 ms timer copies each recording's state (status, title, file, size, time,
 * level and silence warnings) into the lower list, where the selection can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EnregistreurRadio
{
    public class RecordTab : TabPage
    {
        readonly Config cfg;
        /// <summary>Every recording started, in start order; the list shows the newest on top.</summary>
        public readonly List<Recording> Recordings = new List<Recording>();

        readonly ListView lvStations = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        readonly ComboBox cbFormat = new ComboBox { Width = 290 };
        readonly ComboBox cbBitrate = new ComboBox { Width = 110 };
        readonly NumericUpDown nudDuration = new NumericUpDown { Minimum = 0, Maximum = 9999, Width = 70 };
        readonly CheckBox chkSplit = new CheckBox { Text = "Découper par titre", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
        readonly CheckBox chkReconnect = new CheckBox { Text = "Reconnexion automatique", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
        readonly TextBox tbFolder = new TextBox { Width = 400 };
        readonly Button btnRecord = new Button
        {
            Text = "●  Enregistrer", AutoSize = true, MinimumSize = new Size(180, 36), Margin = new Padding(16, 0, 3, 3),
            BackColor = Color.FromArgb(200, 30, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
        };
        readonly ListView lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        readonly Timer timer = new Timer { Interval = 500 };

        public RecordTab(Config cfg) : base("Enregistrer")
        {
            this.cfg = cfg;
            Padding = new Padding(8);

            // ---- stations ----
            lvStations.Columns.Add("Station", 260);
            lvStations.Columns.Add("Adresse", 420);
            FillStations();
            var side = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(6, 0, 0, 0) };
            side.Controls.Add(YouTubeTab.Btn("Ajouter une station…", (o, e) => EditStation(-1, new StationDialog(null))));
            side.Controls.Add(YouTubeTab.Btn("Modifier…", (o, e) => { int i = SelectedStation; if (i >= 0) EditStation(i, new StationDialog(cfg.Stations[i])); }));
            side.Controls.Add(YouTubeTab.Btn("Supprimer", (o, e) => { int i = SelectedStation; if (i >= 0) { cfg.Stations.RemoveAt(i); cfg.Save(); FillStations(); } }));
            side.Controls.Add(YouTubeTab.Btn("Source audio de l'ordinateur…", (o, e) => EditStation(-1, new AudioSourceDialog())));
            var grpS = new GroupBox { Text = "Stations", Dock = DockStyle.Top, Height = 190, Padding = new Padding(8) };
            grpS.Controls.Add(lvStations);
            grpS.Controls.Add(side);

            // ---- options ----
            UI.FillFormats(cbFormat, cfg.FormatId);
            UI.FillBitrates(cbBitrate, cfg.Bitrate);
            cbBitrate.Enabled = ((AudioFormat)cbFormat.SelectedItem).UsesBitrate;
            nudDuration.Value = Math.Max(0, Math.Min(9999, cfg.DurationMinutes));
            chkSplit.Checked = cfg.SplitByTitle;
            chkReconnect.Checked = cfg.AutoReconnect;
            tbFolder.Text = cfg.OutputFolder;
            cbFormat.SelectedIndexChanged += (o, e) => { cbBitrate.Enabled = ((AudioFormat)cbFormat.SelectedItem).UsesBitrate; Save(); };
            cbBitrate.SelectedIndexChanged += (o, e) => Save();
            nudDuration.ValueChanged += (o, e) => Save();
            chkSplit.CheckedChanged += (o, e) => Save();
            chkReconnect.CheckedChanged += (o, e) => Save();
            tbFolder.Leave += (o, e) => Save();

            var rowOpts = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            rowOpts.Controls.Add(UI.Lbl("Format :")); rowOpts.Controls.Add(cbFormat);
            rowOpts.Controls.Add(UI.Lbl("Débit :")); rowOpts.Controls.Add(cbBitrate);
            rowOpts.Controls.Add(UI.Lbl("Durée :")); rowOpts.Controls.Add(nudDuration);
            rowOpts.Controls.Add(UI.Lbl("min (0 = jusqu'à l'arrêt)"));
            rowOpts.Controls.Add(chkSplit);
            rowOpts.Controls.Add(chkReconnect);

            var rowDir = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 4) };
            rowDir.Controls.Add(UI.Lbl("Dossier :")); rowDir.Controls.Add(tbFolder);
            rowDir.Controls.Add(YouTubeTab.Btn("…", (o, e) => Browse()));
            btnRecord.FlatAppearance.BorderSize = 0;
            btnRecord.Click += (o, e) => RecordSelected();
            rowDir.Controls.Add(btnRecord);

            // ---- recordings ----
            foreach (var c in new[] { "Station:120", "État:150", "Titre:160", "Fichier:200", "Taille:60", "Durée:60", "Niveau:80", "Signal:110" })
                lv.Columns.Add(c.Split(':')[0], int.Parse(c.Split(':')[1]));
            var grpR = new GroupBox { Text = "Enregistrements", Dock = DockStyle.Fill, Padding = new Padding(8) };
            grpR.Controls.Add(lv);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            actions.Controls.Add(YouTubeTab.Btn("Arrêter", (o, e) => { foreach (ListViewItem it in lv.SelectedItems) ((Recording)it.Tag).Stop(); }));
            actions.Controls.Add(YouTubeTab.Btn("Ouvrir le dossier", (o, e) => OpenFolder()));
            grpR.Controls.Add(actions);

            // Docked controls added last are laid out first: the stations on top, then the rows.
            Controls.Add(grpR);
            Controls.Add(rowDir);
            Controls.Add(rowOpts);
            Controls.Add(grpS);

            timer.Tick += (o, e) => RefreshList();
            timer.Start();
        }


        int SelectedStation => lvStations.SelectedIndices.Count > 0 ? lvStations.SelectedIndices[0] : -1;

        void FillStations()
        {
            lvStations.Items.Clear();
            foreach (var s in cfg.Stations) lvStations.Items.Add(new ListViewItem(new[] { s.Name, s.Url }));
        }

        /// <summary>
        /// Shows the dialog (a StationDialog or an AudioSourceDialog); its Result replaces station
        /// i, or is added when i is -1.
        /// </summary>
        void EditStation(int i, Form dlg)
        {
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var s = dlg is StationDialog sd ? sd.Result : ((AudioSourceDialog)dlg).Result;
                if (i < 0) cfg.Stations.Add(s); else cfg.Stations[i] = s;
            }
            cfg.Save();
            FillStations();
        }

        /// <summary>Writes every option control to cfg, then saves.</summary>
        internal void Save()
        {
            cfg.FormatId = ((AudioFormat)cbFormat.SelectedItem).Id;
            cfg.Bitrate = UI.SelectedBitrate(cbBitrate);
            cfg.DurationMinutes = (int)nudDuration.Value;
            cfg.SplitByTitle = chkSplit.Checked;
            cfg.AutoReconnect = chkReconnect.Checked;
            cfg.OutputFolder = tbFolder.Text.Trim();
            cfg.Save();
        }

        void Browse()
        {
            using (var d = new FolderBrowserDialog { SelectedPath = tbFolder.Text, Description = "Dossier des enregistrements" })
                if (d.ShowDialog(this) == DialogResult.OK) { tbFolder.Text = d.SelectedPath; Save(); }
        }

        void RecordSelected()
        {
            int i = SelectedStation;
            if (i < 0)
            {
                MessageBox.Show(this, "Choisissez une station dans la liste.", "Enregistrer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Saving first makes cfg match the folder box, which may still have the focus.
            Save();
            var st = cfg.Stations[i];
            Add(new Recording
            {
                StationName = st.Name, Url = st.Url, OutputFolder = cfg.OutputFolder,
                Format = (AudioFormat)cbFormat.SelectedItem, Bitrate = cfg.Bitrate,
                AutoReconnect = cfg.AutoReconnect, SplitByTitle = cfg.SplitByTitle,
                Deadline = cfg.DurationMinutes > 0 ? DateTime.Now.AddMinutes(cfg.DurationMinutes) : (DateTime?)null,
            });
        }

        /// <summary>Starts r and lists it; the scheduler calls it too.</summary>
        public void Add(Recording r)
        {
            Recordings.Add(r);
            r.Start();
            RefreshList();
        }

        void RefreshList()
        {
            lv.BeginUpdate();
            // Recordings only grow, so rows past the count are new and go on top.
            for (int i = lv.Items.Count; i < Recordings.Count; i++)
                lv.Items.Insert(0, new ListViewItem(new[] { Recordings[i].StationName, "", "", "", "", "", "", "" }) { Tag = Recordings[i] });
            foreach (ListViewItem it in lv.Items)
            {
                var r = (Recording)it.Tag;
                var t = (r.Ended ?? DateTime.Now) - r.Started;
                float peak = Math.Min(1f, r.TakePeak());
                // Before the first data both timers read 1e9, so they count from the start at most.
                double age = t.TotalSeconds, noData = Math.Min(r.SecondsSinceData, age), noSound = Math.Min(r.SecondsSinceSound, age);
                string[] v =
                {
                    r.StationName, r.Status, r.CurrentTitle, Path.GetFileName(r.CurrentFile),
                    (r.TotalBytes / 1048576.0).ToString("0.0") + " Mo",
                    (int)t.TotalHours + t.ToString(@"\:mm\:ss"),
                    r.Running ? new string('█', (int)Math.Round(peak * 10)).PadRight(10, '·') : "",
                    !r.Running ? "" : noData > 5 ? "pas de données" : noSound > 5 ? "silence" : "",
                };
                for (int k = 0; k < v.Length; k++) if (it.SubItems[k].Text != v[k]) it.SubItems[k].Text = v[k];
                Color fg = r.Failed ? Color.Firebrick : r.Running ? SystemColors.WindowText : SystemColors.GrayText;
                if (it.ForeColor != fg) it.ForeColor = fg;
            }
            lv.EndUpdate();
        }

        /// <summary>Opens the selected recording's folder, or the folder of the options.</summary>
        void OpenFolder()
        {
            string folder = lv.SelectedItems.Count > 0 ? ((Recording)lv.SelectedItems[0].Tag).OutputFolder : cfg.OutputFolder;
            try { Directory.CreateDirectory(folder); Process.Start("explorer.exe", FFmpeg.Quote(folder)); } catch { }
        }
    }
}
