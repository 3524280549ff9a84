/*
 * Creates a Win32 job object whose processes are terminated when its last handle closes, and
 * exposes the calls to assign a process, close the handle and set the app user model ID.
 * CreateKillJob builds the extended limit structure and copies it into unmanaged memory for
 * SetInformationJobObject. The private structs mirror the Win32 basic, I/O and extended limit
 * layouts in order, so their field order and types must not change. UIntPtr fields follow pointer
 * size, which makes the marshaled size differ between 32- and 64-bit processes.
 */
using System;
using System.Runtime.InteropServices;

// Ensures the game is closed if the launcher exits for any reason.
internal static class Native
{
    /// <summary>
    /// The information class for JOBOBJECT_EXTENDED_LIMIT_INFORMATION.
    /// </summary>
    private const int JobObjectExtendedLimitInformation = 9;
    /// <summary>
    /// JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
    /// </summary>
    private const uint JobObjectLimitKillOnJobClose = 0x2000;

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimit
    {
        public long ProcessTime;
        public long JobTime;
        public uint Flags;
        public UIntPtr MinWorkingSet;
        public UIntPtr MaxWorkingSet;
        public uint ActiveLimit;
        public UIntPtr Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOps;
        public ulong WriteOps;
        public ulong OtherOps;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimit
    {
        public BasicLimit Basic;
        public IoCounters Io;
        public UIntPtr ProcessMemory;
        public UIntPtr JobMemory;
        public UIntPtr PeakProcess;
        public UIntPtr PeakJob;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

    [DllImport("kernel32.dll")]
    private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr information, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("kernel32.dll")]
    internal static extern bool CloseHandle(IntPtr handle);

    // Returns the process-tree job.
    internal static IntPtr CreateKillJob()
    {
        IntPtr job = CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) throw new System.IO.IOException("Could not start game session.");
        // Only the kill-on-close flag is set, so the zeroed limit fields are not applied.
        var limit = new ExtendedLimit { Basic = new BasicLimit { Flags = JobObjectLimitKillOnJobClose } };
        // The marshaled size, not a hand-written constant, so it stays correct for either pointer
        // size.
        int size = Marshal.SizeOf(limit);
        IntPtr info = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(limit, info, false);
            if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, info, (uint)size))
            {
                // The handle is closed before throwing so a failed setup does not leak it.
                CloseHandle(job);
                throw new System.IO.IOException("Could not manage game session.");
            }
        }
        finally { Marshal.FreeHGlobal(info); }
        return job;
    }
}
