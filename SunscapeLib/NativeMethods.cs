/*
 * Declares the constants, callback delegate, marshalled structures and P/Invoke entry points
 * through which the program reaches the device's system libraries. These cover local time, the
 * cursor, the key hook and key injection, power status, finding, showing and enabling windows,
 * registry reads, and the shell's full-screen call. Each entry is a bare extern with no logic of
 * its own. The structures use sequential layout, so their fields must keep the native order and
 * width for the marshaller to copy them correctly.
 */
using System;
using System.Runtime.InteropServices;

namespace SunscapeLib
{
    /// <summary>
    /// The device calls Sunscape makes, from coredll.dll and aygshell.dll.
    /// </summary>
    public static class NativeMethods
    {
        #region Constants

        /// <summary>
        /// The display rotation of a device held upright, in degrees.
        /// </summary>
        public const int DMDO_0 = 0;

        /// <summary>
        /// A low-level keyboard hook, which sees every key before the system does.
        /// </summary>
        public const int WH_KEYBOARD_LL = 20;

        #endregion

        #region Types

        /// <summary>
        /// Called by the system for each key; a non-zero result swallows the key.
        /// </summary>
        public delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Filled by GetLocalTime through ref. The eight 16-bit fields must keep this order and
        /// type, because the marshaller copies them by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        /// <summary>
        /// The record that a low-level keyboard hook's lParam points at. vkCode is the virtual key
        /// the hook decides on, and the int and IntPtr widths must match the native record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// A class, so that the caller passes it without ref and reads what the device wrote.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SYSTEM_POWER_STATUS_EX
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte Reserved1;
            public uint BatteryLifeTime;
            public uint BatteryFullLifeTime;
            public byte Reserved2;
            public byte BackupBatteryFlag;
            public byte BackupBatteryLifePercent;
            public byte Reserved3;
            public uint BackupBatteryLifeTime;
            public uint BackupBatteryFullLifeTime;
        }

        #endregion

        #region coredll.dll

        [DllImport("coredll.dll")]
        public static extern IntPtr SetCursor(IntPtr hCursor);

        [DllImport("coredll.dll")]
        public static extern void GetLocalTime(ref SYSTEMTIME lpSystemTime);

        /// <summary>
        /// Returns the hook handle as an int, which is then passed to CallNextHookEx. The HookProc
        /// delegate given as lpfn must stay referenced while the hook is installed, because the
        /// native callback does not keep the managed delegate alive.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern int SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, int dwThreadId);

        [DllImport("coredll.dll")]
        public static extern int CallNextHookEx(int idHook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("coredll.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        /// <summary>
        /// [In, Out] on a class parameter makes the marshaller copy the fields back to the caller's
        /// object after the call.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern bool GetSystemPowerStatusEx([In, Out] SYSTEM_POWER_STATUS_EX lpSystemPowerStatus, bool fUpdate);

        /// <summary>
        /// Strings are marshalled as UTF-16. The returned handle is what ShowWindow and
        /// EnableWindow take.
        /// </summary>
        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("coredll.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("coredll.dll")]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        /// <summary>
        /// The registry entry points return a Win32 status code, zero on success. The opened key
        /// comes back through phkResult and is released with RegCloseKey.
        /// </summary>
        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubKey, int ulOptions, int samDesired, out UIntPtr phkResult);

        /// <summary>
        /// lpcbData carries the buffer size in and the number of bytes written out.
        /// </summary>
        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, IntPtr lpReserved, out int lpType, byte[] lpData, ref int lpcbData);

        [DllImport("coredll.dll")]
        internal static extern int RegCloseKey(UIntPtr hKey);

        #endregion

        #region aygshell.dll

        [DllImport("aygshell.dll")]
        public static extern bool SHFullScreen(IntPtr hwndRequester, int dwState);

        #endregion
    }
}
