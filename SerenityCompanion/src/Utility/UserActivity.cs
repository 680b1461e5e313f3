/*
 * Reads how long the session has gone without keyboard or mouse input, through the service's
 * GetLastInputInfo P/Invoke (PInvoke.cs, compiled into this project by link).
 */
using System;

namespace Utility
{
    public static class UserActivity
    {
        /// <summary>
        /// Idle seconds, or null when the platform call is not there to read them.
        /// </summary>
        public static double? GetIdleSeconds()
        {
            try
            {
                return SerenityCompanionService.PInvoke.GetIdleTime() / 1000.0;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return null;
            }
        }
    }
}
