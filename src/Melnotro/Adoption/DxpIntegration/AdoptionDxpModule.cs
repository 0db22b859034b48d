/*
 * Host-side server module that refreshes the adoption runtime after a delay when certain host
 * notifications arrive. Each matching notification starts a one-shot timer. When the timer fires,
 * the work is queued at idle priority onto the dispatcher captured at construction. There
 * UpdateConnection cancels any earlier refresh, reads fresh connection info and hands it to the
 * runtime manager. Product name, version and a persisted instance id are read once in the
 * constructor for the manager and runtime wrapper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DXP;

namespace Melnotro.Adoption.DxpIntegration
{
    internal class AdoptionDxpModule : ServerModule
    {
        public const string ServerModuleName = "Adoption";

        private readonly IClient client;
        private readonly ConnectionInfoProvider connectionInfoProvider;
        private readonly IAdoptionRuntimeManager adoptionRuntimeManager;
        private CancellationTokenSource updateConnectionCts;

        public AdoptionDxpModule(IClient client) : base(client, ServerModuleName)
        {
            this.client = client;
            // Captures the constructing thread's dispatcher. Scheduled refreshes later run on it,
            // so the module must be created on the thread that should host them.
            this.Dispatcher = Dispatcher.CurrentDispatcher;
            this.ProductName = client.GetProductName();
            this.ProductVersion = client.GetProductVersion();
            // Must follow the client assignment, because EnsureInstanceId reads options through
            // this.client.
            this.ProductInstanceId = EnsureInstanceId();

            this.connectionInfoProvider = new ConnectionInfoProvider(client);
            this.adoptionRuntimeManager = new AdoptionRuntimeManager(this);
        }

        public Dispatcher Dispatcher { get; }
        public string ProductName { get; }
        public string ProductVersion { get; }
        public string ProductInstanceId { get; }

        protected override IServerDocument NewDocumentInstance(string argKind, string argFileName)
        {
            // The module supplies no documents of its own.
            return null;
        }

        protected override void ReceiveNotificationImpl(INotification argNotification)
        {
            base.ReceiveNotificationImpl(argNotification);

            var notificationType = argNotification.GetNotificationType();
            var notificationCode = argNotification.GetNotificationCode();

            // Errors here are swallowed so nothing propagates back into the host's notification
            // delivery.
            try
            {

                switch (notificationType)
                {
                    // A match only schedules a refresh. Repeated notifications each start their
                    // own timer, and each timer leads to its own UpdateConnection call.
                    case "melnotro.dxp.portal" when notificationCode >= 0 && notificationCode <= 2:
                        this.ScheduleWhenIdle(this.UpdateConnection, TimeSpan.FromSeconds(10));
                        break;

                    case "melnotro.dxp.system" when notificationCode >= 24 && notificationCode <= 25:
                        this.ScheduleWhenIdle(this.UpdateConnection, TimeSpan.FromSeconds(2));
                        break;

                    case "melnotro.dxp.view" when notificationCode == 17:
                        this.ScheduleWhenIdle(this.UpdateConnection, TimeSpan.FromSeconds(5));
                        break;
                }
            }
            catch
            {
            }
        }

        private void ScheduleWhenIdle(Func<System.Threading.Tasks.Task> actionAsync)
        {
            // Exceptions from the async work are swallowed inside the lambda, because an async
            // void delegate has no caller to observe them.
            this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
            {
                try
                {
                    await actionAsync();
                }
                catch
                {
                }
            }));
        }

        private void ScheduleWhenIdle(Func<System.Threading.Tasks.Task> actionAsync, TimeSpan delay)
        {
            Timer timer = null;
            // The timer callback runs on a thread-pool thread, so it re-enters the dispatcher
            // overload instead of running the work directly, then disposes its own timer through
            // the captured variable.
            timer = new Timer((dummy) =>
            {
                this.ScheduleWhenIdle(actionAsync);

                timer.Dispose();
            });
            // An infinite period makes the timer fire once, after the delay.
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        private async System.Threading.Tasks.Task UpdateConnection()
        {
            // Cancelling the previous source makes a superseded RefreshRuntime stop at its next
            // cancellation check.
            this.updateConnectionCts?.Cancel();
            this.updateConnectionCts = new CancellationTokenSource();

            var connectionInfo = this.connectionInfoProvider.GetConnectionInfo();
            await this.adoptionRuntimeManager.RefreshRuntime(connectionInfo, this.updateConnectionCts.Token);
        }

        private string EnsureInstanceId()
        {
            var reader = this.client.GetOptionsManager().GetOptionsReader(ServerModuleName);
            // An empty or missing value means no id exists yet, so a new GUID is generated and
            // written back, and later sessions reuse it.
            var result = reader.ReadString("General", "InstanceId", string.Empty);
            if (string.IsNullOrEmpty(result))
            {
                result = Guid.NewGuid().ToString();
                this.client.GetOptionsManager().GetOptionsWriter(ServerModuleName).WriteString("General", "InstanceId", result);
            }
            return result;
        }
    }
}
