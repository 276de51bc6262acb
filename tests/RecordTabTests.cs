/*
 * The "Enregistrer" tab under Xvfb: a station pointing at a local audio file longer than the
 * duration is selected and "Enregistrer" pressed; the tab must start a Recording with its options
 * that writes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EnregistreurRadio.Tests
{
    public class RecordTabTests
    {
        /// <summary>
        /// Reads a private instance field by name through reflection. If the field is renamed,
        /// GetField returns null and the call throws a NullReferenceException.
        /// </summary>
        static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        [Fact]
        public void EnregistrerRecordsSelectedStationWithTheTabOptions()
        {
            string dir = TestEnv.NewDir(), src = Path.Combine(dir, "sine.wav"), outDir = Path.Combine(dir, "sortie");
            // The ffmpeg.exe beside the tests writes a 70 s WAV, longer than the one-minute
            // duration, so the recording ends at its deadline and not when the file runs out.
            var ff = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"),
                "-v quiet -f lavfi -i sine=d=70 -y " + FFmpeg.Quote(src)) { UseShellExecute = false });
            ff.WaitForExit();
            var fmt = AudioFormat.All[AudioFormat.All.Length - 1];
            var cfg = new Config { OutputFolder = outDir, FormatId = fmt.Id, Bitrate = AudioFormat.Bitrates[0], DurationMinutes = 1 };
            // A station is put first so the test must pick index 1. The Url check on the recording
            // catches a wrong selection.
            cfg.Stations.Add(new Station { Name = "Autre", Url = "http://127.0.0.1:9/" });
            cfg.Stations.Add(new Station { Name = "Essai", Url = src });
            using (var form = new Form())
            {
                var tab = new RecordTab(cfg);
                var tabs = new TabControl { Dock = DockStyle.Fill };
                tabs.TabPages.Add(tab);
                form.Controls.Add(tabs);
                // Showing the form creates the controls' handles, which selection and PerformClick
                // need in order to take effect.
                form.Show();
                ((ListView)Field(tab, "lvStations")).Items[1].Selected = true;
                ((Button)Field(tab, "btnRecord")).PerformClick();

                var r = Assert.Single(tab.Recordings);
                Assert.Equal(src, r.Url);
                Assert.Same(fmt, r.Format);
                Assert.Equal(AudioFormat.Bitrates[0], r.Bitrate);
                Assert.Equal(outDir, r.OutputFolder);
                // Deadline should be about DurationMinutes from now. The lower bound of 50 s
                // allows for the time since the click.
                Assert.InRange((r.Deadline.Value - DateTime.Now).TotalSeconds, 50, 61);
                Assert.True(r.Join(30000));
                Assert.False(r.Failed, r.Status);
                string file = Assert.Single(r.Files);
                Assert.EndsWith(fmt.Ext, file);
                // The file is only checked to have more than 1000 bytes, enough to show audio was
                // written, not just a header.
                Assert.True(new FileInfo(file).Length > 1000);
            }
        }
    }
}
