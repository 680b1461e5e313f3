/*
 * The tray app's start: the WPF application creates the logger, the event aggregator, the
 * container, the tray's transfer service and MainWindowViewModel, then the tray window that holds
 * the notification-area icon and its menu. The menu publishes the events the view model
 * subscribes to and follows the state the view model publishes.
 */
using System.Windows;
using System.Windows.Forms;
using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.TransferService.Core.Enum;
using Microsoft.Win32;
using Prism.Events;
using Prism.Ioc;
using SerenityCompanion.Events;
using SerenityCompanion.Models;
using SerenityCompanion.Models.Consts;
using SerenityCompanion.ViewModels;
using TransferService.Core.Interfaces;
using TransferService.SerenityCompanion;
using Application = System.Windows.Application;

namespace SerenityCompanion
{
    /// <summary>
    /// Starts the tray app and owns its lifetime. OnStartup builds the services and the view model,
    /// OnSessionSwitch passes lock and unlock to the view model, and OnExit undoes both in reverse.
    /// The logger and view model fields stay null until OnStartup assigns them, which is why OnExit
    /// reaches them through null-conditional calls.
    /// </summary>
    public class App : Application
    {
        private Logger logger;
        private MainWindowViewModel viewModel;

        /// <summary>
        /// WPF requires its UI thread to be single-threaded apartment, and the WinForms tray icon
        /// and menu run on that same thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // No window is ever shown, so the default shutdown modes would either never end or end
            // at the wrong moment. The app therefore runs until Shutdown is called explicitly.
            new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The logger is configured before anything else, so the version line and every later
            // service log through it.
            logger = new Logger();
            logger.Configure();
            logger.Info($"Tray start {Common.BuildInfo.AssemblyVersion}");

            // Each service is registered as one instance, so every Resolve below returns the same
            // object.
            var container = new Container();
            container.RegisterInstance<DorlaDex.Common.Utilities.ILogger>(logger);
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            container.RegisterInstance<ITransferService>(new SerenityCompanionTransferService(logger));

            // Resolving the aggregator back gives the tray window and the view model one shared
            // event hub. Separate aggregators would never see each other's events.
            var eventAggregator = container.Resolve<IEventAggregator>();
            // The window subscribes before the view model's first status check publishes.
            new TrayWindow(eventAggregator);
            viewModel = new MainWindowViewModel(container, eventAggregator, container.Resolve<DorlaDex.Common.Utilities.ILogger>(), container.Resolve<ITransferService>());
            // This is subscribed only after viewModel exists, because OnSessionSwitch dereferences
            // it.
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        /// <summary>
        /// The lock flag that the view model sends with every activity report.
        /// </summary>
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Other reasons, such as logon or remote connect, leave the flag as it was.
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                viewModel.SessionLocked = true;
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                viewModel.SessionLocked = false;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // SystemEvents is static and holds its handlers, so the handler is removed before
            // teardown.
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            viewModel?.OnClosing();
            logger?.CleanUp();
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Never shown: it holds the tray icon, whose menu is the app's only surface.
    /// </summary>
    public class TrayWindow : Window
    {
        private readonly NotifyIcon notifyIcon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "Torsarex Companion", Visible = true };

