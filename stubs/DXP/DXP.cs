// Stand-in for DXP.dll, the design host's plug-in API: only the members that the plug-in calls.
namespace DXP
{
    public interface IClient
    {
        string GetProductName();
        string GetProductVersion();
        IOptionsManager GetOptionsManager();
    }

    public interface IOptionsManager
    {
        IOptionsReader GetOptionsReader(string serverName);
        IOptionsWriter GetOptionsWriter(string serverName);
    }

    public interface IOptionsReader
    {
        string ReadString(string section, string key, string defaultValue);
    }

    public interface IOptionsWriter
    {
        void WriteString(string section, string key, string value);
    }

    public interface INotification
    {
        string GetNotificationType();
        int GetNotificationCode();
    }

    public interface IServerDocument
    {
    }

    public abstract class ServerModule
    {
        protected ServerModule(IClient client, string moduleName)
        {
            this.Client = client;
            this.ModuleName = moduleName;
        }

        internal IClient Client { get; }

        public string ModuleName { get; }

        public void ReceiveNotification(INotification notification) => this.ReceiveNotificationImpl(notification);

        protected abstract IServerDocument NewDocumentInstance(string argKind, string argFileName);

        protected virtual void ReceiveNotificationImpl(INotification argNotification)
        {
        }
    }

    public static class IServerModuleHelper
    {
        public static IClient GetClient(ServerModule module) => module.Client;
    }
}
