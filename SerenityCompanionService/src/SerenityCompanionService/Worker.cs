/*
 * Hosted service that frames the companion logic's lifetime. StartAsync logs a banner and calls
 * Init before the base class launches ExecuteAsync. ExecuteAsync logs a heartbeat once a minute.
 * StopAsync calls OnStopping before the base class cancels that loop.
 */
using ILogger = DorlaDex.Common.Utilities.ILogger;

namespace SerenityCompanionService;

public class Worker : BackgroundService
{
    private ILogger Logger;

    private ISerenityCompanionService serenityCompanionService;

    public Worker(ILogger logger, ISerenityCompanionService serenityCompanionService)
    {
        Logger = logger;
        this.serenityCompanionService = serenityCompanionService;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        Logger.Info("");
        Logger.Info("----------------------------------------------");
        Logger.Info("Service Started");
        Logger.Info("----------------------------------------------");
        Logger.Info("");

        if (serenityCompanionService != null)
        {
            // Runs synchronously before base.StartAsync, so the heartbeat loop does not begin
            // until Init returns.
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
            // Runs before base.StopAsync cancels the stopping token, so the heartbeat loop may
            // still be running while OnStopping executes.
            serenityCompanionService.OnStopping();
        }
        
        await base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            Logger.Info($"Torsarex Companion Service running at: {DateTimeOffset.Now}");
            // 1000 * 60 ms is one minute. When stopping cancels the delay, it throws
            // OperationCanceledException out of the method. The log after the loop therefore runs
            // only if cancellation is seen at the loop check.
            await Task.Delay(1000 * 60, stoppingToken);
        }

        Logger.Info($"Torsarex Companion Service IsCancellationRequested: {stoppingToken.IsCancellationRequested}");
    }

    public override void Dispose()
    {
        Logger.Info("Torsarex Companion Service Dispose");
        base.Dispose();
    }
}
