// Stand-in for the design host program: loads a DXP plug-in, keeps its options in a plain file,
// runs the dispatcher on its main thread and takes typed commands from another thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using DXP;

namespace DxpHost
{
    public class HostClient : IClient, IOptionsManager
    {
        private readonly string optionsFile;
        private readonly Dictionary<string, string> options = new Dictionary<string, string>();

        public HostClient(string optionsFile)
        {
            this.optionsFile = optionsFile;
            if (File.Exists(optionsFile))
                foreach (var parts in File.ReadAllLines(optionsFile).Select(line => line.Split(new[] { '=' }, 2)))
                    this.options[parts[0]] = parts[1];
        }

        public string GetProductName() => "DxpHost";
        public string GetProductVersion() => "1.0.0";
        public IOptionsManager GetOptionsManager() => this;
        public IOptionsReader GetOptionsReader(string serverName) => new Options(this, serverName);
        public IOptionsWriter GetOptionsWriter(string serverName) => new Options(this, serverName);

        public string Read(string server, string section, string key, string defaultValue) =>
            this.options.TryGetValue(server + "/" + section + "/" + key, out var value) ? value : defaultValue;

        public void Write(string server, string section, string key, string value)
        {
            this.options[server + "/" + section + "/" + key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(this.optionsFile));
            File.WriteAllLines(this.optionsFile, this.options.Select(option => option.Key + "=" + option.Value));
        }

        private class Options : IOptionsReader, IOptionsWriter
        {
            private readonly HostClient client;
            private readonly string server;

            public Options(HostClient client, string server)
            {
                this.client = client;
                this.server = server;
            }

            public string ReadString(string section, string key, string defaultValue) => this.client.Read(this.server, section, key, defaultValue);
            public void WriteString(string section, string key, string value) => this.client.Write(this.server, section, key, value);
        }
    }

    public class Notification : INotification
    {
        private readonly string type;
        private readonly int code;

        public Notification(string type, int code)
        {
            this.type = type;
            this.code = code;
        }

        public string GetNotificationType() => this.type;
        public int GetNotificationCode() => this.code;
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: DxpHost.exe <plug-in dll>");
                return 2;
            }

            var client = new HostClient(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DxpHost", "options.txt"));
            var factory = Assembly.LoadFrom(Path.GetFullPath(args[0])).CreateInstance("CSharpPlugin.PluginFactory");
            var module = (ServerModule)factory.GetType().GetMethod("InvokePluginFactory").Invoke(factory, new object[] { client });
            Console.WriteLine($"loaded module {module.ModuleName} ({module.GetType().FullName}), instance id {client.Read("Adoption", "General", "InstanceId", "")}");

            var dispatcher = Dispatcher.CurrentDispatcher;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var command = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Execute(client, module, command)));
                }
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    Console.WriteLine("quit");
                    dispatcher.InvokeShutdown();
                }));
            }) { IsBackground = true }.Start();
            Dispatcher.Run();
            return 0;
        }

        private static void Execute(HostClient client, ServerModule module, string[] command)
        {
            if (command.Length == 3 && command[0] == "signin")
            {
                client.Write("Portal", "Connection", "ServerUrl", command[1]);
                client.Write("Portal", "Connection", "SessionId", command[2]);
                module.ReceiveNotification(new Notification("melnotro.dxp.portal", 0));
                Console.WriteLine($"signed in to {command[1]} with session {command[2]}");
            }
            else if (command.Length == 1 && command[0] == "signout")
            {
                client.Write("Portal", "Connection", "ServerUrl", "");
                client.Write("Portal", "Connection", "SessionId", "");
                module.ReceiveNotification(new Notification("melnotro.dxp.portal", 1));
                Console.WriteLine("signed out");
            }
            else if (command.Length == 3 && command[0] == "notify" && int.TryParse(command[2], out var code))
            {
                module.ReceiveNotification(new Notification(command[1], code));
                Console.WriteLine($"notified {command[1]} {code}");
            }
            else
            {
                Console.WriteLine("commands: signin <serverUrl> <sessionId> | signout | notify <type> <code> | quit");
            }
        }
    }
}
