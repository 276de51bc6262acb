/*
 * The YouTube search dialog of the "YouTube → MP3" tab. It runs YtDownload.Search on a worker
 * thread as soon as it opens, lists the results (title, channel, duration) for a multiple
 * selection, and on OK hands the picked videos back through Selected as watch links. A failed
 * search or an empty result is shown in the dialog's message line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EnregistreurRadio
{
    /// <summary>Recherche YouTube : choix d'une ou plusieurs vidéos à télécharger.</summary>
    public class SearchDialog : Form
    {
        /// <summary>Liens « watch » des vidéos choisies, remplis par OK.</summary>
        public List<string> Selected { get; } = new List<string>();

        readonly ListView list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = true,
            HideSelection = false,
            Size = new Size(640, 320),
        };
        readonly Label info = new Label { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = Color.DimGray };

        public SearchDialog(string query)
        {
            UI.SetupDialog(this, "Rechercher sur YouTube");
            list.Columns.Add("Titre", 380);
            list.Columns.Add("Chaîne", 170);
            list.Columns.Add("Durée", 60, HorizontalAlignment.Right);

            var grid = UI.Grid(1);
            grid.Controls.Add(info);
            grid.Controls.Add(list);
            var ok = new Button { Text = "OK", Enabled = false };
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };
            Controls.Add(grid);
            var bar = UI.Buttons(cancel, ok);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;
            info.Text = "Recherche de « " + query + " » sur YouTube…";
            UI.Fit(this, grid, bar);

            list.SelectedIndexChanged += (o, e) => ok.Enabled = list.SelectedItems.Count > 0;
            list.DoubleClick += (o, e) => ok.PerformClick();
            ok.Click += (o, e) =>
            {
                foreach (ListViewItem it in list.SelectedItems) Selected.Add("https://www.youtube.com/watch?v=" + it.Tag);
                DialogResult = DialogResult.OK;
            };
            Load += async (o, e) =>
            {
                try
                {
                    var found = await Task.Run(() => YtDownload.Search(query, 20));
                    // The user may have closed the dialog while yt-dlp was searching.
                    if (IsDisposed) return;
                    foreach (string[] r in found)
                    {
                        double s;
                        double.TryParse(r[1], NumberStyles.Float, CultureInfo.InvariantCulture, out s);
                        list.Items.Add(new ListViewItem(new[] { r[3], r[2], s > 0 ? (int)s / 60 + ":" + ((int)s % 60).ToString("00") : "" }) { Tag = r[0] });
                    }
                    info.Text = found.Count == 0 ? "Aucun résultat pour « " + query + " »."
                        : found.Count + " résultat" + (found.Count > 1 ? "s" : "") + " : choisissez une ou plusieurs vidéos (Ctrl ou Maj pour en prendre plusieurs).";
                }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    info.ForeColor = Color.Firebrick;
                    info.Text = "Échec de la recherche : " + ex.Message;
                }
            };
        }
    }
}
