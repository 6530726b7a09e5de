/*
 * Starts the Windows agent: the static WinAgentImpl.Init, one agent instance with Init(workFolder),
 * an HTTP remoting channel on the port of the Port setting with SecureServerChannelSinkProvider
 * ahead of the binary formatter, and the remotable classes published under the URIs that
 * ConnectionParameters.GetRemotingObjectUri builds from their interfaces. Runs until Ctrl+C or
 * process exit, then WinAgentImpl.DeInit.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Threading;
using ForeignMigratorCore;
using ForeignMigratorCoreCommon.RemotingTransport;
using WinAgent;

namespace WinAgentHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string workFolder = ConfigurationManager.AppSettings["WorkFolder"];
            if (String.IsNullOrEmpty(workFolder))
                workFolder = AppDomain.CurrentDomain.BaseDirectory;

            WinAgentImpl.Init();
            WinAgentImpl agent = new WinAgentImpl();
            agent.Init(workFolder);
            AppDomain.CurrentDomain.ProcessExit += delegate { WinAgentImpl.DeInit(); };

            HttpServerChannel channel = Start(agent, int.Parse(ConfigurationManager.AppSettings["Port"]),
                ConfigurationManager.AppSettings["BindTo"]);
            Console.WriteLine("WinAgent listening on {0}", channel.GetChannelUri());

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            stop.WaitOne();

            ChannelServices.UnregisterChannel(channel);
            WinAgentImpl.DeInit();
            return 0;
        }

        /// <summary>
        /// Registers the secure channel and publishes the agent and its services.
        /// </summary>
        public static HttpServerChannel Start(WinAgentImpl agent, int port, string bindTo)
        {
            IDictionary props = new Hashtable();
            props["name"] = "WinAgent";
            props["port"] = port;
            if (!String.IsNullOrEmpty(bindTo))
                props["bindTo"] = bindTo;
            SecureServerChannelSinkProvider secure = new SecureServerChannelSinkProvider();
            secure.Next = new BinaryServerFormatterSinkProvider();
            HttpServerChannel channel = new HttpServerChannel(props, secure);
            ChannelServices.RegisterChannel(channel, false);

            RemotingServices.Marshal(agent, objectUri(typeof(IScoutBase)));
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(CredentialsChecker), objectUri(typeof(ICredentialsChecker)), WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(FileSender), objectUri(typeof(IFileSender)), WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteFileSystemProvider), objectUri(typeof(IRemoteFileSystemProvider)), WellKnownObjectMode.SingleCall);
            return channel;
        }

        private static string objectUri(Type remoteType)
        {
            return remoteType.Name.ToLower() + ".rem";
        }
    }
}
