/*
 * Computer audio (Wasapi) through the Core Audio stand-in: a loopback recording lasts as long as
 * it ran, the stand-in's quiet second included; an unknown device fails the recording; each
 * listed device opens by its address in its own format.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Xunit;

namespace EnregistreurRadio.Tests
{
    public class WasapiTests
    {
        static Recording Record(string url, double seconds)
        {
            var r = new Recording
            {
                StationName = "Son", Url = url, OutputFolder = TestEnv.NewDir(),
                Format = AudioFormat.Find("original"), Deadline = DateTime.Now.AddSeconds(seconds),
            };
            r.Start();
            Assert.True(r.Join(30000));
            return r;
        }

        [Fact]
        public void LoopbackRecordsAsLongAsItRanSilenceIncluded()
        {
            var r = Record("audio://loopback/", 4.5);
            Assert.False(r.Failed, r.Status);
            string file = Assert.Single(r.Files);
            Assert.EndsWith(".wav", file);
            var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 " + FFmpeg.Quote(file))
                { UseShellExecute = false, RedirectStandardOutput = true });
            double d = double.Parse(p.StandardOutput.ReadToEnd().Trim(), CultureInfo.InvariantCulture);
            // Without the silence filled in, the stand-in's quiet third second would be missing.
            Assert.InRange(d, 3.9, 4.6);
        }

        [Fact]
        public void UnknownDeviceFailsTheRecording()
        {
            var r = Record("audio://input/{0.0.1.00000000}.{absent}", 10);
            Assert.True(r.Failed);
            Assert.Contains("Périphérique audio introuvable", r.Status);
            Assert.Empty(r.Files);
        }

        [Fact]
        public void ListedDevicesOpenByTheirAddressInTheirOwnFormat()
        {
            var devices = Wasapi.ListDevices();
            Assert.Equal(new[] { true, false }, devices.ConvertAll(d => d.Loopback));
            foreach (var d in devices)
                using (var c = new Wasapi.Capture(d.Url))
                {
                    Assert.Equal(d.Name, c.DeviceName);
                    // The stand-in's output is extensible float, its input plain 16-bit PCM.
                    Assert.Equal(d.Loopback ? "f32le 48000 2 8" : "s16le 44100 1 2", c.FfmpegFormat + " " + c.Rate + " " + c.Channels + " " + c.BlockAlign);
                }
        }
    }
}
