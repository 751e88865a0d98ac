/*
 * Keeps a started child (the mpv player) from outliving the window. On Windows the child joins a job
 * object that kills everything in it when its last handle closes; the window holds that handle for
 * its whole life, so when the window goes, however it goes, the children go with it. Elsewhere there
 * is no such object and nothing to do.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalbeTia.Core;

public static class ChildJob
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateJobObjectW(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    const int ExtendedLimitInformation = 9;
    const uint KillOnJobClose = 0x2000;

    /// <summary>JOBOBJECT_EXTENDED_LIMIT_INFORMATION: the basic limits, I/O counters and memory limits.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    /// <summary>The one job of this process, made on first use; its handle is never closed by hand.</summary>
    static IntPtr _job;

    /// <summary>Puts the started child in the kill-on-close job (Windows); a failure leaves the child as it is.</summary>
    public static void HoldApart(Process process)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (_job == IntPtr.Zero)
        {
            var job = CreateJobObjectW(IntPtr.Zero, null);
            var limits = new ExtendedLimits { LimitFlags = KillOnJobClose };
            if (job == IntPtr.Zero || !SetInformationJobObject(job, ExtendedLimitInformation, ref limits, Marshal.SizeOf<ExtendedLimits>())) return;
            _job = job;
        }
        AssignProcessToJobObject(_job, process.Handle);
    }
}
