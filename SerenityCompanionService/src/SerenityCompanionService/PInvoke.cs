/*
 * Measures how long the console has gone without keyboard or mouse input, by comparing
 * GetLastInputInfo's tick with the current tick count.
 */
using System;
using System.Runtime.InteropServices;
using DorlaDex.Common.Utilities;

namespace SerenityCompanionService
 {
    public static class PInvoke
    {

        [StructLayout(LayoutKind.Sequential)]
        internal struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("User32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("Kernel32.dll")]
        private static extern uint GetLastError();

        /// <summary>
        /// Returns idle time in milliseconds; the return value of GetLastInputInfo is not checked,
        /// so the struct's dwTime stays 0 if the call fails.
        /// </summary>
        public static uint GetIdleTime()
        {
            LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            GetLastInputInfo(ref lastInputInfo);
            // Unsigned subtraction keeps the difference right when the tick counter wraps, for
            // example 5 - 4294967291 gives 10.
            return ((uint)Environment.TickCount - lastInputInfo.dwTime);
        }

        internal delegate int Win32HookProcHandler(int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetWindowsHookEx(int idHook, Win32HookProcHandler lpfn, IntPtr hInstance, int threadId);
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool UnhookWindowsHookEx(int idHook);
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        internal static extern int CallNextHookEx(int idHook, int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns whole seconds of idle time, or 0 when GetLastInputInfo fails.
        /// </summary>
        public static long GetLastInputTime()
        {
            uint idleTime = 0;
            LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            lastInputInfo.dwTime = 0;

            uint envTicks = (uint)Environment.TickCount;
            // cbSize must be set before the call, which rejects a struct whose size it does not
            // recognise.
            if (GetLastInputInfo(ref lastInputInfo))
            {
                uint lastInputTick = lastInputInfo.dwTime;
                idleTime = envTicks - lastInputTick;
            }

            // Truncating division: 4500 ms gives 4 and 999 ms gives 0.
            return  (idleTime > 0) ? (int)(idleTime/1000) : 0;
        }

    }
}
