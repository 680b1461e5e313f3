/*
 * Turns console display power changes into calls of the onChanged callback, using a thread of its
 * own. Start launches a background STA thread that registers a window class unique to this
 * instance, creates a message-only window, subscribes it to console display state notifications
 * and pumps messages until the window is destroyed. WindowProcedure reads each power-setting
 * broadcast, and Report passes the state on only when it differs from the last one reported. Stop
 * and Dispose only post WM_CLOSE from any thread; the window's destruction ends the loop, and
 * Teardown then releases the notification, window and class on the loop thread. If any setup step
 * fails, the error is logged and no state is ever reported.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DorlaDex.Common.Utilities;

namespace SerenityCompanionService
{
    /// <summary>
    /// Watches whether the console display can still show anything, via
    /// GUID_CONSOLE_DISPLAY_STATE and a message-only window.
    /// </summary>
    internal sealed class DisplayStateMonitor : IDisposable
    {
        /// <summary>GUID_CONSOLE_DISPLAY_STATE - {6fe69556-704a-47a0-8f24-c28d936fda47}.</summary>
        private static readonly Guid GuidConsoleDisplayState = new Guid(0x6fe69556, 0x704a, 0x47a0, 0x8f, 0x24, 0xc2, 0x8d, 0x93, 0x6f, 0xda, 0x47);
        /// <summary>HWND_MESSAGE - a window that receives broadcasts and posted messages but is never shown.</summary>
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);
        private const int WM_DESTROY = 0x0002;
        private const int WM_CLOSE = 0x0010;
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        private readonly ILogger logger;
        private readonly Action<DisplayState> onChanged;
        private readonly string windowClassName;
        /// <summary>Held so the unmanaged caller cannot invoke a collected delegate.</summary>
        private readonly WndProc wndProcDelegate;
        private Thread thread;
        /// <summary>
        /// Written on the message-loop thread and read by Stop from other threads; it is zero
        /// before the window exists and again after Teardown.
        /// </summary>
        private IntPtr windowHandle = IntPtr.Zero;
        private IntPtr powerNotificationHandle = IntPtr.Zero;
        private bool disposed;
        /// <summary>
        /// Nullable so that the first notification is always reported, whatever its value.
        /// </summary>
        private DisplayState? lastReported;

        public DisplayStateMonitor(ILogger logger, Action<DisplayState> onChanged)
        {
            this.logger = logger;
            this.onChanged = onChanged;
            this.wndProcDelegate = WindowProcedure;
            // Unique per instance so a second monitor cannot collide on the class name.
            this.windowClassName = "TorsarexCompanionDisplayState_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>Starts the background thread and message loop.</summary>
        public void Start()
        {
            // The window must be created and pumped on one dedicated thread, because GetMessageW
            // only retrieves messages for windows owned by the calling thread.
            thread = new Thread(RunMessageLoop);
            // As a background thread it does not keep the process alive if Stop is never called.
            thread.IsBackground = true;
            thread.Name = nameof(DisplayStateMonitor);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Asks the message loop to unregister and exit.</summary>
        public void Stop()
        {
            // Copied to a local so that a Teardown zeroing the field between the check and the
            // post cannot make this post to a zero handle.
            IntPtr handle = windowHandle;
            if (handle != IntPtr.Zero)
            {
                // DefWindowProcW handles WM_CLOSE by destroying the window, which sends
                // WM_DESTROY; WindowProcedure answers that with PostQuitMessage, GetMessageW then
                // returns 0 and the loop ends in Teardown.
                PostMessageW(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private void RunMessageLoop()
        {
            try
            {
                // The module handle of the running executable, used both to register the class and
                // to unregister it in Teardown.
                IntPtr instance = GetModuleHandleW(null);
                WNDCLASS windowClass = new WNDCLASS()
                {
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate<WndProc>(wndProcDelegate),
                    hInstance = instance,
                    lpszClassName = windowClassName
                };
                // RegisterClassW returns a zero atom on failure; the delegate pointer stays valid
                // because wndProcDelegate is held for the object's lifetime.
                if (RegisterClassW(ref windowClass) == 0)
                {
                    throw new InvalidOperationException("RegisterClass failed with " + Marshal.GetLastWin32Error());
                }
                // HWND_MESSAGE as parent makes this a message-only window: it is never shown but
                // can be the recipient of the power notification.
                windowHandle = CreateWindowExW(0, windowClassName, windowClassName, 0, 0, 0, 0, 0,
                    HWND_MESSAGE, IntPtr.Zero, instance, IntPtr.Zero);
                if (windowHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("CreateWindowEx failed with " + Marshal.GetLastWin32Error());
                }

                // Copied to a local because passing by ref needs a writable variable, and the
                // static readonly field is not one.
                Guid displayStateGuid = GuidConsoleDisplayState;
                powerNotificationHandle = RegisterPowerSettingNotification(windowHandle, ref displayStateGuid,
                    DEVICE_NOTIFY_WINDOW_HANDLE);
                if (powerNotificationHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("RegisterPowerSettingNotification failed with " + Marshal.GetLastWin32Error());
                }

                logger?.Info("Display state monitor registered for console display notifications");

                MSG message;
                // GetMessageW returns 0 for WM_QUIT and -1 on error, so testing for a value
                // greater than zero ends the loop in both cases.
                while (GetMessageW(out message, IntPtr.Zero, 0, 0) > 0)
                {
                    TranslateMessage(ref message);
                    DispatchMessageW(ref message);
                }
            }
            catch (Exception e)
            {
                logger?.Error("Display state monitor unavailable, connections will not be dropped for an unattended machine: " + e.Message);
            }
            finally
            {
                // Runs however the thread ends, including after a partial setup; each step in
                // Teardown checks its own handle first.
                Teardown();
            }
        }

        private IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // For WM_POWERBROADCAST, wParam carries the event code and lParam points at a
                // POWERBROADCAST_SETTING.
                if (msg == WM_POWERBROADCAST && wParam.ToInt32() == PBT_POWERSETTINGCHANGE)
                {
                    POWERBROADCAST_SETTING setting = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(lParam);
                    // DataLength of at least 1 guarantees that the single Data byte read here
                    // belongs to the setting.
                    if (setting.PowerSetting == GuidConsoleDisplayState && setting.DataLength >= 1)
                    {
                        // The byte is cast straight to DisplayState without a range check.
                        Report((DisplayState)setting.Data);
                    }
                    // Returns 1 for power-setting changes; other power broadcasts fall through to
                    // DefWindowProcW.
                    return new IntPtr(1);
                }
                if (msg == WM_DESTROY)
                {
                    PostQuitMessage(0);
                    return IntPtr.Zero;
                }
            }
            catch (Exception e)
            {
                // No exception may escape into the native caller, so it is logged with the message
                // code in hex and the message goes to default handling.
                logger?.Error("Display state monitor message " + msg.ToString("X4") + " " + e);
            }
            return DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        private void Report(DisplayState state)
        {
            // Repeats are dropped: Off followed by Off reports once. The field is touched only on
            // the loop thread, so it needs no lock.
            if (lastReported == state)
            {
                return;
            }
            lastReported = state;
            logger?.Info("Console display " + state);
            try
            {
                // The handler runs on the monitor thread; its exceptions are caught so that they
                // cannot stop the message loop.
                onChanged?.Invoke(state);
            }
            catch (Exception e)
            {
                logger?.Error("Display state handler " + e);
            }
        }

        private void Teardown()
        {
            // The notification is unregistered before its recipient window is destroyed, and the
            // class is unregistered last because that succeeds only once no window of the class
            // remains.
            if (powerNotificationHandle != IntPtr.Zero)
            {
                UnregisterPowerSettingNotification(powerNotificationHandle);
                powerNotificationHandle = IntPtr.Zero;
            }
            if (windowHandle != IntPtr.Zero)
            {
                DestroyWindow(windowHandle);
                windowHandle = IntPtr.Zero;
            }
            // Called even when registration failed; its result is not checked.
            UnregisterClassW(windowClassName, GetModuleHandleW(null));
        }

        /// <summary>
        /// Does not wait for the thread; the actual release happens in Teardown on the loop thread
        /// after the posted WM_CLOSE is processed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            Stop();
        }

        private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Header of POWERBROADCAST_SETTING; Data is the first byte of the setting's value.</summary>
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        /// <summary>
        /// Field order must match the native WNDCLASSW, which RegisterClassW reads by position; the
        /// strings are passed as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASS
        {
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszClassName;
        }

        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x;
            public int y;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the failure code in the exceptions
        /// thrown by RunMessageLoop.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string lpModuleName);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassW(ref WNDCLASS lpWndClass);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool UnregisterClassW(string lpClassName, IntPtr hInstance);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowExW(uint dwExStyle, string lpClassName, string lpWindowName,
            uint dwStyle, int x, int y, int nWidth, int nHeight,
            IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DispatchMessageW(ref MSG lpMsg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int nExitCode);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, uint Flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterPowerSettingNotification(IntPtr Handle);
    }
}
