/*
 * The main window: the "Enregistrer", "Programmation" and "YouTube → MP3" tabs over one Config,
 * a tray icon, and the scheduler. The scheduler is a timer that starts each schedule whose time has
 * come as a recording of the "Enregistrer" tab, then moves the schedule on. With MinimizeToTray,
 * minimizing or the close box hides the window to the tray, and only "Quitter" ends the program.
 * Quitting asks first while something runs, then stops the recordings, cancels the downloads, saves
 * the config and removes the tray icon.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EnregistreurRadio
{
    public class MainForm : Form
    {
        internal readonly Config cfg = Config.Load();
        readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "Enregistreur Radio Web", Visible = true };
        internal readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        internal readonly RecordTab recordTab;
        internal readonly ScheduleTab scheduleTab;
        readonly YouTubeTab youTubeTab;
        readonly Timer scheduler = new Timer { Interval = 5000 };
        /// <summary>
        /// Set once the user has chosen to quit, so the closing handler no longer hides the window.
        /// </summary>
        bool quitting;
        /// <summary>
        /// Set while ShowWindow shows the still minimized window, so the Resize handler does not hide it again.
        /// </summary>
        bool restoring;

        public MainForm()
        {
            Text = "Enregistreur Radio Web";
            Font = UI.Base;
            Icon = SystemIcons.Application;
            ClientSize = new Size(1000, 680);
            StartPosition = FormStartPosition.CenterScreen;

            recordTab = new RecordTab(cfg);
            scheduleTab = new ScheduleTab(cfg);
            youTubeTab = new YouTubeTab(cfg, tray);
            tabs.TabPages.Add(recordTab);
            tabs.TabPages.Add(scheduleTab);
            tabs.TabPages.Add(youTubeTab);

            var chkTray = new CheckBox { Text = "Réduire dans la zone de notification", AutoSize = true, Checked = cfg.MinimizeToTray, Margin = new Padding(8, 6, 3, 3) };
            var chkUpdates = new CheckBox { Text = "Rechercher les mises à jour au démarrage", AutoSize = true, Checked = cfg.CheckUpdates, Margin = new Padding(8, 6, 3, 3) };
            chkTray.CheckedChanged += (o, e) => { cfg.MinimizeToTray = chkTray.Checked; cfg.Save(); };
            chkUpdates.CheckedChanged += (o, e) => { cfg.CheckUpdates = chkUpdates.Checked; cfg.Save(); };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
            bottom.Controls.Add(chkTray);
            bottom.Controls.Add(chkUpdates);
            bottom.Controls.Add(new Label { Text = "Version " + Updater.CurrentVersion, AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(16, 8, 3, 3) });
            Controls.Add(tabs);
            Controls.Add(bottom);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Ouvrir", null, (o, e) => ShowWindow());
            menu.Items.Add("Quitter", null, (o, e) => Quit());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (o, e) => ShowWindow();

            Resize += (o, e) => { if (WindowState == FormWindowState.Minimized && cfg.MinimizeToTray && !restoring) Hide(); };
            scheduler.Tick += (o, e) => RunSchedules(DateTime.Now);
            scheduler.Start();
            Shown += (o, e) => Updater.CheckInBackground(this, cfg);
        }

        void ShowWindow()
        {
            restoring = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            restoring = false;
            Activate();
        }

        /// <summary>
        /// Starts every enabled schedule whose start has come and whose end has not passed, with its
        /// own format and bitrate and the main options, until its end; then Advance moves it on (a
        /// one-off is disabled). An occurrence that ended while the program was closed is only
        /// moved on.
        /// </summary>
        internal void RunSchedules(DateTime now)
        {
            var due = cfg.Schedules.Where(s => s.Enabled && s.NextStart <= now).ToList();
            if (due.Count == 0) return;
            foreach (var s in due)
            {
                DateTime end = s.NextStart.AddMinutes(s.DurationMinutes);
                if (end > now)
                    recordTab.Add(new Recording
                    {
                        StationName = s.StationName, Url = s.Url, OutputFolder = cfg.OutputFolder,
                        Format = AudioFormat.Find(s.FormatId), Bitrate = s.Bitrate,
                        SplitByTitle = cfg.SplitByTitle, AutoReconnect = cfg.AutoReconnect,
                        Deadline = end, FromSchedule = true,
                    });
                s.Advance(now);
            }
            cfg.Save();
            scheduleTab.RefreshList();
        }

        bool ConfirmQuit()
        {
            if (!recordTab.Recordings.Any(r => r.Running) && !youTubeTab.Busy) return true;
            return MessageBox.Show("Des enregistrements ou des téléchargements sont en cours. Les arrêter et quitter ?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        void Quit()
        {
            if (!ConfirmQuit()) return;
            quitting = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                // The close box hides to the tray, or quits like "Quitter".
                if (cfg.MinimizeToTray) { e.Cancel = true; Hide(); return; }
                if (!ConfirmQuit()) { e.Cancel = true; return; }
            }
            scheduler.Stop();
            // Every recording is asked to stop first, so they finish their files side by side.
            foreach (var r in recordTab.Recordings) r.Stop();
            foreach (var r in recordTab.Recordings) r.Join(5000);
            youTubeTab.CancelAll();
            // The folder boxes reach cfg only when left, and one may still have the focus.
            recordTab.Save();
            youTubeTab.Save();
            tray.Visible = false;
            tray.Dispose();
            base.OnFormClosing(e);
        }
    }
}
