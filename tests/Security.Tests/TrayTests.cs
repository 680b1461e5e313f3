/*
 * Tests of the tray app through its view model as the app makes it (the event aggregator, the
 * logger, the tray's transfer service), with a local HTTP listener playing the companion
 * service. The handlers that touch WPF or the service manager do not run here.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.TransferService.SerenityCompanion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Events;
using Prism.Ioc;
using SerenityCompanion.AgentService;
using SerenityCompanion.Events;
using SerenityCompanion.Models;
using SerenityCompanion.Models.Consts;
using SerenityCompanion.ViewModels;
using TransferService.Core.Models;
using TransferService.SerenityCompanion;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Disposable so each test closes its listener and puts the shared base URI back; xUnit makes a
    /// new instance, and so a fresh listener and port, for every test.
    /// </summary>
    public sealed class TrayTests : IDisposable
    {
        /// <summary>
        /// The notification text expected whenever the agent path is taken and no agent answers.
        /// </summary>
        private const string NotResponding = "The Torsarex Companion agent service is not responding. Start it and try again.";

        /// <summary>
        /// Read at field initialisation, before the constructor overwrites the static Endpoints
        /// value, so Dispose can restore it.
        /// </summary>
        private readonly string savedBaseUri = Endpoints.SerenityCompanionBaseUri;
        private readonly HttpListener listener = new();
        /// <summary>
        /// Route path and parsed JSON body of each request in arrival order. It is written by
        /// Serve's continuations while tests read it, so it must be a concurrent collection.
        /// </summary>
        private readonly ConcurrentQueue<(string Action, JObject Body)> requests = new();
        private readonly Logger logger = new();
        private readonly EventAggregator ea = new();
        /// <summary>
        /// The body sent back to every request. A test sets it before its calls, and each response
        /// reads it at write time.
        /// </summary>
        private string reply = "{\"Success\":true}";

        public TrayTests()
        {
            // Binding port 0 makes the OS pick a free port; the probe is stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Static, so every client that reads it in this process talks to the local listener.
            Endpoints.SerenityCompanionBaseUri = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Endpoints.SerenityCompanionBaseUri);
            listener.Start();
            // Started without awaiting; it runs until the listener closes.
            _ = Serve();
            // Log output goes to this function, which drops it.
            logger.Configure(_ => { });
            // A static setting, lowered to one second each time a test instance is built.
            AgentServiceClient.ConnectTimeout = TimeSpan.FromSeconds(1);
        }

        public void Dispose()
        {
            // Closing ends Serve's loop. The base URI is restored afterwards so later code sees
            // the original endpoint.
            listener.Close();
            Endpoints.SerenityCompanionBaseUri = savedBaseUri;
        }

        /// <summary>
        /// Serves one request at a time: reads the whole body, records path and JSON, writes the
        /// current reply, then closes the response.
        /// </summary>
        private async Task Serve()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                requests.Enqueue((context.Request.Url.AbsolutePath, JObject.Parse(body)));
                var bytes = Encoding.UTF8.GetBytes(reply);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Each view model gets a fresh container and transfer service but shares this class's
        /// aggregator and logger. Tests publish and subscribe on that aggregator to drive it and
        /// observe it, so constructing it is enough for its handlers to receive events.
        /// </summary>
        private MainWindowViewModel CreateViewModel() => new(new Container(), ea, logger, new SerenityCompanionTransferService(logger));

        /// <summary>
        /// WaitAsync throws TimeoutException after 20 seconds, so a missing event fails the test
        /// instead of hanging it.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(20));

        [Fact]
        public async Task CommsModeChangeWithoutServiceTakesAgentPath()
        {
            CreateViewModel();
            var note = new TaskCompletionSource<NotificationMessage>();
            ea.GetEvent<ShowNotificationEvent>().Subscribe(n => note.TrySetResult(n));

            // No agent listens, so the change must end in an error notification and send nothing
            // to the companion listener.
            ea.GetEvent<SetCommsModeEvent>().Publish(CommsMode.ContactlessReader);

            var shown = await Within(note.Task);
            Assert.Equal(("Mode not changed", NotResponding, true), (shown.Title, shown.Message, shown.IsError));
            Assert.Empty(requests);
        }

        [Fact]
        public async Task EnvironmentItemPublishesItsNameAndTheChangeTakesAgentPath()
        {
            CreateViewModel();
            var name = new TaskCompletionSource<string>();
            var note = new TaskCompletionSource<NotificationMessage>();
            ea.GetEvent<SetVgsHostEvent>().Subscribe(n => name.TrySetResult(n));
            ea.GetEvent<ShowNotificationEvent>().Subscribe(n => note.TrySetResult(n));
            // As the tray menu makes it.
            var item = new VgsHostMenuItemViewModel("Torsarex US", "platform.torsarex.example", n => ea.GetEvent<SetVgsHostEvent>().Publish(n));

            // The item passes its display name, not its host, to the callback.
            item.SelectCommand.Execute();

            Assert.Equal("Torsarex US", await Within(name.Task));
            var shown = await Within(note.Task);
            Assert.Equal(("Environment not changed", NotResponding, true), (shown.Title, shown.Message, shown.IsError));
        }

        [Fact]
        public async Task MenuCommandsWithNoDeviceSelectedSendNothing()
        {
            CreateViewModel();

            ea.GetEvent<ActivateEvent>().Publish();
            ea.GetEvent<ChangePINEvent>().Publish();
            ea.GetEvent<SyncTimeEvent>().Publish();
            ea.GetEvent<ConnectEvent>().Publish();
            ea.GetEvent<DisconnectEvent>().Publish();
            // Gives the handlers half a second to act before checking that nothing reached the
            // listener.
            await Task.Delay(500);

            Assert.Empty(requests);
        }

        [Fact]
        public async Task UserActivityWithNoIdleTimeSendsNothingAndTheTimerGoesOn()
        {
            // Precondition: on the host running the tests, no idle time is available.
            Assert.Null(Utility.UserActivity.GetIdleSeconds());
            var viewModel = CreateViewModel();
            // Leaves the report timer time to tick; with no idle seconds nothing may be posted.
            await Task.Delay(4500);

            Assert.Empty(requests);
            // Reads the private field by name, so renaming it breaks this test.
            var timer = (System.Timers.Timer)typeof(MainWindowViewModel).GetField("reportUserActivityTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewModel);
            Assert.True(timer.Enabled);
        }

        [Fact]
        public async Task ApiClientPostsEachCallToItsRoute()
        {
            // One body holds the fields of every response below, so each of the six calls can read
            // its part from the same reply.
            reply = "{\"Success\":true,\"name\":\"Hub\",\"devices\":[{\"Address\":7,\"Connected\":true}],\"AvailableDevices\":[{\"Address\":9}],\"Connected\":true,\"TransactionAckStatus\":1}";
            var api = new SerenityCompanionImpl(logger);
            api.SetApiEndpoint(Endpoints.SerenityCompanionBaseUri, 5);

            Assert.Equal("Hub", (await api.Ping()).name);
            Assert.Equal(7ul, (await api.GetConnectedDevices()).devices[0].Address);
            Assert.Equal(9ul, (await api.GetAvailableDevices(true)).AvailableDevices[0].Address);
            Assert.True((await api.ConnectToDevice(new ConnectionSettings { deviceAddress = 9, readerName = "R" }, true)).Connected);
            Assert.Equal(1, (await api.GetDeviceInfo(9)).TransactionAckStatus);
            Assert.True((await api.ReportUserActivity(12.5, true)).Success);

            var sent = requests.ToArray();
            // The calls are awaited in turn, so the recorded paths come in call order, each under
            // /serenity/.
            Assert.Equal(new[] { "ping", "getconnecteddevices", "getavailabledevices", "connecttodevice", "getdeviceinfo", "reportuseractivity" }, sent.Select(x => x.Action.Replace("/serenity/", "")));
            // The request bodies carry each call's arguments under these JSON names.
            Assert.True((bool)sent[2].Body["showPairedDevices"]);
            Assert.Equal((9, "R", true), ((int)sent[3].Body["deviceAddress"], (string)sent[3].Body["readerName"], (bool)sent[3].Body["sendDiscoveryMessage"]));
            Assert.Equal(9, (int)sent[4].Body["deviceAddress"]);
            Assert.Equal((12.5, true), ((double)sent[5].Body["idleSeconds"], (bool)sent[5].Body["sessionLocked"]));
        }

        [Fact]
        public async Task CardCommandWithoutConnectStartsThePacketPoll()
        {
            // "AQI=" is Base64 for bytes 01 02; the same body answers both the send and the poll.
            reply = "{\"Success\":true,\"packet\":{\"DeviceEndpointType\":2},\"packets\":[{\"deviceAddress\":7,\"deviceEndpointType\":2,\"added\":1000,\"payload\":\"AQI=\"}]}";
            var transfer = new SerenityCompanionTransferService(logger);
            var raised = new TaskCompletionSource<PacketReceivedArgs>();
            transfer.PacketNotification += p => raised.TrySetResult(p);

            // No ConnectToDevice came first; a raised packet shows that sending a command alone
            // made the service poll and decode packets.
            await transfer.SendCommand(7, transfer.GetPacket(DeviceEndpointType.UserDevice, SerenityMessage.CreateSetTime(), addMsgHeader: true));

            Assert.Equal("01-02", BitConverter.ToString((await Within(raised.Task)).Payload));
            // Disconnects address 7 once the packet has arrived.
            transfer.DisconnectDevice(7);
            Assert.Contains(requests, x => x.Action.EndsWith("sendcommand"));
        }

        [Fact]
        public async Task TransferServiceRaisesEachCheckedPacketOnce()
        {
            // The listener answers every poll with the same two packets.
            reply = "{\"Success\":true,\"Connected\":true,\"packets\":[{\"deviceAddress\":7,\"deviceEndpointType\":2,\"added\":1000,\"payload\":\"AQI=\"},{\"deviceAddress\":7,\"deviceEndpointType\":3,\"added\":1005,\"payload\":\"Aw==\"}]}";
            var transfer = new SerenityCompanionTransferService(logger);
            var raised = new ConcurrentQueue<PacketReceivedArgs>();
            transfer.PacketNotification += raised.Enqueue;

            // Connecting starts the poll; the loop waits until the listener has seen three
            // checkpackets requests.
            Assert.True(await transfer.ConnectToDevice(new ConnectionSettings { deviceAddress = 7 }));
            while (requests.Count(x => x.Action.EndsWith("checkpackets")) < 3)
            {
                await Task.Delay(100);
            }
            transfer.DisconnectDevice(7);

            // Although every poll returns both packets, each is raised once, in order.
            Assert.Equal(new[] { "01-02", "03" }, raised.Select(x => BitConverter.ToString(x.Payload)));
            // Endpoint type 2 arrives as UserDevice and 3 as VGS.
            Assert.Equal(new DeviceEndpointType?[] { DeviceEndpointType.UserDevice, DeviceEndpointType.VGS }, raised.Select(x => x.DeviceEndpointType));
            var polls = requests.Where(x => x.Action.EndsWith("checkpackets")).ToArray();
            // Trace: the first poll sends lastRequested 0 and gets packets added at 1000 and 1005;
            // later polls send 1005, the largest value seen, and the same two packets are not
            // raised again.
            Assert.Equal((0, 1005), ((long)polls[0].Body["lastRequested"], (long)polls[^1].Body["lastRequested"]));
        }
    }
}
