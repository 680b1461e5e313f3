using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using DorlaDex.Common.Utilities;


namespace SerenityCompanionService
{
    public class Worker : BackgroundService
    {


        ILogger Logger;
        ISerenityCompanionService serenityCompanionService;

        public Worker(ILogger logger, ISerenityCompanionService serenityCompanionService)
        {
            Logger = logger;
            this.serenityCompanionService = serenityCompanionService;
        }

        /// <summary>
        /// Init runs before base.StartAsync, so ExecuteAsync starts only after Init returns. If
        /// Init throws, the service does not start.
        /// </summary>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {

            Logger.Info("");
            Logger.Info("----------------------------------------------");
            Logger.Info("Service Started");
            Logger.Info("----------------------------------------------");
            Logger.Info("");

            if (serenityCompanionService != null)
            {
                serenityCompanionService.Init();

            }

            await base.StartAsync(cancellationToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {

            Logger.Info("");
            Logger.Info("----------------------------------------------");
            Logger.Info("Service Stopped");
            Logger.Info("----------------------------------------------");
            Logger.Info("");           

            if (serenityCompanionService != null)
            {
                // Cleanup runs before base.StopAsync cancels the loop, so the heartbeat may still
                // be waiting in its delay.
                serenityCompanionService.Cleanup();
            }

            await base.StopAsync(cancellationToken);
        }


        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {

            while (!stoppingToken.IsCancellationRequested)
            {
                Logger.Info($"Serenity Companion Service running at: {DateTimeOffset.Now}");
                // The heartbeat runs every 60000 ms, which is one minute. Cancellation during the
                // delay throws OperationCanceledException, so the log line after the loop is
                // skipped in that case.
                await Task.Delay(60000, stoppingToken);
            }
            
            Logger.Info($"Serenity Companion Service IsCancellationRequested: {stoppingToken.IsCancellationRequested}");
        }

        public override void Dispose()
        {
            Logger.Info("Serenity Companion Service Dispose");
            base.Dispose();
        }
    }
}
