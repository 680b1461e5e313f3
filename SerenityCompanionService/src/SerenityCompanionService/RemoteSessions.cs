/*
 * Reports whether an RDP winstation is attached by enumerating the sessions on the local server
 * and describing the first remote one that is active, connected or connecting. The buffer returned
 * by the enumeration is freed in every path through the finally block. A static flag throttles
 * failure logging: the first failure after a success is logged at Info and any further ones at
 * Debug, until an enumeration succeeds again.
 */
using System;
using System.Runtime.InteropServices;
using DorlaDex.Common.Utilities;

namespace SerenityCompanionService
{
    /// <summary>
    /// Whether a remote console session - an RDP connection - is currently attached.
    /// </summary>
    internal static class RemoteSessions
    {
        /// <summary>
        /// WTS_CURRENT_SERVER_HANDLE.
        /// </summary>
        private static readonly IntPtr CurrentServerHandle = IntPtr.Zero;

        /// <summary>
        /// Reserved must be 0 and Version 1; the call returns a single buffer holding an array of
        /// pCount WTS_SESSION_INFO entries.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSEnumerateSessionsW(
            IntPtr hServer,
            uint Reserved,
            uint Version,
            out IntPtr ppSessionInfo,
            out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public uint SessionId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pWinStationName;
            public WtsConnectState State;
        }

        /// <summary>
        /// Static and shared by every caller; it is cleared on each successful enumeration.
        /// </summary>
        private static bool enumerationFailureLogged;

        /// <summary>
        /// The name and state of a remote session that is attached now, or null when none
        /// is seen or the sessions cannot be enumerated.
        /// </summary>
        public static string AttachedRemoteSession(ILogger logger)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int sessionCount;
                if (!WTSEnumerateSessionsW(CurrentServerHandle, 0, 1, out buffer, out sessionCount))
                {
                    ReportEnumerationFailure(logger, "WTSEnumerateSessions failed with " + Marshal.GetLastWin32Error());
                    return null;
                }
                // A later failure is reported at Info again.
                enumerationFailureLogged = false;

                // Entries are laid out back to back, so entry i sits at buffer plus i times the
                // marshalled size of the struct.
                int stride = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < sessionCount; i++)
                {
                    IntPtr entry = IntPtr.Add(buffer, i * stride);
                    WTS_SESSION_INFO info = Marshal.PtrToStructure<WTS_SESSION_INFO>(entry);

                    // Only winstations whose name begins with "RDP-" count; the console session is
                    // skipped here.
                    if (!IsRemoteWinStation(info.pWinStationName))
                    {
                        continue;
                    }
                    // A state such as Listen or Disconnected fails this test, so a winstation that
                    // is waiting or detached is not reported as attached.
                    if (info.State == WtsConnectState.Active
                        || info.State == WtsConnectState.Connected
                        || info.State == WtsConnectState.ConnectQuery)
                    {
                        // Stops at the first match, giving for example "RDP-X (Active)".
                        return info.pWinStationName + " (" + info.State + ")";
                    }
                }
            }
            catch (Exception e)
            {
                // After an exception the method still frees the buffer and returns null at the
                // end.
                ReportEnumerationFailure(logger, "AttachedRemoteSession " + e.Message);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }
            return null;
        }

        /// <summary>
        /// Reports the first failure in a row at Info and the ones that follow at Debug.
        /// </summary>
        private static void ReportEnumerationFailure(ILogger logger, string message)
        {
            if (enumerationFailureLogged)
            {
                logger?.Debug(message);
                return;
            }
            enumerationFailureLogged = true;
            logger?.Info(message + " - remote sessions cannot be seen, so a display that goes off will be read as an unattended machine even while somebody is working on it over RDP");
        }

        private static bool IsRemoteWinStation(string winStationName)
        {
            // Case-insensitive, so "rdp-" also matches; a null or empty name is not treated as
            // remote.
            return !string.IsNullOrEmpty(winStationName)
                && winStationName.StartsWith("RDP-", StringComparison.OrdinalIgnoreCase);
        }
    }
}
