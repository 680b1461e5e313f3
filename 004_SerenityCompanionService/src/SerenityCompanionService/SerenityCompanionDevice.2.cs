using Microsoft.AspNetCore.Http.Extensions;
using System;

namespace SerenityCompanionService {
    public class SerenityCompanionDevice {

        DorlaDex.Common.Utilities.ILogger Logger;

        public ulong SelectedDeviceAddress { get; set; }
        public string? SelectedDeviceName { get; set; }
        public bool IsAssisted { get; set; }        
        public bool IsConnected { get; set; }
        public bool DeviceSession { get; set; }
        public bool RejoiningSession { get; set; }
        
        public System.Timers.Timer getTransactionStateTimer;
        public DateTime getTransactionStateTimerStarted;
        public delegate void DeviceDisconnectHandler(ulong deviceAddress);
        public event DeviceDisconnectHandler DeviceDisconnect;
        public delegate void RetryDiscoveryHandler(ulong deviceAddress);
        public event RetryDiscoveryHandler RetryDiscovery;
        public delegate void RetryTransactionStateHandler(ulong deviceAddress);
        public event RetryTransactionStateHandler RetryTransactionState;
        public int TransactionAckStatus { get; set; } = -1;        


        public int maxDiscoveryEndpointTries = 6;
        public int discoveryEndpointTries = 0;
        public System.Timers.Timer getDiscoveryEndpointTimer;
        public DateTime getDiscoveryEndpointTimerStarted;
                
        public System.Timers.Timer activityCheckTimer;
        public DateTime lastActivityDate;


        /// <summary>
        /// The transaction-state and discovery timers fire once per Start, and the activity check
        /// repeats until idle.
        /// </summary>
        public SerenityCompanionDevice(DorlaDex.Common.Utilities.ILogger logger) {
            this.Logger = logger;
            this.getTransactionStateTimer = new(10 * 1000);
            this.getTransactionStateTimer.AutoReset = false;
            // Elapsed runs on a thread-pool thread, so the retry events are raised off the
            // caller's thread.
            this.getTransactionStateTimer.Elapsed += GetTransactionStateTimer_Elapsed; ;

            this.getDiscoveryEndpointTimer = new(15 * 1000);
            this.getDiscoveryEndpointTimer.AutoReset = false;
            this.getDiscoveryEndpointTimer.Elapsed += GetDiscoveryEndpointTimer_Elapsed;

            this.activityCheckTimer = new(7.5 * 1000);
            this.activityCheckTimer.AutoReset = true;
            this.activityCheckTimer.Elapsed += ActivityCheckTimer_Elapsed;          
        }

        private void GetTransactionStateTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e) {

            var DateTimeNow = DateTime.Now;
            
            // This figure is only logged, and it means something only if the start time was set
            // when the timer started.
            var timeElapsed = (DateTimeNow - this.getTransactionStateTimerStarted).TotalMilliseconds;

            Logger.Info($"GetTransactionStateTimer_Elapsed: {timeElapsed}ms");

            // A disconnected device gets no retry, and the one-shot timer stays stopped until
            // started again.
            if (this.IsConnected) {               
                RetryTransactionState?.Invoke(SelectedDeviceAddress);
            }           
        }

        private void GetDiscoveryEndpointTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e) {
            var DateTimeNow = DateTime.Now;

            var timeElapsed = (DateTimeNow - this.getDiscoveryEndpointTimerStarted).TotalMilliseconds;

            Logger.Info($"GetDiscoveryEndpointTimer_Elapsed: {timeElapsed}ms");

            // The count rises before the check, so with a maximum of 6, elapses 1 to 6 retry and
            // the seventh disconnects.
            discoveryEndpointTries += 1;

            if (this.discoveryEndpointTries > maxDiscoveryEndpointTries) {

                // The counter is never lowered here, so it must be reset before discovery is
                // retried.
                this.getDiscoveryEndpointTimer.Stop();
                DeviceDisconnect?.Invoke(this.SelectedDeviceAddress);
            }
            else {
                RetryDiscovery?.Invoke(this.SelectedDeviceAddress);
            }       
        }

        private void ActivityCheckTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e) {
            var DateTimeNow = DateTime.Now;
            var idleTimeElapsed = (DateTimeNow - this.lastActivityDate).TotalSeconds;

            // The check runs every 7.5 s, so the timer stops between 30 and 37.5 s after
            // lastActivityDate.
            if (idleTimeElapsed > 30) {
                // No activity in 30 seconds: Stop timer
                this.activityCheckTimer.Stop();
            }
        }

        /// <summary>
        /// Stops without disposing, so the timers can be started again.
        /// </summary>
        public void Cleanup() {

            this.getTransactionStateTimer.Stop();
            this.getDiscoveryEndpointTimer.Stop();            
            this.activityCheckTimer.Stop();
        }
    }
}
