/*
 * Reads and writes registry values under a root key supplied by the caller. One private reader
 * opens the subkey read-only, fetches the raw value and classifies the result as Found, NotFound
 * or Failed. The Get* methods convert that raw value directly, while the TryGet* methods return
 * the outcome and any exception and convert only a Found value. SetRegistryValue creates the
 * subkey if needed, writes the value, and returns false instead of throwing.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DorlaDex.Common.Utilities
{
    [SupportedOSPlatform("windows")]
    public static class RegistryHelper
    {
        // Shared read path. Returns the raw value, or null when the subkey doesn't
        // exist or the read failed. The overloads below just convert.
        private static object GetValue(RegistryKey registryRoot, string subKeyName, string keyName, out RegistryReadOutcome outcome, out Exception error)
        {
            // Stays null when the value is absent, which the classification below turns into
            // NotFound.
            object value = null;
            error = null;
            try
            {
                // The subkey handle is disposed on every path, including the NotFound return.
                using (RegistryKey subKey = registryRoot.OpenSubKey(subKeyName))
                {
                    if (subKey == null)
                    {
                        outcome = RegistryReadOutcome.NotFound;
                        return null;
                    }
                    // Passing null as the default means a missing value and a missing subkey both
                    // end as NotFound.
                    value = subKey.GetValue(keyName, null);
                }
            }
            catch (Exception ex)
            {
                error = ex;
                outcome = RegistryReadOutcome.Failed;
                return null;
            }
            outcome = value == null ? RegistryReadOutcome.NotFound : RegistryReadOutcome.Found;
            return value;
        }

        /// <summary>
        /// Discards outcome and error, so the Get* wrappers can't tell a missing value from a
        /// failed read.
        /// </summary>
        private static object GetValue(RegistryKey registryRoot, string subKeyName, string keyName)
        {
            RegistryReadOutcome outcome;
            Exception error;
            return RegistryHelper.GetValue(registryRoot, subKeyName, keyName, out outcome, out error);
        }

        public static string GetString(RegistryKey registryRoot, string subKeyName, string keyName)
        {
            // A missing value or a failed read yields null, which Convert.ToString turns into an
            // empty string.
            return Convert.ToString(RegistryHelper.GetValue(registryRoot, subKeyName, keyName));
        }

        public static int GetInt(RegistryKey registryRoot, string subKeyName, string keyName)
        {
            // A missing value converts to 0, while data that isn't numeric or lies outside the int
            // range makes Convert.ToInt32 throw.
            return Convert.ToInt32(RegistryHelper.GetValue(registryRoot, subKeyName, keyName));
        }

        public static long GetInt64(RegistryKey registryRoot, string subKeyName, string keyName)
        {
            // As with GetInt, null becomes 0 and unconvertible data throws.
            return Convert.ToInt64(RegistryHelper.GetValue(registryRoot, subKeyName, keyName));
        }

        public static ulong GetUInt64(RegistryKey registryRoot, string subKeyName, string keyName)
        {
            // A negative DWORD, which comes back as a negative int, throws OverflowException here.
            return Convert.ToUInt64(RegistryHelper.GetValue(registryRoot, subKeyName, keyName));
        }

        public static RegistryReadOutcome TryGetString(RegistryKey registryRoot, string subKeyName, string keyName, out string value, out Exception error)
        {
            object raw = RegistryHelper.GetValue(registryRoot, subKeyName, keyName, out RegistryReadOutcome outcome, out error);
            // Only a Found value is converted; NotFound and Failed leave value null.
            value = outcome == RegistryReadOutcome.Found ? Convert.ToString(raw) : null;
            return outcome;
        }

        public static RegistryReadOutcome TryGetString(RegistryKey registryRoot, string subKeyName, string keyName, out string value)
        {
            return RegistryHelper.TryGetString(registryRoot, subKeyName, keyName, out value, out Exception ignoredError);
        }

        public static RegistryReadOutcome TryGetInt(RegistryKey registryRoot, string subKeyName, string keyName, out int value, out Exception error)
        {
            object raw = RegistryHelper.GetValue(registryRoot, subKeyName, keyName, out RegistryReadOutcome outcome, out error);
            // value is zeroed first so it is defined on every return path.
            value = 0;
            if (outcome != RegistryReadOutcome.Found)
            {
                return outcome;
            }
            // Conversion errors, such as text like "abc" or a number above int.MaxValue, become
            // Failed, with the exception in error, instead of throwing.
            try
            {
                value = Convert.ToInt32(raw);
            }
            catch (Exception ex)
            {
                error = ex;
                return RegistryReadOutcome.Failed;
            }
            return RegistryReadOutcome.Found;
        }

        public static RegistryReadOutcome TryGetInt(RegistryKey registryRoot, string subKeyName, string keyName, out int value)
        {
            return RegistryHelper.TryGetInt(registryRoot, subKeyName, keyName, out value, out Exception ignoredError);
        }

        public static RegistryReadOutcome TryGetInt64(RegistryKey registryRoot, string subKeyName, string keyName, out long value, out Exception error)
        {
            object raw = RegistryHelper.GetValue(registryRoot, subKeyName, keyName, out RegistryReadOutcome outcome, out error);
            value = 0;
            if (outcome != RegistryReadOutcome.Found)
            {
                return outcome;
            }
            try
            {
                // Same rule as TryGetInt: a stored value that can't convert becomes Failed, not an
                // exception.
                value = Convert.ToInt64(raw);
            }
            catch (Exception ex)
            {
                error = ex;
                return RegistryReadOutcome.Failed;
            }
            return RegistryReadOutcome.Found;
        }

        public static RegistryReadOutcome TryGetInt64(RegistryKey registryRoot, string subKeyName, string keyName, out long value)
        {
            return RegistryHelper.TryGetInt64(registryRoot, subKeyName, keyName, out value, out Exception ignoredError);
        }

        public static RegistryReadOutcome TryGetUInt64(RegistryKey registryRoot, string subKeyName, string keyName, out ulong value, out Exception error)
        {
            object raw = RegistryHelper.GetValue(registryRoot, subKeyName, keyName, out RegistryReadOutcome outcome, out error);
            value = 0;
            if (outcome != RegistryReadOutcome.Found)
            {
                return outcome;
            }
            try
            {
                // A negative DWORD, read back as a negative int, fails here with OverflowException
                // and is reported as Failed.
                value = Convert.ToUInt64(raw);
            }
            catch (Exception ex)
            {
                error = ex;
                return RegistryReadOutcome.Failed;
            }
            return RegistryReadOutcome.Found;
        }

        public static RegistryReadOutcome TryGetUInt64(RegistryKey registryRoot, string subKeyName, string keyName, out ulong value)
        {
            return RegistryHelper.TryGetUInt64(registryRoot, subKeyName, keyName, out value, out Exception ignoredError);
        }

        public static Boolean SetRegistryValue<T>(RegistryKey registryRoot, String subKeyName, String keyName, T keyValue)
        {
            return SetRegistryValue<T>(registryRoot, subKeyName, keyName, keyValue, out Exception ignoredError);
        }

        public static Boolean SetRegistryValue<T>(RegistryKey registryRoot, String subKeyName, String keyName, T keyValue, out Exception error)
        {
            error = null;
            try
            {
                // CreateSubKey opens the subkey writable and creates it and any missing parents.
                // The stored registry kind follows the runtime type of keyValue: an int becomes a
                // DWORD, a string a string value, a byte[] binary data.
                using (RegistryKey subKey = registryRoot.CreateSubKey(subKeyName))
                {
                    if (subKey == null)
                    {
                        return false;
                    }
                    subKey.SetValue(keyName, keyValue);
                }
            }
            catch (Exception ex)
            {
                // Failures such as lacking write access come back as false, with the exception in
                // error.
                error = ex;
                return false;
            }

            return true;
        }
    }
}
