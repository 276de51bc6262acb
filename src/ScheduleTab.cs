/*
 * The "Programmation" tab: lists cfg.Schedules with their state, station, next start, duration,
 * repeat and format. "Programmer…" adds a schedule through ScheduleDialog, "Modifier…" replaces the
 * selected one with the dialog's Result, "Supprimer" removes it, and the check box of a row enables
 * or disables it. Every change is saved. The main window's scheduler starts the recordings and
 * calls RefreshList after moving schedules on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EnregistreurRadio
{
    public class ScheduleTab : TabPage
    {
        readonly Config cfg;
        internal readonly ListView lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, CheckBoxes = true, Dock = DockStyle.Fill };
        /// <summary>
        /// Set while RefreshList fills the rows, whose Checked values must not count as changes.
        /// </summary>
        bool filling;

        public ScheduleTab(Config cfg) : base("Programmation")
        {
            this.cfg = cfg;
            Padding = new Padding(8);
            lv.Columns.Add("Station", 240);
            lv.Columns.Add("Prochain départ", 170);
            lv.Columns.Add("Durée", 80);
            lv.Columns.Add("Répétition", 160);
            lv.Columns.Add("Format", 220);
            lv.ItemChecked += (o, e) =>
            {
                if (filling) return;
                ((Schedule)e.Item.Tag).Enabled = e.Item.Checked;
                cfg.Save();
            };
            lv.DoubleClick += (o, e) => Edit();

            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            actions.Controls.Add(YouTubeTab.Btn("Programmer…", (o, e) => Edit(null)));
            actions.Controls.Add(YouTubeTab.Btn("Modifier…", (o, e) => Edit()));
            actions.Controls.Add(YouTubeTab.Btn("Supprimer", (o, e) =>
            {
                if (lv.SelectedItems.Count == 0) return;
                cfg.Schedules.Remove((Schedule)lv.SelectedItems[0].Tag);
                cfg.Save();
                RefreshList();
            }));
            actions.Controls.Add(new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(12, 7, 3, 3), Text = "Cochez une ligne pour l'activer, décochez-la pour la suspendre." });
            Controls.Add(lv);
            Controls.Add(actions);
            RefreshList();
        }


        public void RefreshList()
        {
            filling = true;
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (var s in cfg.Schedules)
            {
                lv.Items.Add(new ListViewItem(new[]
                {
                    s.StationName,
                    s.NextStart.ToString("ddd dd/MM/yyyy HH:mm"),
                    s.DurationMinutes / 60 + " h " + (s.DurationMinutes % 60).ToString("00"),
                    Schedule.RepeatLabel(s.Repeat),
                    AudioFormat.Find(s.FormatId)?.Label,
                }) { Tag = s, Checked = s.Enabled });
            }
            lv.EndUpdate();
            filling = false;
        }

        void Edit() { if (lv.SelectedItems.Count > 0) Edit((Schedule)lv.SelectedItems[0].Tag); }

        /// <summary>
        /// Opens ScheduleDialog on the schedule, or on a new one for null; an OK replaces it or adds
        /// the new one.
        /// </summary>
        void Edit(Schedule s)
        {
            using (var d = new ScheduleDialog(cfg.Stations, s, cfg.FormatId, cfg.Bitrate))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                int i = s == null ? -1 : cfg.Schedules.IndexOf(s);
                if (i >= 0) cfg.Schedules[i] = d.Result; else cfg.Schedules.Add(d.Result);
                cfg.Save();
                RefreshList();
            }
        }
    }
}
