/*
 * Ties the child processes (yt-dlp, ffmpeg) to the program through one Windows job object, made
 * once with kill-on-close: when the program ends, for any reason, Windows ends them with it. Any
 * failure, such as kernel32 missing under Mono, is ignored and the process simply runs on its own.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EnregistreurRadio
{
    public static class Job
    {
        static IntPtr handle;
        static readonly object gate = new object();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int size);
        [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        /// <summary>
        /// JOBOBJECT_EXTENDED_LIMIT_INFORMATION: the basic limits, the I/O counters, then the
        /// memory limits. Only LimitFlags is set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimits
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public int LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public int ActiveProcessLimit;
            public UIntPtr Affinity;
            public int PriorityClass, SchedulingClass;
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        public static void Add(Process p)
        {
            try
            {
                lock (gate)
                {
                    if (handle == IntPtr.Zero)
                    {
                        var info = new ExtendedLimits { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
                        IntPtr h = CreateJobObject(IntPtr.Zero, null);
                        SetInformationJobObject(h, 9, ref info, Marshal.SizeOf(typeof(ExtendedLimits))); // JobObjectExtendedLimitInformation
                        handle = h;
                    }
                }
                AssignProcessToJobObject(handle, p.Handle);
            }
            catch { }
        }
    }
}
