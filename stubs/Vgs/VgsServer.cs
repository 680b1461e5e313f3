/*
 * Stand-in for VGS, the remote terminal service the companion relays the card's VGS packets to
 * (ServiceConfig's PingEndpoint, TerminalServiceEndpoint and TerminalActivateServiceEndpoint).
 * A Kestrel server on 127.0.0.1 at the port it is given (0 = any free port; Url tells the bound
 * one) with the service-info GET, the terminal relay POST and the activation POST. A relay or an
 * activation POST carries the card's VGS packet as its body and is answered with a VGS answer
 * packet, or with RejectStatusCode when that is set (400 or more).
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Vgs
{
    public sealed class VgsServer : IAsyncDisposable
    {
        public const string ServiceInfoPath = "/TerminalService/api/v1/service/info";
        public const string TerminalServicePath = "/TerminalService";
        public const string ActivateServicePath = "/ActivateService";

        private WebApplication app;

        /// <summary>Base address the server is bound to, e.g. http://127.0.0.1:5123.</summary>
        public string Url { get; private set; }

        /// <summary>0 answers every packet; 400 or more rejects every packet with that status.</summary>
        public int RejectStatusCode { get; set; }

        /// <summary>Each packet received, with the path it was posted to.</summary>
        public List<(string Path, byte[] Packet)> Received { get; } = new();

        public static async Task<VgsServer> StartAsync(int port = 0)
        {
            VgsServer vgs = new VgsServer();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            vgs.app = builder.Build();
            vgs.app.MapGet(ServiceInfoPath, () => Results.Json(new { name = "VGS", status = "up" }));
            vgs.app.MapPost(TerminalServicePath, context => vgs.Answer(context, TerminalServicePath));
            vgs.app.MapPost(ActivateServicePath, context => vgs.Answer(context, ActivateServicePath));
            await vgs.app.StartAsync();
            vgs.Url = vgs.app.Services.GetService(typeof(IServer)) is IServer server
                ? server.Features.Get<IServerAddressesFeature>().Addresses.First()
                : null;
            return vgs;
        }

        private async Task Answer(HttpContext context, string path)
        {
            using MemoryStream body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            lock (Received)
            {
                Received.Add((path, body.ToArray()));
            }

            if (RejectStatusCode >= 400)
            {
                context.Response.StatusCode = RejectStatusCode;
                return;
            }

            // The VGS answer packet: opaque to the companion, which hands it back to the card.
            byte[] answer = Encoding.UTF8.GetBytes($"{{\"VgsAnswer\":\"{path.TrimStart('/')}\",\"Length\":{body.Length}}}");
            context.Response.ContentType = "application/octet-stream";
            await context.Response.Body.WriteAsync(answer);
        }

        public async ValueTask DisposeAsync()
        {
            if (app != null)
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }
        }
    }
}
