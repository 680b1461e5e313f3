/*
 * Queries, starts and stops Windows services by name through ServiceController. Status queries
 * either map the service state to a short text or return the state itself. Start and stop first
 * check the current state, optionally wait up to 30 seconds for the target state, and report the
 * result as a bool instead of throwing.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace DorlaDex.Common.Utilities
{
    [SupportedOSPlatform("windows")]
    public static class ServiceHelper
    {
        public static String GetServiceStatus(String serviceName)
        {
            // Stays "Unknown" when the service doesn't exist or can't be queried, since every
            // exception is swallowed.
            String desc = "Unknown";
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(serviceName);
                if (sc is not null)
                {
                    desc = GetServiceStatusDescription(sc.Status);
                }
            }
            catch (Exception)
            {
            }
            return desc;
        }


        /// <summary>
        /// Unlike GetServiceStatus, this maps only InvalidOperationException, as for a service that
        /// isn't installed; any other exception reaches the caller.
        /// </summary>
        public static ServiceControllerStatus GetServiceControllerStatus(String serviceName)
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(serviceName);
                return sc.Status;
            }
            catch (InvalidOperationException)
            {
                // A missing service is therefore reported the same way as a stopped one.
                return ServiceControllerStatus.Stopped;
            }
        }

        public static String GetServiceStatusDescription(ServiceControllerStatus serviceControllerStatus)
        {
            String desc = "Unknown";
            switch (serviceControllerStatus)
            {
                case ServiceControllerStatus.Running:
                    desc = "Running";
                    break;
                case ServiceControllerStatus.Stopped:
                    desc = "Stopped";
                    break;
                case ServiceControllerStatus.Paused:
                    desc = "Paused";
                    break;
                case ServiceControllerStatus.StopPending:
                    desc = "Stopping";
                    break;
                case ServiceControllerStatus.StartPending:
                    desc = "Starting";
                    break;
                // Catches the remaining states, ContinuePending and PausePending.
                default:
                    desc = "Status Changing";
                    break;
            }
            return desc;
        }

        public static Boolean StartService(String serviceName, Boolean waitForStatus = false)
        {
            Boolean result = false;
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(serviceName);
                if (sc is not null)
                {
                    // A service that is already running or starting is left alone and the method
                    // returns false, so false doesn't mean the service is down.
                    if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                    {
                        sc.Start();
                        if (waitForStatus)
                        {
                            // On timeout WaitForStatus throws, and the catch turns that into false
                            // even though the start request was already sent.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                        // true means only that the start request was sent; without waitForStatus
                        // the service may still be starting.
                        result = true;
                    }
                }
            }
            catch (Exception)
            {

            }
            return result;
        }

        public static Boolean StopService(String serviceName, Boolean waitForStatus = false)
        {
            Boolean result = false;
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(serviceName);
                if (sc is not null)
                {
                    // Services that don't accept stop requests, including ones already stopped,
                    // make the method return false.
                    if (sc.CanStop)
                    {
                        if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                        {
                            sc.Stop();
                            if (waitForStatus)
                            {
                                // A timeout here also ends in false, even though the stop request
                                // was sent.
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            }
                            result = true;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return result;
        }
    }
}
