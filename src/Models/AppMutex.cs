using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ApplicationOptimization.Models;

/// <summary>
/// Holds named Win32 mutexes for the process lifetime so other copies, including other versions,
/// can detect this one.
/// </summary>
internal static class AppMutex
{
    /// <summary>
    /// This mutex name *MUST NOT CHANGE* between versions, otherwise it will allow multiple instances
    /// of the application to open at the same time.
    /// </summary>
    public const string RUN_MUTEX = "APO-7779BAFA-7691-4A14-8EF1-ACDEBD0DED69";

    /// <summary>
    /// This mutex name *MUST NOT CHANGE* between versions, otherwise the new version will not be able
    /// to tell that an older version is still running.
    /// </summary>
    public const string ALREADY_RUNNING_MUTEX = "APO-20103874-E8F9-4B7E-8AD6-176E00DCD181";


    private static Dictionary<string, IntPtr> _mutexes = new Dictionary<string, IntPtr>();

    public static bool TakeMutex(string mutexName)
    {
        IntPtr handle = Win32Methods.CreateMutex(IntPtr.Zero, true, mutexName);
        // The handle is stored even when the mutex already existed, so it is closed later by
        // ReleaseMutex or ReleaseAllMutexes.
        _mutexes[mutexName] = handle;

        // CreateMutex returns a valid handle even when the mutex already exists; error 183 then
        // means another copy owns it, so false means already taken.
        return !(handle != IntPtr.Zero && Marshal.GetLastWin32Error() == 183);
    }

    public static void ReleaseMutex(string mutexName)
    {
        if (_mutexes.TryGetValue(mutexName, out IntPtr handle) && handle != IntPtr.Zero)
        {
            Win32Methods.CloseHandle(handle);
            _mutexes.Remove(mutexName);
        }
    }

    public static void ReleaseAllMutexes()
    {
        foreach (IntPtr handle in _mutexes.Values)
        {
            if (handle != IntPtr.Zero)
            {
                Win32Methods.CloseHandle(handle);
            }
        }

        _mutexes = new Dictionary<string, IntPtr>();
    }

    public static void BringExistingProcessToFront()
    {
        var thisProcess = Process.GetCurrentProcess();
        var otherProcessInstances = Process.GetProcessesByName(thisProcess.ProcessName)
            .Where(x => x.Id != thisProcess.Id);

        // Only acts when exactly one other copy is found; with none or several it does nothing.
        if (otherProcessInstances.Count() == 1)
        {
            try
            {
                var windowHandle = otherProcessInstances.First().MainWindowHandle;
                // Making the window topmost and then not topmost raises it above other windows
                // without leaving it pinned on top.
                Win32Methods.SetWindowPos(
                    windowHandle,
                    Win32Methods.HWND_POS.HWND_TOPMOST,
                    0, 0, 0, 0,
                    Win32Methods.SWP.NOSIZE | Win32Methods.SWP.NOMOVE);
                Win32Methods.SetWindowPos(
                    windowHandle,
                    Win32Methods.HWND_POS.HWND_NOTOPMOST,
                    0, 0, 0, 0,
                    Win32Methods.SWP.SHOWWINDOW | Win32Methods.SWP.NOSIZE | Win32Methods.SWP.NOMOVE);
                Win32Methods.SetForegroundWindow(windowHandle);
                Win32Methods.SetFocus(windowHandle);
                Win32Methods.SetActiveWindow(windowHandle);
                // Command 9 restores the window if it is minimized.
                Win32Methods.ShowWindow(windowHandle, 9);
            }
            catch
            {
                // ignore win32 errors
            }
        }
    }
}
