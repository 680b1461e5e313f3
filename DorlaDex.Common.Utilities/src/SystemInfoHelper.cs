/*
 * Reports the machine's domain, the current user and the machine name, all lower-cased. The Active
 * Directory domain lookup can block, so it runs on a task with a timeout. A successful name is
 * cached process-wide in a volatile field, and PrimeDomainNameCache lets a caller warm that cache
 * once with a long timeout so later short-timeout calls return at once. When the directory lookup
 * yields nothing, GetDomainName falls back to the DNS domain from the network settings.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaDex.Common.Utilities
{
    [SupportedOSPlatform("windows")]
    public static class SystemInfoHelper
    {
        private static volatile string cachedComputerDomain;
        /// <summary>
        /// Set to 1 while a prime is running; CompareExchange lets one thread prime at a time, and
        /// other callers return at once.
        /// </summary>
        private static int primeInFlight;

        private const int DomainLookupTimeoutMs = 2000;
        /// <summary>
        /// Priming allows up to 60 seconds, against 2 seconds for on-demand lookups.
        /// </summary>
        private const int DomainPrimeTimeoutMs = 60000;

        public static bool IsDomainNameCached
        {
            // Only a successful directory lookup fills the cache; the DNS fallback never does.
            get { return !String.IsNullOrEmpty(cachedComputerDomain); }
        }

        public static void PrimeDomainNameCache()
        {
            if (!String.IsNullOrEmpty(cachedComputerDomain))
            {
                return;
            }
            if (Interlocked.CompareExchange(ref primeInFlight, 1, 0) != 0)
            {
                return;
            }
            try
            {
                GetDomainName(DomainPrimeTimeoutMs);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Reset in finally so that a failed prime can be retried later.
                Volatile.Write(ref primeInFlight, 0);
            }
        }

        public static bool IsDomainJoined()
        {
            String domain = "";
            try
            {
                // Judged only by a non-empty DNS domain from the network settings; no directory is
                // contacted.
                domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception)
            {
            }
            return (!String.IsNullOrEmpty(domain));
        }

        private static Domain TryGetComputerDomain(int timeoutMs)
        {
            try
            {
                Domain computerDomain = null;
                // The lookup runs on its own task while the caller waits for it or the delay. On
                // timeout the task keeps running in the background, and its result is never read
                // because null has already been returned.
                Task getDomainTask = new Task(() =>
                {
                    try
                    {
                        computerDomain = Domain.GetComputerDomain();
                    }
                    catch (Exception)
                    {
                    }
                });
                Task delayTask = Task.Delay(timeoutMs);
                getDomainTask.Start();
                // Returns after at most timeoutMs, e.g. 2000 ms for IsDomainAvailable.
                Task.WhenAny(getDomainTask, delayTask).Wait();
                return (computerDomain);
            }
            catch (Exception)
            {
                return (null);
            }
        }


        public static bool IsDomainAvailable()
        {
            using Domain computerDomain = TryGetComputerDomain(DomainLookupTimeoutMs);
            return (computerDomain != null);
        }


        public static String GetDomainName()
        {
            return GetDomainName(DomainLookupTimeoutMs);
        }

        private static String GetDomainName(int timeoutMs)
        {
            // The field is read once into a local, so the check and the return see the same value.
            String cached = cachedComputerDomain;
            if (!String.IsNullOrEmpty(cached))
            {
                return (cached);
            }
            String computerDomainName = "";
            using Domain computerDomain = TryGetComputerDomain(timeoutMs);
            if (computerDomain is not null)
            {
                try
                {
                    computerDomainName = computerDomain.Name;
                    if (!String.IsNullOrEmpty(computerDomainName))
                    {
                        // Only a name from the directory is cached, stored in lower case.
                        cachedComputerDomain = computerDomainName.ToLower();
                    }
                }
                catch (Exception)
                {
                    computerDomainName = "";
                }
            }

            try
            {
                if (String.IsNullOrEmpty(computerDomainName))
                {
                    // Used when the lookup timed out, failed or returned an empty name; this value
                    // is never cached, so the next call tries the directory again.
                    computerDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
            }
            catch (Exception)
            {

            }
            if (!String.IsNullOrEmpty(computerDomainName))
            {
                computerDomainName = computerDomainName.ToLower();
            }
            return (computerDomainName);
        }

        public static String GetLoggedOnUserName()
        {
            // Lower-casing lets callers compare user names without regard to case; the machine
            // name below is handled the same way.
            return System.Environment.UserName.ToLower();
        }

        public static String GetComputerName()
        {
            return System.Environment.MachineName.ToLower();
        }
    }
}
