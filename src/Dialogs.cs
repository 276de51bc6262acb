/*
 * Builds the modal dialogs for adding a stream station, choosing a local audio source and
 * scheduling a recording, plus the stream test they share. UI holds layout helpers and fills the
 * format and bitrate lists from AudioFormat. Each dialog builds a grid and a bottom button bar and
 * sizes itself with UI.Fit. When OK passes validation, the dialog exposes a new Station or
 * Schedule through Result and sets DialogResult.OK; otherwise Result stays null. StationDialog
 * runs StreamTester.Test on a worker thread, which reports the stream's headers and, for ICY
 * streams, the current title from the first metadata block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EnregistreurRadio
{
    static class UI
    {
        public static readonly Font Base = new Font("Segoe UI", 9f);

        /// <summary>
        /// AutoSize with GrowAndShrink makes GetPreferredSize follow the content, which Fit relies
        /// on.
        /// </summary>
        public static TableLayoutPanel Grid(int cols) => new TableLayoutPanel
        {
            ColumnCount = cols,
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };

        public static Label Lbl(string text) => new Label
        {
            Text = text,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 7, 8, 3),
        };

        /// <summary>
        /// RightToLeft flow puts the first button on the right. The dialogs pass cancel and then
        /// ok, so OK ends up to the left of Annuler.
        /// </summary>
        public static FlowLayoutPanel Buttons(params Button[] buttons)
        {
            var f = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(8),
                WrapContents = false,
            };
            foreach (var b in buttons)
            {
                b.MinimumSize = new Size(90, 28);
                b.AutoSize = true;
                f.Controls.Add(b);
            }
            return f;
        }

        public static void SetupDialog(Form f, string title)
        {
            f.Text = title;
            f.Font = Base;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            // Declares a 96 DPI design basis, so the form scales with the display DPI.
            f.AutoScaleDimensions = new SizeF(96, 96);
            f.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>Dimensionne le formulaire pour que sa grille ET sa barre de boutons tiennent quoi qu'il arrive
        /// (quelles que soient la largeur, l'échelle d'affichage et la traduction).</summary>
        public static void Fit(Form f, Control grid, Control buttons)
        {
            var g = grid.GetPreferredSize(Size.Empty);
            var b = buttons.GetPreferredSize(Size.Empty);
            // The bar is docked at the bottom and the grid fills the rest, so the height is the
            // sum of the two and the width is the larger one.
            f.ClientSize = new Size(Math.Max(g.Width, b.Width), g.Height + b.Height);
        }

        public static void FillFormats(ComboBox cb, string selectedId)
        {
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Items.Clear();
            foreach (var f in AudioFormat.All) cb.Items.Add(f);
            // An unknown or null id selects index 1, so AudioFormat.All must keep at least two
            // entries with that default at index 1.
            cb.SelectedItem = AudioFormat.Find(selectedId) ?? AudioFormat.All[1]; // défaut : MP3
        }

        public static void FillBitrates(ComboBox cb, int selected)
        {
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Items.Clear();
            foreach (var b in AudioFormat.Bitrates) cb.Items.Add(b + " kb/s");
            int i = Array.IndexOf(AudioFormat.Bitrates, selected);
            // A bitrate missing from AudioFormat.Bitrates selects index 4, which requires at least
            // five entries.
            cb.SelectedIndex = i >= 0 ? i : 4; // 192 par défaut
        }

        /// <summary>
        /// Items were added in Bitrates order, so the list index maps straight back to the value.
        /// With no selection, 192 is returned.
        /// </summary>
        public static int SelectedBitrate(ComboBox cb) =>
            cb.SelectedIndex >= 0 ? AudioFormat.Bitrates[cb.SelectedIndex] : 192;
    }

    /// <summary>Ajout / modification d'une station.</summary>
    public class StationDialog : Form
    {
        public Station Result { get; private set; }

        readonly TextBox name = new TextBox { Width = 380 };
        readonly TextBox url = new TextBox { Width = 380 };
        readonly Label info = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(480, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 8, 3, 3),
        };
        readonly Button test = new Button { Text = "Tester le flux" };

        public StationDialog(Station s)
        {
            UI.SetupDialog(this, s == null ? "Ajouter une station" : "Modifier la station");

            var grid = UI.Grid(2);
            grid.Controls.Add(UI.Lbl("Nom :"), 0, 0);
            grid.Controls.Add(name, 1, 0);
            grid.Controls.Add(UI.Lbl("Adresse du flux :"), 0, 1);
            grid.Controls.Add(url, 1, 1);
            var hint = new Label
            {
                Text = "Exemples : http://serveur:8000/stream  ·  http://serveur:8000/listen.pls  ·  https://…/playlist.m3u8",
                AutoSize = true,
                ForeColor = Color.Gray,
                MaximumSize = new Size(480, 0),
            };
            grid.Controls.Add(hint, 1, 2);
            test.AutoSize = true;
            grid.Controls.Add(test, 1, 3);
            grid.Controls.Add(info, 1, 4);

            // DialogResult.None keeps the form open when OK is clicked. The Click handler closes
            // it only after validation by setting DialogResult itself.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.None };
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };
            Controls.Add(grid);
            var bar = UI.Buttons(cancel, ok);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;
            info.Text = " ";   // réserve la hauteur de la ligne d'informations
            UI.Fit(this, grid, bar);
            // The test result can wrap onto several lines, so the form is resized whenever the
            // label changes size.
            info.SizeChanged += (o, e) => UI.Fit(this, grid, bar);

            if (s != null) { name.Text = s.Name; url.Text = s.Url; }

            test.Click += async (o, e) => await Test();
            ok.Click += (o, e) =>
            {
                var u = url.Text.Trim();
                if (u.Length == 0)
                {
                    MessageBox.Show(this, "Indiquez l'adresse du flux.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!u.Contains("://")) u = "http://" + u;
                var n = name.Text.Trim();
                if (n.Length == 0)
                {
                    // With no name given, the URL's host is used, or "Radio" if the URL does not
                    // parse.
                    try { n = new Uri(u).Host; } catch { n = "Radio"; }
                }
                Result = new Station { Name = n, Url = u };
                DialogResult = DialogResult.OK;
            };
        }

        /// <summary>
        /// Shows progress, success or failure in the info label. The button stays disabled until
        /// the attempt ends, so two tests never overlap.
        /// </summary>
        async Task Test()
        {
            var u = url.Text.Trim();
            if (u.Length == 0) return;
            // The normalized address is written back, so OK later sees the same value that was
            // tested.
            if (!u.Contains("://")) { u = "http://" + u; url.Text = u; }
            test.Enabled = false;
            info.ForeColor = Color.DimGray;
            info.Text = "Connexion en cours…";
            try
            {
                // StreamTester.Test blocks on the network, so it runs on a worker thread. The
                // await returns to the UI thread, where the labels can be updated.
                var r = await Task.Run(() => StreamTester.Test(u));
                info.ForeColor = Color.DarkGreen;
                info.Text = r.Summary;
                // Fills in the station name from the icy-name header only when the user left the
                // name empty.
                if (name.Text.Trim().Length == 0 && !string.IsNullOrEmpty(r.Name))
                    name.Text = r.Name;
            }
            catch (Exception ex)
            {
                info.ForeColor = Color.Firebrick;
                // Unwraps AggregateException so the user sees the underlying message.
                info.Text = "Échec : " + (ex is AggregateException ? ex.GetBaseException().Message : ex.Message);
            }
            finally { test.Enabled = true; }
        }
    }

    /// <summary>Valide un flux : tente de le lire et de lire un peu de son.</summary>
    public static class StreamTester
    {
        public class Result
        {
            public string Name;
            public string Summary;
        }

        /// <summary>
        /// Checks run in a fixed order: local audio device URLs first, then non-HTTP URLs probed by
        /// ffmpeg, then an HTTP request. Any exception propagates to the caller, which displays it
        /// as a failure.
        /// </summary>
        public static Result Test(string url)
        {
            if (Wasapi.IsAudioUrl(url))
                return new Result { Summary = "✔ " + Wasapi.Describe(url) };

            if (!Net.IsHttp(url))
            {
                // Flux non HTTP : on demande à ffmpeg de trouver un flux audio
                var codec = FFmpeg.ProbeCodec(url);
                if (codec == null) throw new Exception("ffmpeg n'a trouvé aucun flux audio.");
                return new Result { Summary = "✔ Flux accessible (" + codec + ")." };
            }

            var op = Net.Open(url, 0);
            // A response that leads to HLS is only probed for its codec. It counts as accessible
            // even when no codec is found.
            if (op.HlsUrl != null)
            {
                var codec = FFmpeg.ProbeCodec(op.HlsUrl);
                return new Result { Summary = "✔ Flux HLS accessible" + (codec != null ? " (" + codec + ")" : "") + "." };
            }
            using (var resp = op.Response)
            {
                var r = new Result { Name = resp.Header("icy-name") };
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(r.Name)) parts.Add("Station : " + r.Name);
                if (!string.IsNullOrEmpty(resp.ContentType)) parts.Add("Type : " + resp.ContentType);
                if (!string.IsNullOrEmpty(resp.Header("icy-br"))) parts.Add("Débit : " + resp.Header("icy-br") + " kb/s");
                if (!string.IsNullOrEmpty(resp.Header("icy-genre"))) parts.Add("Genre : " + resp.Header("icy-genre"));

                // Lit un peu pour confirmer qu'il y a bien du son derrière
                int metaInt = resp.MetaInt;
                // With ICY metadata, metaInt audio bytes are followed by one length byte times 16
                // bytes of text. Example: with metaInt 16000, the code skips 16000 bytes, then
                // reads a length byte of 2 and takes 32 bytes, padded with NULs, which TrimEnd
                // removes. The 1 MiB cap bounds the skip buffer.
                if (metaInt > 0 && metaInt < 1048576)
                {
                    try
                    {
                        var skip = new byte[metaInt];
                        int g = 0;
                        // Read can return fewer bytes than asked, so the loop keeps reading until
                        // the block is full or the stream ends.
                        while (g < metaInt) { int n = resp.Body.Read(skip, g, metaInt - g); if (n <= 0) break; g += n; }
                        // At end of stream ReadByte returns -1, giving -16, which the check below
                        // skips.
                        int ml = resp.Body.ReadByte() * 16;
                        if (ml > 0)
                        {
                            var mb = new byte[ml];
                            g = 0; while (g < ml) { int n = resp.Body.Read(mb, g, ml - g); if (n <= 0) break; g += n; }
                            var title = Net.ParseStreamTitle(Net.DecodeText(mb).TrimEnd('\0'));
                            if (!string.IsNullOrEmpty(title)) parts.Add("En ondes : " + title);
                        }
                    }
                    catch { }
                }
                // With no headers found, the summary is just the success prefix.
                r.Summary = "✔ Flux accessible.  " + string.Join("  ·  ", parts);
                return r;
            }
        }
    }

    /// <summary>Programmation d'un enregistrement à heure fixe.</summary>
    public class ScheduleDialog : Form
    {
        public Schedule Result { get; private set; }

        readonly ComboBox station = new ComboBox { Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly DateTimePicker date = new DateTimePicker { Format = DateTimePickerFormat.Long, Width = 220 };
        readonly DateTimePicker time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90 };
        readonly NumericUpDown hours = new NumericUpDown { Minimum = 0, Maximum = 72, Width = 60 };
        readonly NumericUpDown minutes = new NumericUpDown { Minimum = 0, Maximum = 59, Width = 60 };
        readonly ComboBox repeat = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox format = new ComboBox { Width = 320 };
        readonly ComboBox bitrate = new ComboBox { Width = 120 };
        /// <summary>
        /// Entries in the station combo are in the same order as this list, so SelectedIndex
        /// indexes it directly.
        /// </summary>
        readonly List<Station> stations;

        public ScheduleDialog(List<Station> stations, Schedule s, string defFormat, int defBitrate)
        {
            this.stations = stations;
            UI.SetupDialog(this, s == null ? "Programmer un enregistrement" : "Modifier la programmation");

            foreach (var x in stations) station.Items.Add(x.Name);
            foreach (Repeat r in Enum.GetValues(typeof(Repeat)))
                repeat.Items.Add(Schedule.RepeatLabel(r));

            var grid = UI.Grid(2);
            int row = 0;
            grid.Controls.Add(UI.Lbl("Station :"), 0, row);
            grid.Controls.Add(station, 1, row++);
            grid.Controls.Add(UI.Lbl("Date :"), 0, row);
            grid.Controls.Add(date, 1, row++);
            grid.Controls.Add(UI.Lbl("Heure de début :"), 0, row);
            grid.Controls.Add(time, 1, row++);
            var dur = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            dur.Controls.Add(hours);
            dur.Controls.Add(UI.Lbl("h"));
            dur.Controls.Add(minutes);
            dur.Controls.Add(UI.Lbl("min"));
            grid.Controls.Add(UI.Lbl("Durée :"), 0, row);
            grid.Controls.Add(dur, 1, row++);
            grid.Controls.Add(UI.Lbl("Répétition :"), 0, row);
            grid.Controls.Add(repeat, 1, row++);
            grid.Controls.Add(UI.Lbl("Format :"), 0, row);
            grid.Controls.Add(format, 1, row++);
            grid.Controls.Add(UI.Lbl("Débit :"), 0, row);
            grid.Controls.Add(bitrate, 1, row++);

            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };
            Controls.Add(grid);
            var bar = UI.Buttons(cancel, ok);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;
            UI.Fit(this, grid, bar);

            UI.FillFormats(format, s?.FormatId ?? defFormat);
            UI.FillBitrates(bitrate, s?.Bitrate ?? defBitrate);
            // Formats that do not use a bitrate disable the list, but its value is still saved in
            // the Schedule.
            format.SelectedIndexChanged += (o, e) => bitrate.Enabled = ((AudioFormat)format.SelectedItem).UsesBitrate;
            bitrate.Enabled = ((AudioFormat)format.SelectedItem).UsesBitrate;

            if (s != null)
            {
                // Tries name and URL first, then URL alone, which covers a renamed station. If
                // neither matches, nothing is selected and OK asks for a station.
                int i = stations.FindIndex(x => x.Name == s.StationName && x.Url == s.Url);
                if (i < 0) i = stations.FindIndex(x => x.Url == s.Url);
                if (i >= 0) station.SelectedIndex = i;
                // The date picker supplies the date and the time picker the time of day; OK
                // recombines them.
                date.Value = s.NextStart.Date;
                time.Value = s.NextStart;
                // Capped at the control's maximum of 72, since a larger value would throw.
                // Example: 4500 minutes gives 75 hours, shown as 72 h 0 min, so the duration
                // shrinks if the schedule is saved again.
                hours.Value = Math.Min(72, s.DurationMinutes / 60);
                minutes.Value = s.DurationMinutes % 60;
                repeat.SelectedIndex = (int)s.Repeat;
            }
            else
            {
                if (station.Items.Count > 0) station.SelectedIndex = 0;
                // A new schedule defaults to starting five minutes from now, lasting one hour,
                // with the first repeat label.
                var start = DateTime.Now.AddMinutes(5);
                date.Value = start.Date;
                time.Value = start;
                hours.Value = 1;
                minutes.Value = 0;
                repeat.SelectedIndex = 0;
            }

            ok.Click += (o, e) =>
            {
                if (station.SelectedIndex < 0)
                {
                    MessageBox.Show(this, "Choisissez une station (ajoutez-en une dans l'onglet Enregistrer).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The controls limit the total to 72 × 60 + 59 = 4379 minutes.
                int dmin = (int)hours.Value * 60 + (int)minutes.Value;
                if (dmin < 1)
                {
                    MessageBox.Show(this, "La durée doit être d'au moins 1 minute.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Seconds are dropped, so the start falls on a whole minute.
                DateTime start = date.Value.Date + new TimeSpan(time.Value.Hour, time.Value.Minute, 0);
                Repeat rep = (Repeat)repeat.SelectedIndex;
                // A one-off range is rejected only when it has already ended. Example: start 10:00
                // for 30 minutes, with now at 10:15, is accepted and starts late.
                if (rep == Repeat.Once && start.AddMinutes(dmin) <= DateTime.Now)
                {
                    MessageBox.Show(this, "Cette plage horaire est déjà passée.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var st = stations[station.SelectedIndex];
                Result = new Schedule
                {
                    Enabled = true,
                    StationName = st.Name,
                    Url = st.Url,
                    NextStart = start,
                    DurationMinutes = dmin,
                    Repeat = rep,
                    FormatId = ((AudioFormat)format.SelectedItem).Id,
                    Bitrate = UI.SelectedBitrate(bitrate),
                };
                // A weekday schedule whose chosen date is Saturday or Sunday moves forward to
                // Monday.
                if (rep == Repeat.Weekdays)
                    while (Result.NextStart.DayOfWeek == DayOfWeek.Saturday || Result.NextStart.DayOfWeek == DayOfWeek.Sunday)
                        Result.NextStart = Result.NextStart.AddDays(1);
                // Si la première occurrence est déjà passée (heure dépassée aujourd'hui),
                // bascule sur la suivante plutôt que d'afficher une date dépassée dans le calendrier.
                if (rep != Repeat.Once && Result.NextStart.AddMinutes(dmin) <= DateTime.Now)
                    Result.Advance(DateTime.Now);
                DialogResult = DialogResult.OK;
            };
        }
    }

    /// <summary>Choix d'une source audio de l'ordinateur (entrées Windows).</summary>
    public class AudioSourceDialog : Form
    {
        public Station Result { get; private set; }
        readonly ListBox list = new ListBox { Width = 480, Height = 200, IntegralHeight = false };
        readonly TextBox name = new TextBox { Width = 480 };

        public AudioSourceDialog()
        {
            UI.SetupDialog(this, "Ajouter une source audio de l'ordinateur");

            var grid = UI.Grid(1);
            grid.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(480, 0),
                Margin = new Padding(3, 0, 3, 8),
                Text = "« Ce que j'entends » enregistre tout le son qui sort de ce haut-parleur ou casque " +
                       "(navigateur, lecteur, logiciel de diffusion…). « Micro / entrée » enregistre un micro " +
                       "ou une entrée ligne.",
            });
            grid.Controls.Add(list);
            grid.Controls.Add(UI.Lbl("Nom de la station :"));
            grid.Controls.Add(name);

            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };
            Controls.Add(grid);
            var bar = UI.Buttons(cancel, ok);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;
            UI.Fit(this, grid, bar);

            // An empty Id marks these two entries as the Windows defaults. The naming handler
            // below checks for that.
            list.Items.Add(new Wasapi.Device { Id = "", Name = "Sortie audio par défaut de Windows (suit vos changements)", Loopback = true });
            list.Items.Add(new Wasapi.Device { Id = "", Name = "Micro par défaut de Windows", Loopback = false });
            try
            {
                // If listing fails, a plain string is added instead of a device. Selecting it does
                // not change the name, and OK ignores it.
                foreach (var d in Wasapi.ListDevices()) list.Items.Add(d);
            }
            catch (Exception ex)
            {
                list.Items.Add("(Impossible de lister les périphériques : " + ex.Message + ")");
            }
            // The selection is set before the handler is attached, so the initial name is assigned
            // explicitly below.
            list.SelectedIndex = 0;
            list.SelectedIndexChanged += (o, e) =>
            {
                if (list.SelectedItem is Wasapi.Device d)
                    name.Text = d.Id.Length == 0
                        ? (d.Loopback ? "Son de l'ordinateur (ce que j'entends)" : "Micro")
                        : (d.Loopback ? "Son — " : "Micro — ") + d.Name;
            };
            name.Text = "Son de l'ordinateur (ce que j'entends)";

            list.DoubleClick += (o, e) => ok.PerformClick();
            ok.Click += (o, e) =>
            {
                // A selected item that is not a Device leaves the dialog open with Result still
                // null.
                if (!(list.SelectedItem is Wasapi.Device d)) return;
                Result = new Station
                {
                    Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : d.ToString(),
                    Url = d.Url,
                };
                DialogResult = DialogResult.OK;
            };
        }
    }
}
