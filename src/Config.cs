/*
 * Defines the settings saved as JSON in the user's application data folder: the station list,
 * scheduled recordings, output encoding and other preferences. Load reads the file if it exists
 * and falls back to a fresh Config holding one loopback station when the file is missing or cannot
 * be read. It then repairs empty or invalid fields. Save writes to a temporary file and swaps it
 * into place. Each Schedule carries its own next start time, and Advance moves that time forward
 * according to the Repeat mode, disabling one-off entries once they have been used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace EnregistreurRadio
{
    [DataContract]
    public class Station
    {
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string Url { get; set; } = "";
    }

    [DataContract]
    public class Schedule
    {
        [DataMember] public bool Enabled { get; set; } = true;
        [DataMember] public string StationName { get; set; } = "";
        /// <summary>
        /// Copied from the chosen station when the schedule is created. ScheduleDialog finds the
        /// station again by name and this URL, or by this URL alone.
        /// </summary>
        [DataMember] public string Url { get; set; } = "";
        /// <summary>Date/heure de la prochaine exécution (les anciennes occurrences manquées sont ignorées).</summary>
        [DataMember] public DateTime NextStart { get; set; }
        /// <summary>
        /// Serves as the recording length and also, in Advance, as the length of each occurrence,
        /// clamped there to at least 1 minute.
        /// </summary>
        [DataMember] public int DurationMinutes { get; set; } = 60;
        [DataMember] public Repeat Repeat { get; set; } = Repeat.Once;
        /// <summary>Format d'encodage du fichier réellement enregistré.</summary>
        [DataMember] public string FormatId { get; set; } = "mp3";
        [DataMember] public int Bitrate { get; set; } = 192;

        /// <summary>
        /// ScheduleDialog adds these labels in Enum.GetValues order and casts the list index back
        /// to Repeat. Labels and indices line up only while the enum's values run 0, 1, 2… in
        /// declaration order. Once and any unlisted value get the default label.
        /// </summary>
        public static string RepeatLabel(Repeat r) => r switch
        {
            Repeat.Daily => "Chaque jour",
            Repeat.Weekdays => "Du lundi au vendredi",
            Repeat.Weekly => "Chaque semaine",
            _ => "Une seule fois",
        };

        /// <summary>Prochaine occurrence strictement après <paramref name="now"/> (saute les répétitions passées,
        /// y compris celles qui ont chevauché un redémarrage de l'application).</summary>
        public void Advance(DateTime now)
        {
            if (Repeat == Repeat.Once)
            {
                // L'occurrence unique est épuisée : elle ne sera plus jamais déclenchée.
                // Sans cela elle resterait « activée » dans la liste, avec un horodatage
                // passé, et paraîtrait remonter le calendrier à chaque affichage.
                Enabled = false;
                return;
            }
            // An occurrence counts as passed only once its end is at or before now, so one that is
            // still running is kept. Example: a Daily schedule at Mon 08:00 for 60 minutes, with
            // now at Tue 08:30. The first step gives Tue 08:00, and Tue 09:00 is after now, so the
            // loop stops on an occurrence already under way.
            var len = TimeSpan.FromMinutes(Math.Max(1, DurationMinutes));
            // Because this is a do-while, the start always moves at least one step, even when the
            // current start is still in the future.
            do
            {
                switch (Repeat)
                {
                    case Repeat.Daily: NextStart = NextStart.AddDays(1); break;
                    case Repeat.Weekly: NextStart = NextStart.AddDays(7); break;
                    case Repeat.Weekdays:
                        // Steps one day at a time until a weekday is reached, so a Friday start
                        // becomes the following Monday.
                        do { NextStart = NextStart.AddDays(1); }
                        while (NextStart.DayOfWeek == DayOfWeek.Saturday || NextStart.DayOfWeek == DayOfWeek.Sunday);
                        break;
                }
            } while (NextStart + len <= now);
        }
    }

    [DataContract]
    public class Config
    {
        [DataMember] public List<Station> Stations { get; set; } = new List<Station>();
        [DataMember] public List<Schedule> Schedules { get; set; } = new List<Schedule>();
        [DataMember] public string OutputFolder { get; set; } = "";
        // Encodage de sortie
        [DataMember] public string FormatId { get; set; } = "mp3";
        [DataMember] public int Bitrate { get; set; } = 192;

        /// <summary>
        /// Not reset in OnDeserializing, so a file without this member gives 0. The same holds for
        /// SplitByTitle, which gives false.
        /// </summary>
        [DataMember] public int DurationMinutes { get; set; }
        [DataMember] public bool SplitByTitle { get; set; }
        [DataMember] public bool MinimizeToTray { get; set; } = true;
        [DataMember] public bool AutoReconnect { get; set; } = true;
        [DataMember] public bool CheckUpdates { get; set; } = true;
        /// <summary>URL du manifeste de mise à jour.</summary>
        [DataMember] public string UpdateUrl { get; set; } = "";

        // YouTube → MP3
        [DataMember] public string YtFolder { get; set; } = "";
        [DataMember] public string YtFormat { get; set; } = "mp3";
        [DataMember] public int YtBitrate { get; set; } = 320;
        [DataMember] public bool YtThumbnail { get; set; } = true;
        [DataMember] public bool YtPlaylist { get; set; }
        [DataMember] public bool YtM3u { get; set; } = true;
        [DataMember] public bool YtWatchClipboard { get; set; } = true;
        [DataMember] public bool YtAutoStart { get; set; }

        /// <summary>
        /// Save creates this folder on demand; Load only reads from it.
        /// </summary>
        public static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EnregistreurRadioWeb");

        private static string FilePath => Path.Combine(Folder, "config.json");

        /// <summary>Applique les valeurs par défaut à la désérialisation
        /// (les champs absents d'un fichier généré par une version plus ancienne ne valent pas null).</summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext c)
        {
            // DataContractJsonSerializer builds the object without running constructors or
            // property initializers. These assignments therefore stand in for the initializers,
            // and any member present in the file then overwrites them.
            Stations = new List<Station>();
            Schedules = new List<Schedule>();
            OutputFolder = "";
            FormatId = "mp3";
            Bitrate = 192;
            MinimizeToTray = true;
            AutoReconnect = true;
            CheckUpdates = true;
            UpdateUrl = "";

            YtFolder = "";
            YtFormat = "mp3";
            YtBitrate = 320;
            YtThumbnail = true;
            YtPlaylist = false;
            YtM3u = true;
            YtWatchClipboard = true;
            YtAutoStart = false;
        }

        public static Config Load()
        {
            // Any error while opening or parsing leaves c null. A corrupt file is then treated as
            // absent and is overwritten on the next Save.
            Config c = null;
            try
            {
                if (File.Exists(FilePath))
                    using (var fs = File.OpenRead(FilePath))
                        c = (Config)new DataContractJsonSerializer(typeof(Config)).ReadObject(fs);
            }
            catch { c = null; }
            if (c == null)
            {
                // Only reached when there is no usable file. A saved file with an empty station
                // list stays empty.
                c = new Config();
                // Source recommandée : la sortie audio de Windows (loopback)
                c.Stations.Add(new Station { Name = "Son de l'ordinateur (ce que j'entends)", Url = "audio://loopback/" });
            }
            // These checks handle members that the JSON sets explicitly to null or to blank, which
            // OnDeserializing cannot prevent.
            if (c.Stations == null) c.Stations = new List<Station>();
            if (c.Schedules == null) c.Schedules = new List<Schedule>();
            if (string.IsNullOrWhiteSpace(c.OutputFolder))
                c.OutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Enregistrements radio");
            // An unknown format id falls back to mp3. Bitrate is not checked here, and YtFormat is
            // only checked for being empty.
            if (AudioFormat.Find(c.FormatId) == null) c.FormatId = "mp3";
            if (string.IsNullOrWhiteSpace(c.YtFolder))
                c.YtFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "YouTube MP3");
            if (c.YtBitrate <= 0) c.YtBitrate = 320;
            if (string.IsNullOrEmpty(c.YtFormat)) c.YtFormat = "mp3";
            return c;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Writing to a temporary file first means a failure partway through leaves the
                // previous config.json intact.
                var tmp = FilePath + ".tmp";
                using (var fs = File.Create(tmp))
                using (var w = JsonReaderWriterFactory.CreateJsonWriter(fs, System.Text.Encoding.UTF8, true, true))
                    new DataContractJsonSerializer(typeof(Config)).WriteObject(w, this);
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file instead.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (Exception ex)
            {
                // The user is told, so that changes are not lost without notice.
                System.Windows.Forms.MessageBox.Show("Les réglages n'ont pas pu être enregistrés : " + ex.Message, "Enregistreur Radio Web",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
    }
}
