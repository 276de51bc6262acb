/*
 * Records the computer's own sound through WASAPI (Windows Core Audio). A station address
 * "audio://loopback/" records what the default output plays (loopback), "audio://input/" the
 * default microphone or line input, and either followed by an endpoint id a chosen device.
 * ListDevices lists the active endpoints, Describe names a device and its format for the stream
 * test, and Capture opens one in shared mode and hands its packets to Recording as raw PCM with
 * the matching ffmpeg input format. The Core Audio types are the COM interop declarations on
 * Windows and the stand-in stubs/CoreAudio.cs elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EnregistreurRadio
{
    public static class Wasapi
    {
        const string LoopbackPrefix = "audio://loopback/", InputPrefix = "audio://input/";
        const int DEVICE_STATE_ACTIVE = 1, CLSCTX_ALL = 23, STGM_READ = 0, AUDCLNT_STREAMFLAGS_LOOPBACK = 0x20000;
        const int WAVE_FORMAT_IEEE_FLOAT = 3, WAVE_FORMAT_EXTENSIBLE = 0xFFFE;

        public class Device
        {
            /// <summary>Endpoint id; "" for the Windows default of that direction.</summary>
            public string Id = "", Name = "";
            public bool Loopback;
            public string Url => (Loopback ? LoopbackPrefix : InputPrefix) + Id;
            public override string ToString() => (Loopback ? "« Ce que j'entends » — " : "Micro / entrée — ") + Name;
        }

        public static bool IsAudioUrl(string url) => url.StartsWith(LoopbackPrefix) || url.StartsWith(InputPrefix);

        /// <summary>Active outputs (Loopback) first, then active inputs.</summary>
        public static List<Device> ListDevices()
        {
            var list = new List<Device>();
            var en = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            foreach (var flow in new[] { EDataFlow.eRender, EDataFlow.eCapture })
            {
                var col = en.EnumAudioEndpoints(flow, DEVICE_STATE_ACTIVE);
                for (int i = 0; i < col.GetCount(); i++)
                {
                    var d = col.Item(i);
                    list.Add(new Device { Id = d.GetId(), Name = NameOf(d), Loopback = flow == EDataFlow.eRender });
                }
            }
            return list;
        }

        static string NameOf(IMMDevice d)
        {
            var key = PropertyKeys.PKEY_Device_FriendlyName;
            return Marshal.PtrToStringUni(d.OpenPropertyStore(STGM_READ).GetValue(ref key).pwszVal);
        }

        public static string Describe(string url)
        {
            using (var c = new Capture(url))
                return c.DeviceName + " : " + c.Rate + " Hz, " + c.Channels + (c.Channels > 1 ? " voies, " : " voie, ")
                    + (c.FfmpegFormat[0] == 'f' ? "flottant " : "entier ") + c.FfmpegFormat.Substring(1, 2) + " bits";
        }

        /// <summary>A shared-mode capture stream, running from construction until Dispose.</summary>
        public sealed class Capture : IDisposable
        {
            public readonly string DeviceName, FfmpegFormat;
            public readonly int Rate, Channels, BlockAlign;
            readonly IAudioClient client;
            readonly IAudioCaptureClient capture;
            byte[] buf = new byte[0];

            public Capture(string url)
            {
                bool loopback = url.StartsWith(LoopbackPrefix);
                string id = url.Substring((loopback ? LoopbackPrefix : InputPrefix).Length);
                var en = (IMMDeviceEnumerator)new MMDeviceEnumerator();
                IMMDevice dev;
                try
                {
                    dev = id.Length == 0 ? en.GetDefaultAudioEndpoint(loopback ? EDataFlow.eRender : EDataFlow.eCapture, ERole.eConsole) : en.GetDevice(id);
                }
                catch (COMException)
                {
                    throw new Exception("Périphérique audio introuvable : " + url);
                }
                DeviceName = NameOf(dev);
                Guid iid = typeof(IAudioClient).GUID;
                client = (IAudioClient)dev.Activate(ref iid, CLSCTX_ALL, IntPtr.Zero);
                IntPtr fmt = client.GetMixFormat();
                try
                {
                    var f = Marshal.PtrToStructure<WAVEFORMATEX>(fmt);
                    Rate = f.nSamplesPerSec;
                    Channels = f.nChannels;
                    BlockAlign = f.nBlockAlign;
                    // An extensible format names its sample type in SubFormat, whose first field is the plain format tag.
                    int tag = f.wFormatTag == WAVE_FORMAT_EXTENSIBLE ? Marshal.ReadInt16(fmt, 24) : (int)f.wFormatTag;
                    FfmpegFormat = (tag == WAVE_FORMAT_IEEE_FLOAT ? "f" : "s") + f.wBitsPerSample + "le";
                    // One second of buffer; Recording reads every 10 ms.
                    client.Initialize(AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED, loopback ? AUDCLNT_STREAMFLAGS_LOOPBACK : 0, 10000000, 0, fmt, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(fmt);
                }
                iid = typeof(IAudioCaptureClient).GUID;
                capture = (IAudioCaptureClient)client.GetService(ref iid);
                client.Start();
            }

            /// <summary>Hands over every packet available now (silent ones as zeros) and returns the bytes handed.</summary>
            public long Read(Action<byte[], int> onData)
            {
                long total = 0;
                while (capture.GetNextPacketSize() > 0)
                {
                    capture.GetBuffer(out IntPtr data, out int frames, out AUDCLNT_BUFFERFLAGS flags, out _, out _);
                    int n = frames * BlockAlign;
                    if (buf.Length < n) buf = new byte[n];
                    if ((flags & AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT) != 0) Array.Clear(buf, 0, n);
                    else Marshal.Copy(data, buf, 0, n);
                    capture.ReleaseBuffer(frames);
                    onData(buf, n);
                    total += n;
                }
                return total;
            }

            public void Dispose() => client.Stop();
        }
    }
}
