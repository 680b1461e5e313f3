/*
 * Builds an ASP.NET Core host that can also run as a Windows service, serves a controller API over
 * HTTPS on the loopback interface only, and registers the BLE and NFC transports behind a resolver
 * keyed by comms type. Main hands off to Init, which awaits RunAsync and so returns only when the
 * host stops. The request pipeline runs in this order: routing, the private-network preflight
 * hook, the caller audit, CORS, then the controllers. That order decides which requests each stage
 * sees.
 */
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;

using SerenityCompanionService;

using TransferService.Core.Interfaces;

using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.TransferService.BluetoothLE;

using static Microsoft.Extensions.Configuration.JsonConfigurationExtensions;

public class Program
{
    public static async Task Main(string[] args)
    {
        RealMain realMain = new();

        await realMain.Init(args);
    }
}

public class RealMain
{
    /// <summary>
    /// Filled from the container right after Build. The ServiceResolver lambda reads this field
    /// each time it is called, so it sees the filled list even though it was registered while the
    /// list was still empty.
    /// </summary>
    List<ITransferService> transferServices = [];

    public delegate ITransferService ServiceResolver(DorlaDex.Common.TransferService.Core.Enum.CommsType commsType);

    public async Task Init(string[] args)
    {
        var builder = WebApplication.CreateBuilder(
            new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService()
                    ? AppContext.BaseDirectory : null
            }
        );

        // Removes the builder's default sources, including environment variables and the
        // command-line args passed above. After this, only the two JSON files below supply
        // configuration keys.
        builder.Configuration.Sources.Clear();

        var env = builder.Environment;

        // Both files are optional, so a missing file is not an error. A key in the environment
        // file, for example appsettings.Development.json, overrides the same key in
        // appsettings.json.
        builder.Configuration
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);

        builder.Services.AddHostedService<Worker>();

        // Local named-pipe control surface.
        builder.Services.AddHostedService<DevicePipeServer>();

        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = WhiteLabel.Brand.ProductName;
        });

        builder.WebHost
            .UseKestrel(options =>
            {
                // Localhost-only HTTPS, terminated by Kestrel directly (no HTTP.sys reservation, no netsh fight).
                // Requirements:
                //   - thumbprint comes from HKLM registry (written by the installer's CertificateInstaller),
                //   - the cert private key must be readable by the service account (granted by the installer),
                //   - failure to load the cert is fail-fast: no cleartext HTTP fallback for credential payloads.
                var thumbprint = Utils.ReadThumbprintFromRegistry();

                if (string.IsNullOrEmpty(thumbprint))
                {
                    throw new InvalidOperationException(
                        "Localhost TLS certificate thumbprint missing from " +
                        @"HKLM\SOFTWARE\Torsarex\Torsarex Companion Cert\CertThumbprint. " +
                        "The installer's CertificateInstaller custom action must run before " +
                        "this service starts. Refusing to start without TLS - credential payloads " +
                        "must never traverse cleartext.");
                }

                var cert = Utils.LoadCertificateFromStore(thumbprint);

                if (cert is null)
                {
                    throw new InvalidOperationException(
                        $"Localhost TLS certificate with thumbprint '{thumbprint}' not found in " +
                        "LocalMachine\\My. Refusing to start without TLS - credential payloads " +
                        "must never traverse cleartext.");
                }

                // Binds only the IPv4 and IPv6 loopback addresses on port 5395, so other machines
                // cannot connect. Every request on that port uses TLS with the loaded certificate.
                options.ListenLocalhost(5395, listen => listen.UseHttps(cert));
            })
            .ConfigureServices(services =>
            {
                services.AddCors(o => o.AddPolicy("CorsPolicy", policy =>
                {
                    // Web origins allowed to call the local API cross-origin.
                    policy.WithOrigins(WhiteLabel.Brand.WebOrigins)
                          .AllowAnyMethod()
                          .AllowAnyHeader();
                }));
            });

        var logger = new Logger();
        logger.Configure();

        builder.Services
            .AddSingleton<DorlaDex.Common.Utilities.ILogger>(logger)
            .AddSingleton<ISerenityCompanionService, SerenityCompanionService.SerenityCompanionService>()
            .AddSingleton<TransferService.Core.Interfaces.IServiceConfig, ServiceConfig>();

        builder.Services.AddSingleton<ITransferService, DorlaDex.Common.TransferService.BluetoothLE.TransferServiceImpl>();
        builder.Services.AddSingleton<ITransferService, DorlaDex.Common.TransferService.NFC.TransferServiceImpl>();

        builder.Services.AddSingleton<ServiceResolver>(sp => commsType =>
        {
            // First throws InvalidOperationException when no transport reports the requested comms
            // type. If two transports matched, the one registered first (BLE) would win.
            return transferServices.First(x => x.GetCommsType() == commsType);
        });

        builder.Services.AddControllers();

        var app = builder.Build();

        transferServices = [.. app.Services.GetServices<ITransferService>()];

        app.UseRouting();
        // Answers the browser private-network preflight. The allow header is added in OnStarting,
        // so it lands on whichever response is finally sent, including a preflight that the CORS
        // middleware answers further down.
        app.Use(async (context, next) =>
        {
            if (HttpMethods.IsOptions(context.Request.Method) &&
                context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
            {
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                    return Task.CompletedTask;
                });
            }
            await next();
        });
        // Session-only telemetry: record which pages call which actions, per caller, per process run.
        app.UseMiddleware<BrowserSurfaceAudit>(logger);
        // Runs after the audit, so preflights, which CORS answers without reaching the
        // controllers, are still recorded.
        app.UseCors("CorsPolicy");
        app.MapControllers();
        await app.RunAsync();
    }
}