        /// <summary>
        /// Builds the menu, then subscribes each view-model event to the item it updates. Menu
        /// order is the order of the Item calls.
        /// </summary>
        public TrayWindow(IEventAggregator ea)
        {
            var menu = new ContextMenuStrip();
            ToolStripMenuItem Item(string text, Action click)
            {
                var item = new ToolStripMenuItem(text);
                item.Click += (s, e) => click();
                menu.Items.Add(item);
                return item;
            }

            var activate = Item("Activate", () => ea.GetEvent<ActivateEvent>().Publish());
            var changePin = Item("Change PIN", () => ea.GetEvent<ChangePINEvent>().Publish());
            var syncTime = Item("Sync time", () => ea.GetEvent<SyncTimeEvent>().Publish());
            var checkForUpdates = Item("Check for updates", () => ea.GetEvent<CheckForUpdatesEvent>().Publish());
            var connect = Item("Connect", () => ea.GetEvent<ConnectEvent>().Publish());
            var disconnect = Item("Disconnect", () => ea.GetEvent<DisconnectEvent>().Publish());
            // Activate must stay first, because the device handler enables Skip(1), the other
            // five, by a different flag.
            var deviceItems = new[] { activate, changePin, syncTime, checkForUpdates, connect, disconnect };

            var commsMode = new ToolStripMenuItem("Connection");
            foreach (var mode in Enum.GetValues<CommsMode>())
            {
                // Tag carries the mode so the CommsModeChanged handler can check the matching
                // entry. Each click publishes the mode captured for that entry.
                commsMode.DropDownItems.Add(new ToolStripMenuItem(mode.ToString(), null, (s, e) => ea.GetEvent<SetCommsModeEvent>().Publish(mode)) { Tag = mode });
            }
            menu.Items.Add(commsMode);

            // One item per catalog entry; its command publishes the entry's name.
            var environment = new ToolStripMenuItem("Environment");
            foreach (var entry in VgsHostCatalog.Parse(WhiteLabel.Brand.VgsHostsRaw))
            {
                var host = new VgsHostMenuItemViewModel(entry.Name, entry.Host, name => ea.GetEvent<SetVgsHostEvent>().Publish(name));
                var item = new ToolStripMenuItem(host.DisplayName, null, (s, e) => host.SelectCommand.Execute()) { Tag = host };
                // The check mark follows IsActive, which the VgsHostChanged handler sets on every
                // entry.
                host.PropertyChanged += (s, e) => item.Checked = host.IsActive;
                environment.DropDownItems.Add(item);
            }
            menu.Items.Add(environment);

            // The boolean payload selects the action: true starts the service and false stops it.
            var startService = Item("Start service", () => ea.GetEvent<ChangeServiceStateEvent>().Publish(true));
            var stopService = Item("Stop service", () => ea.GetEvent<ChangeServiceStateEvent>().Publish(false));
            Item("Exit", () => ea.GetEvent<ExitApplicationEvent>().Publish());

            // Opening asks for a fresh status, so the start and stop items reflect the service
            // before the user picks one.
            menu.Opening += (s, e) =>
            {
                ea.GetEvent<MenuStateChangeEvent>().Publish(true);
                ea.GetEvent<CheckServiceStatusEvent>().Publish();
            };
            menu.Closed += (s, e) => ea.GetEvent<MenuStateChangeEvent>().Publish(false);
            notifyIcon.ContextMenuStrip = menu;

            // The view model publishes from timer and task threads; the menu changes on this one.
            void OnUi(Action action) => Dispatcher.BeginInvoke(action);
            // NotifyIcon.Text rejects text longer than 127 characters. A 200-character tooltip
            // keeps only its first 127.
            ea.GetEvent<UpdateToolTipEvent>().Subscribe(text => OnUi(() => notifyIcon.Text = text.Length > 127 ? text[..127] : text));
            ea.GetEvent<ServiceStatusChangeEvent>().Subscribe(status => OnUi(() =>
            {
                startService.Enabled = status.ServiceCanBeStarted;
                stopService.Enabled = status.ServiceCanBeStopped;
                // The Start item shows the current status description, for example "Start service
                // (Stopped)" when the description is Stopped.
                startService.Text = $"Start service ({status.ServiceStatusDescription})";
            }));
            ea.GetEvent<DeviceInformationEvent>().Subscribe(device => OnUi(() =>
            {
                activate.Enabled = device.CanActivateGarraNor;
                foreach (var item in deviceItems.Skip(1))
                {
                    item.Enabled = device.CanSendCommandGarraNor;
                }
            }));
            ea.GetEvent<CommsModeChangedEvent>().Subscribe(mode => OnUi(() =>
            {
                foreach (ToolStripMenuItem item in commsMode.DropDownItems)
                {
                    // Only the entry whose Tag equals the published mode ends up checked, and all
                    // others are cleared.
                    item.Checked = (CommsMode)item.Tag == mode;
                }
            }));
            ea.GetEvent<VgsHostChangedEvent>().Subscribe(state => OnUi(() =>
            {
                // The whole submenu is greyed out while the host cannot be switched. Names match
                // without regard to case, so "Test" selects an entry named "test".
                environment.Enabled = state.Switchable;
                foreach (ToolStripMenuItem item in environment.DropDownItems)
                {
                    var host = (VgsHostMenuItemViewModel)item.Tag;
                    host.IsActive = string.Equals(host.Name, state.Name, StringComparison.OrdinalIgnoreCase);
                }
            }));
            // The balloon asks for a 5000 ms display and uses the error icon only for error notes.
            ea.GetEvent<ShowNotificationEvent>().Subscribe(note => OnUi(() => notifyIcon.ShowBalloonTip(5000, note.Title, note.Message, note.IsError ? ToolTipIcon.Error : ToolTipIcon.Info)));
            // Disposing the icon on shutdown removes it from the notification area instead of
            // leaving it until the mouse passes over it.
            Dispatcher.ShutdownStarted += (s, e) => notifyIcon.Dispose();
        }
    }
}
