/*
 * Tells the user of a newer version. CurrentVersion is the program's assembly version. At start,
 * CheckInBackground downloads the manifest named by Config.UpdateUrl off the UI thread: JSON with
 * the latest version and its download address, such as {"version": "1.2.0", "url": "https://…"}.
 * When that version is newer, the user is told the version and the address, which opens on
 * request. Any failure is silent, and an empty UpdateUrl checks nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EnregistreurRadio
{
    public static class Updater
    {
        public static string CurrentVersion => typeof(Updater).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// The manifest's version and address when its version is newer than CurrentVersion; null
        /// otherwise, and on any failure.
        /// </summary>
        public static string[] Check(string manifestUrl)
        {
            try
            {
                string json;
                using (var c = new WebClient { Encoding = Encoding.UTF8 })
                {
                    c.Headers[HttpRequestHeader.UserAgent] = "EnregistreurRadioWeb/" + CurrentVersion;
                    json = c.DownloadString(manifestUrl);
                }
                var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                string version = Convert.ToString(m["version"]);
                if (new Version(version) <= typeof(Updater).Assembly.GetName().Version) return null;
                return new[] { version, Convert.ToString(m["url"]) };
            }
            catch { return null; }
        }

        public static void CheckInBackground(Form owner, Config cfg)
        {
            if (!cfg.CheckUpdates || string.IsNullOrWhiteSpace(cfg.UpdateUrl)) return;
            string url = cfg.UpdateUrl.Trim();
            Task.Run(() =>
            {
                string[] found = Check(url);
                if (found == null) return;
                try
                {
                    owner.BeginInvoke(new Action(() =>
                    {
                        if (MessageBox.Show("La version " + found[0] + " d'Enregistreur Radio Web est disponible (vous avez la " + CurrentVersion + ") :\n"
                            + found[1] + "\n\nOuvrir la page de téléchargement ?", "Mise à jour disponible",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            try { Process.Start(found[1]); } catch { }
                        }
                    }));
                }
                catch { }
            });
        }
    }
}
