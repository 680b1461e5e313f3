/*
 * Tests of the local API and the device pipe through the program's own host
 * (WebApplicationFactory<Program>): the routes with the tray's JSON (Newtonsoft, as HttpUtils
 * writes and reads it), the request pipeline (private-network preflight, CORS, the caller audit),
 * and the pipe server on its own pipe.
 */
using System.IO.Pipes;
using System.Text;
using DorlaDex.Common.TransferService.Core.Enum;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using SerenityCompanion.Models.Models;
using SerenityCompanion.Models.Pipe;
using SerenityCompanionService;
using Xunit;

namespace Security.Tests
{
    public sealed class ApiAndPipeTests : IDisposable
    {
        private readonly WebApplicationFactory<Program> factory = new();
        private readonly HttpClient client;

        public ApiAndPipeTests()
        {
            client = factory.CreateClient();
        }

        public void Dispose() => factory.Dispose();

        private ISerenityCompanionService Service => factory.Services.GetRequiredService<ISerenityCompanionService>();

        private async Task<T> Post<T>(string action, object request)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, $"serenity/{action}")
            {
                Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"),
            };
            var response = await client.SendAsync(message);
            Assert.True(response.IsSuccessStatusCode, $"{action}: {response.StatusCode}");
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        private async Task<NamedPipeClientStream> OpenPipe()
        {
            var pipe = new NamedPipeClientStream(".", DevicePipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            return pipe;
        }

        private static async Task<DevicePipeReply> Call(Stream pipe, string action, object body)
        {
            var request = new DevicePipeRequest { action = action, body = body as string ?? JsonConvert.SerializeObject(body) };
            await DevicePipeProtocol.WriteFrameAsync(pipe, DevicePipeProtocol.ToBytes(JsonConvert.SerializeObject(request)), default);
            return JsonConvert.DeserializeObject<DevicePipeReply>(DevicePipeProtocol.FromBytes(await DevicePipeProtocol.ReadFrameAsync(pipe, default)));
        }

        [Fact]
        public async Task PingAnswersEveryFieldFromTheServiceAfterSetCommsMode()
        {
            var set = await Post<SetCommsModeReply>("setcommsmode", new SetCommsModeRequest { commsMode = CommsMode.ContactlessReader });
            var ping = await Post<PingResponse>("Ping", new PingRequest());

            Assert.Equal(CommsMode.ContactlessReader, set.commsMode);
            Assert.True(ping.Success);
            Assert.Equal(CommsType.VGS, ping.commsType);
            Assert.Equal(Service.GetPreferredCommsMode(), ping.preferredCommsMode);
            Assert.False(string.IsNullOrEmpty(ping.name));
            Assert.False(string.IsNullOrEmpty(ping.version));
            Assert.True(ping.pauseSupported);
            Assert.True(ping.nfcSupported);
            Assert.Equal(Service.GetVgsHost(), ping.vgsHost);
            Assert.Equal(Service.GetVgsHostName(), ping.vgsHostName);
            Assert.Equal(Service.GetVgsHostSwitchable(), ping.vgsHostSwitchable);
        }

        [Fact]
        public async Task SetHostAndReportUserActivityGoThroughTheirRoutes()
        {
            var host = await Post<SetHostReply>("sethost", new SetHostRequest { hostName = "Nowhere" });
            var activity = await Post<ReportUserActivityReply>("ReportUserActivity", new ReportUserActivityRequest { idleSeconds = 1.5 });

            Assert.False(host.Success);
            Assert.False(string.IsNullOrEmpty(host.message));
            Assert.True(activity.Success);
        }

        [Fact]
        public async Task PreflightOfAnAllowedOriginIsAnsweredAndAnotherOriginIsNot()
        {
            string allowed = ((string[])typeof(Program).Assembly.GetType("WhiteLabel.Brand").GetField("WebOrigins").GetValue(null))[0];

            async Task<HttpResponseMessage> Preflight(string origin)
            {
                var message = new HttpRequestMessage(HttpMethod.Options, "serenity/Ping");
                message.Headers.Add("Origin", origin);
                message.Headers.Add("Access-Control-Request-Method", "POST");
                message.Headers.Add("Access-Control-Request-Private-Network", "true");
                return await client.SendAsync(message);
            }

            var yes = await Preflight(allowed);
            var no = await Preflight("https://elsewhere.example");

            Assert.Equal(allowed, Assert.Single(yes.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Equal("true", Assert.Single(yes.Headers.GetValues("Access-Control-Allow-Private-Network")));
            Assert.False(no.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public async Task AuditLogsAFirstSightingOnceAndACredentialActionEveryTime()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                await Post<PingResponse>("Ping", new PingRequest());
                await Post<PingResponse>("Ping", new PingRequest());
                await Post<ChangePinReply>("ChangePin", new ChangePinRequest { deviceAddress = 1 });
                await Post<ChangePinReply>("ChangePin", new ChangePinRequest { deviceAddress = 1 });
            }
            finally
            {
                Console.SetOut(console);
            }

            string[] lines = output.ToString().Split('\n');
            Assert.Single(lines, l => l.Contains("HTTP caller: action=Ping tier=browser-reachable"));
            Assert.Equal(2, lines.Count(l => l.Contains("HTTP caller (card operation): action=ChangePin")));
        }

        [Fact]
        public async Task PipeAnswersPingScansThroughTheSharedScanAndRefusesUnknownActionsAndBadBodies()
        {
            using var pipe = await OpenPipe();

            var ping = await Call(pipe, DevicePipeProtocol.ActionPing, new PingRequest());
            Assert.True(ping.ok);
            Assert.True(JsonConvert.DeserializeObject<PingResponse>(ping.body).Success);

            Assert.True((await Call(pipe, DevicePipeProtocol.ActionStartScanning, new ScanRequest())).ok);
            Assert.True(Service.IsScanning());
            Assert.True((await Call(pipe, DevicePipeProtocol.ActionStopScanning, new ScanRequest())).ok);
            Assert.False(Service.IsScanning());

            var unknown = await Call(pipe, "nosuchaction", new PingRequest());
            var badBody = await Call(pipe, DevicePipeProtocol.ActionIsConnected, "{not json");
            Assert.False(unknown.ok);
            Assert.Contains("nosuchaction", unknown.error);
            Assert.False(badBody.ok);
            Assert.False(string.IsNullOrEmpty(badBody.error));
        }

        [Fact]
        public async Task PipeClosesAConnectionWhoseFramePassesTheLimitAndServesTheNext()
        {
            using (var pipe = await OpenPipe())
            {
                await pipe.WriteAsync(BitConverter.GetBytes(DevicePipeProtocol.MaxFrameBytes + 1));
                Assert.Null(await DevicePipeProtocol.ReadFrameAsync(pipe, default));
            }

            using var next = await OpenPipe();
            Assert.True((await Call(next, DevicePipeProtocol.ActionPing, new PingRequest())).ok);
        }
    }
}
