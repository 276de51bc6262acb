/*
 * Lists the formats a recording can be saved in, with the ffmpeg codec options of each. The first
 * entry, "original", keeps the stream as it comes (Recording copies it or probes it itself), the
 * second is MP3, the default of the format lists. Bitrates are the choices of the bitrate lists.
 */
using System;

namespace EnregistreurRadio
{
    public sealed class AudioFormat
    {
        public readonly string Id, Label, Ext;
        public readonly bool UsesBitrate;
        readonly string codec;

        AudioFormat(string id, string label, string ext, string codec, bool usesBitrate)
        {
            Id = id; Label = label; Ext = ext; this.codec = codec; UsesBitrate = usesBitrate;
        }

        public static readonly AudioFormat[] All =
        {
            new AudioFormat("original", "Original (flux tel quel, sans réencodage)", "", "copy", false),
            new AudioFormat("mp3", "MP3", ".mp3", "libmp3lame", true),
            new AudioFormat("m4a", "AAC (M4A)", ".m4a", "aac", true),
            new AudioFormat("opus", "Opus", ".opus", "libopus", true),
            new AudioFormat("flac", "FLAC (sans perte)", ".flac", "flac", false),
            new AudioFormat("wav", "WAV (non compressé)", ".wav", "pcm_s16le", false),
        };

        /// <summary>
        /// In kb/s; 192 is fifth, the index the bitrate lists fall back to.
        /// </summary>
        public static readonly int[] Bitrates = { 64, 96, 128, 160, 192, 256, 320 };

        /// <summary>Null for an unknown id.</summary>
        public static AudioFormat Find(string id) => Array.Find(All, f => f.Id == id);

        /// <summary>For example "-c:a libmp3lame -b:a 192k"; the bitrate only where the format uses one.</summary>
        public string BuildCodecArgs(int bitrate) => "-c:a " + codec + (UsesBitrate ? " -b:a " + bitrate + "k" : "");

        public override string ToString() => Label;
    }
}
