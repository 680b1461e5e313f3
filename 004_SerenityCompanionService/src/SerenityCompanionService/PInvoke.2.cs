using System;
using System.Runtime.InteropServices;

namespace SerenityCompanionService {
    //https://pinvoke.net/default.aspx/user32.GetLastInputInfo
    public static class PInvoke {
        #region Idle Time Support
        /// <summary>
        /// Sequential layout keeps the field order the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LASTINPUTINFO {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("User32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("Kernel32.dll")]
        private static extern uint GetLastError();

        public static uint GetIdleTime() {
            LASTINPUTINFO lastInPut = new LASTINPUTINFO();
            // cbSize must hold the struct size before the call, or GetLastInputInfo fails.
            lastInPut.cbSize = (uint)Marshal.SizeOf(lastInPut);
            GetLastInputInfo(ref lastInPut);

            // Both values are uint milliseconds, so the subtraction wraps along with the tick
            // counter: 5 - 4294967291 gives 10.
            return ((uint)Environment.TickCount - lastInPut.dwTime);
        }

        public static long GetLastInputTime() {
            uint idleTime = 0;
            LASTINPUTINFO lastInPut = new LASTINPUTINFO();
            lastInPut.cbSize = (uint)Marshal.SizeOf(lastInPut);
            lastInPut.dwTime = 0;

            uint envTicks = (uint)Environment.TickCount;

            if (GetLastInputInfo(ref lastInPut)) {
                uint lastInputTick = lastInPut.dwTime;

                idleTime = envTicks - lastInputTick;
            }

            // Returns whole seconds, truncated, so 4999 ms gives 4. It stays 0 when
            // GetLastInputInfo fails.
            return ((idleTime > 0) ? (idleTime / 1000) : 0);
        }

        //https://pinvoke.net/default.aspx/user32/SetWindowsHookEx.html
        #region SetWindowsHookEx        
        internal delegate Int32 Win32HookProcHandler(Int32 nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 SetWindowsHookEx(Int32 idHook, Win32HookProcHandler lpfn, IntPtr hInstance, Int32 threadId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool UnhookWindowsHookEx(Int32 idHook);

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 CallNextHookEx(Int32 idHook, Int32 nCode, IntPtr wParam, IntPtr lParam);
        #endregion
        #endregion
    }
}
