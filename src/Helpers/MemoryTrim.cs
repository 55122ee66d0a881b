/*
 * Releases memory after large operations by running a full aggressive compacting collection,
 * waiting for finalizers, then collecting again so objects freed by finalizers are reclaimed. It
 * finally asks Windows to trim the process working set, and any error is swallowed.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;

namespace ObbeLix.Client.Helpers;

internal static class MemoryTrim
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

    /// <summary>解封包、补丁落盘等大块内存用完后调用，GC + 释放未托管池</summary>
    public static void Run()
    {
        try
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);

            using var proc = Process.GetCurrentProcess();
            // Passing -1 for both sizes asks Windows to trim the working set; the return value is
            // ignored.
            _ = SetProcessWorkingSetSize(proc.Handle, new IntPtr(-1), new IntPtr(-1));
        }
        catch { /* 非阻断 */ }
    }
}
