/*
 * Runs as a hosted background loop that waits in one-second steps until the host cancels it.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SerenityCompanionService {
    public class HostedService : BackgroundService {
        public HostedService(ISerenityCompanionService serenityCompanionService) {

        }
        protected override async Task ExecuteAsync(CancellationToken cancellationToken) {
            while (!cancellationToken.IsCancellationRequested) {
                // The token ends the delay early at shutdown by throwing, so the loop does not
                // wait out the full second.
                await Task.Delay(1000, cancellationToken);
            }
        }
    }
}
