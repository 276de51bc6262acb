/*
 * Exercises the main window and its helpers through xUnit: the tabs and lists built from a saved
 * config, how the scheduler treats due, missed and future schedules, the next occurrences
 * Schedule.Advance picks, the folders kept on quitting, and the update check. The form tests save
 * a Config through StartOver, build MainForm on it and act on it. They then read the file back
 * with Config.Load to see what the form saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EnregistreurRadio.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Each call gives the config a fresh output folder and saves it before MainForm is built,
        /// so the form starts from this config and writes into a folder no other test shares.
        /// </summary>
        static MainForm StartOver(Config saved)
        {
            saved.OutputFolder = TestEnv.NewDir();
            saved.Save();
            return new MainForm();
        }

        [Fact]
        public void StartShowsTheThreeTabsOverTheSavedConfig()
        {
            var saved = new Config();
            saved.Stations.Add(new Station { Name = "Radio Essai", Url = "http://127.0.0.1:9/flux" });
            saved.Schedules.Add(new Schedule { StationName = "Radio Essai", Url = "http://127.0.0.1:9/flux", NextStart = DateTime.Now.AddDays(1) });
            using (var f = StartOver(saved))
            {
                Assert.Equal(new[] { "Enregistrer", "Programmation", "YouTube → MP3" }, f.tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
                Assert.Equal("Radio Essai", f.cfg.Stations.Single().Name);
                // The schedule tab's one list item carries the station name as its text.
                Assert.Equal("Radio Essai", f.scheduleTab.lv.Items.Cast<ListViewItem>().Single().Text);
            }
        }

        [Fact]
        public void SchedulerStartsWhatIsDueAndMovesEverySchedulePastNow()
        {
            // Whole minutes, as the schedule dialog gives and as config.json keeps them.
            DateTime now = DateTime.Today.AddMinutes((int)DateTime.Now.TimeOfDay.TotalMinutes);
            var saved = new Config();
            // Started a minute ago for 30 minutes, so it is under way; missed ended an hour ago,
            // and later is still an hour ahead.
            var underWay = new Schedule { StationName = "Radio Essai", Url = "http://127.0.0.1:9/flux", NextStart = now.AddMinutes(-1), DurationMinutes = 30, Repeat = Repeat.Daily, FormatId = "flac" };
            var missed = new Schedule { StationName = "Radio Essai", Url = "http://127.0.0.1:9/flux", NextStart = now.AddHours(-2), DurationMinutes = 60 };
            var later = new Schedule { StationName = "Radio Essai", Url = "http://127.0.0.1:9/flux", NextStart = now.AddHours(1) };
            saved.Schedules.AddRange(new[] { underWay, missed, later });
            using (var f = StartOver(saved))
            {
                f.RunSchedules(now);
                // Single proves that only the under-way schedule started a recording; the missed
                // one is not caught up.
                var r = f.recordTab.Recordings.Single();
                // Stopping and waiting up to 5000 ms ends the recording before the config is read
                // back.
                r.Stop();
                r.Join(5000);
                Assert.True(r.FromSchedule);
                // The deadline is the occurrence's own start plus 30 minutes, that is now + 29,
                // not 30 minutes from when the recording began.
                Assert.Equal(underWay.NextStart.AddMinutes(30), r.Deadline);
                Assert.Equal("flac", r.Format.Id);
                var reloaded = Config.Load().Schedules;
                Assert.Equal(underWay.NextStart.AddDays(1), reloaded[0].NextStart);
                Assert.False(reloaded[1].Enabled);
                Assert.True(reloaded[2].Enabled);
                Assert.Equal(later.NextStart, reloaded[2].NextStart);
            }
        }

        /// <summary>
        /// Weekly trace: every occurrence up to six weeks after the first start has ended before
        /// now, so NextStart lands seven weeks after the start.
        /// </summary>
        [Theory]
        // Friday's occurrence moves over the weekend to Monday.
        [InlineData(Repeat.Weekdays, "2026-12-11 08:00", 60, "2026-12-11 10:00", "2026-12-14 08:00")]
        // An occurrence under way is kept: Monday 08:00 for an hour, seen on Tuesday at 08:30.
        [InlineData(Repeat.Daily, "2026-12-14 08:00", 60, "2026-12-15 08:30", "2026-12-15 08:00")]
        // Occurrences missed over several weeks are skipped.
        [InlineData(Repeat.Weekly, "2026-11-02 20:00", 30, "2026-12-15 12:00", "2026-12-21 20:00")]
        public void AdvanceSkipsPastOccurrences(Repeat repeat, string start, int minutes, string now, string expected)
        {
            var s = new Schedule { Repeat = repeat, NextStart = DateTime.Parse(start), DurationMinutes = minutes };
            s.Advance(DateTime.Parse(now));
            Assert.Equal(DateTime.Parse(expected), s.NextStart);
            Assert.True(s.Enabled);
        }

        /// <summary>
        /// Walks the control tree depth first and returns the first TextBox whose text equals the
        /// given one, or null; the folder boxes are found by the folder they show, not by field
        /// name.
        /// </summary>
        static TextBox BoxShowing(Control c, string text) =>
            c is TextBox && c.Text == text ? (TextBox)c : c.Controls.Cast<Control>().Select(k => BoxShowing(k, text)).FirstOrDefault(b => b != null);

        [Fact]
        public void QuittingKeepsTheFoldersTypedInBothTabs()
        {
            string typed = TestEnv.NewDir(), typedYt = TestEnv.NewDir();
            using (var f = StartOver(new Config { MinimizeToTray = false, YtFolder = TestEnv.NewDir() }))
            {
                // Show creates the window so that Focus can take effect; the record tab's box is
                // typed into with focus and the YouTube box without, and Close must save both.
                f.Show();
                var box = BoxShowing(f.recordTab, f.cfg.OutputFolder);
                box.Focus();
                box.Text = typed;
                BoxShowing(f.tabs.TabPages[2], f.cfg.YtFolder).Text = typedYt;
                f.Close();
            }
            var reloaded = Config.Load();
            Assert.Equal(typed, reloaded.OutputFolder);
            Assert.Equal(typedYt, reloaded.YtFolder);
        }

        [Theory]
        [InlineData("99.0.0", true)]
        [InlineData("0.9.0", false)]
        // The program's own version, 1.0.0, is not newer when the manifest writes it in four parts.
        [InlineData("1.0.0.0", false)]
        public void UpdateCheckTellsOnlyOfANewerVersion(string version, bool told)
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the HttpListener to take.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // The thread answers exactly one request and ends; as a background thread it never
            // holds the test process open.
            new Thread(() =>
            {
                var c = http.GetContext();
                byte[] b = Encoding.UTF8.GetBytes("{\"version\": \"" + version + "\", \"url\": \"http://127.0.0.1/telecharger\"}");
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }) { IsBackground = true }.Start();
            // As the asserts show, Check gives the manifest's version and url as a pair when it
            // reports an update, and null otherwise.
            string[] found = Updater.Check("http://127.0.0.1:" + port + "/manifeste.json");
            http.Stop();
            if (told) Assert.Equal(new[] { version, "http://127.0.0.1/telecharger" }, found);
            else Assert.Null(found);
        }
    }
}
