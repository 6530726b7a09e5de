/*
 * Runs the Windows agent inside the test process and calls it over .NET remoting, as a client of
 * the agent would. AgentHost is an xUnit class fixture, so one instance is built before the first
 * fact of WinAgentTests and disposed after the last. It owns a temporary work folder, the agent's
 * HTTP server channel and a secure client channel, all registered in the process-wide
 * ChannelServices. Facts get transparent proxies through Get<T>, whose URI comes from the
 * fixture's ConnectionParameters, so the agent's state, including any open session, is shared
 * between facts.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Xml;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ForeignMigratorCoreCommon.RemotingTransport;
using WinAgent;
using Xunit;

namespace Tests.Agent
{
    /// <summary>The agent as WinAgentHost starts it, on a free loopback port, reached over the secure HTTP channel.</summary>
    public sealed class AgentHost : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) makes the folder unique per fixture;
        /// Dispose deletes it together with everything the facts left in it.
        /// </summary>
        public readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "winagent-test-" + Guid.NewGuid().ToString("N"));
        public readonly ConnectionParameters Connection;
        private readonly HttpServerChannel m_server;
        private readonly HttpClientChannel m_client;

        public AgentHost()
        {
            Directory.CreateDirectory(WorkFolder);
            // The static Init runs before the instance is set up on the folder, and Dispose undoes
            // it with DeInit only after both channels are gone.
            WinAgentImpl.Init();
            WinAgentImpl agent = new WinAgentImpl();
            agent.Init(WorkFolder);
            // Binding port 0 lets the system pick a free loopback port; the listener serves only
            // to learn that number and is stopped at once so the agent's server channel can bind
            // it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            m_server = WinAgentHost.Program.Start(agent, port, "127.0.0.1");
            // The proxies from Get<T> and the plain-channel fact both build their object URIs from
            // these parameters.
            Connection = new ConnectionParameters("127.0.0.1", port, ConnectionParameters.SystemType.Windows, null, null);
            m_client = Client("agent-test-client", true);
        }

        /// <summary>
        /// Registers a client channel in which the binary formatter turns calls into messages; when
        /// secure is true, SecureClientChannelSinkProvider is chained after the formatter, so every
        /// serialized message passes through the secure sink before the HTTP transport. Remoting
        /// tries registered channels in order of priority, highest first, so a plain channel (10)
        /// takes over from the fixture's secure one (1) for as long as it stays registered. Names
        /// must differ, because a second channel with the same name cannot be registered.
        /// </summary>
        public static HttpClientChannel Client(string name, bool secure)
        {
            BinaryClientFormatterSinkProvider formatter = new BinaryClientFormatterSinkProvider();
            if (secure)
                formatter.Next = new SecureClientChannelSinkProvider(Guid.NewGuid());
            HttpClientChannel client = new HttpClientChannel(new Hashtable { { "name", name }, { "priority", secure ? 1 : 10 } }, formatter);
            ChannelServices.RegisterChannel(client, false);
            return client;
        }

        public T Get<T>()
        {
            // GetObject only builds a proxy; nothing goes over the network until a member of it is
            // called.
            return (T)Activator.GetObject(typeof(T), Connection.GetRemotingObjectUri(typeof(T)));
        }

        public void Dispose()
        {
            // Both channels are unregistered first; only then is the agent shut down and its
            // folder removed.
            ChannelServices.UnregisterChannel(m_client);
            ChannelServices.UnregisterChannel(m_server);
            WinAgentImpl.DeInit();
            Directory.Delete(WorkFolder, true);
        }
    }

    /// <summary>
    /// IClassFixture hands the same AgentHost to every fact of this class.
    /// </summary>
    public class WinAgentTests : IClassFixture<AgentHost>
    {
        private readonly AgentHost m_host;

        public WinAgentTests(AgentHost host) { m_host = host; }

        [Fact]
        public void HostInfoAndLogComeBackOverTheSecureChannel()
        {
            IScoutBase scout = m_host.Get<IScoutBase>();
            Assert.True(scout.CheckConnection());
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(scout.GetHostInfo());
            XmlElement os = (XmlElement)doc.SelectSingleNode("/scout-result/os-info");
            // os must end in "32bit" or "64bit", and loadavg must be digits, a dot and exactly two
            // digits, for example "0.42".
            Assert.Matches("(32|64)bit$", os.GetAttribute("os"));
            Assert.Matches(@"^\d+\.\d\d$", os.GetAttribute("loadavg"));

            scout.OpenSession(Guid.NewGuid());
            scout.EndSession(Guid.Empty);
            // Entries with a null Message are skipped while the Trace entries are searched for the
            // text "WinAgentImpl.Init()".
            Assert.Contains(scout.ExtractLogText(LogCategory.Trace), l => l.Message != null && l.Message.Contains("WinAgentImpl.Init()"));
        }

        [Fact]
        public void OnlyOneSessionAtATime()
        {
            IScoutBase scout = m_host.Get<IScoutBase>();
            Guid first = Guid.NewGuid();
            scout.OpenSession(first);
            try
            {
                // Opening again with the same GUID is accepted, while a different GUID is refused
                // with WinAgentAlreadyUsedException for as long as the first session is open.
                scout.OpenSession(first);
                Assert.Throws<WinAgentAlreadyUsedException>(() => scout.OpenSession(Guid.NewGuid()));
            }
            finally { scout.EndSession(first); }
            // Because the finally ended the first session, a new GUID now opens; this session is
            // also ended, so later facts on the shared agent can open theirs.
            Guid second = Guid.NewGuid();
            scout.OpenSession(second);
            scout.EndSession(second);
        }

        [Fact]
        public void DumpStorageIsRemovedOnlyInsideTheDumpFolder()
        {
            IScoutBase scout = m_host.Get<IScoutBase>();
            string dump = Path.Combine(m_host.WorkFolder, "dump1");
            Directory.CreateDirectory(Path.Combine(dump, "sub"));
            // A folder inside the work folder given to agent.Init is removed together with its
            // subfolder.
            scout.RemoveDumpStorage(new DumpDescription { m_RemoteNativeDumpDirectory = dump });
            Assert.False(Directory.Exists(dump));

            // WorkFolder + "2" begins with the same text as the work folder but lies beside it, so
            // matching a text prefix is not enough to be accepted. The work folder itself is
            // refused too, and it must still exist afterwards.
            string outside = m_host.WorkFolder + "2";
            Assert.Throws<ArgumentException>(() => scout.RemoveDumpStorage(new DumpDescription { m_RemoteNativeDumpDirectory = outside }));
            Assert.Throws<ArgumentException>(() => scout.RemoveDumpStorage(new DumpDescription { m_RemoteNativeDumpDirectory = m_host.WorkFolder }));
            Assert.True(Directory.Exists(m_host.WorkFolder));
        }

        [Fact]
        public void FilesAreListedAndReadAndAFileSystemIsCreated()
        {
            string folder = Path.Combine(m_host.WorkFolder, "files");
            Directory.CreateDirectory(Path.Combine(folder, "inner"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "content of a");

            IFileSender sender = m_host.Get<IFileSender>();
            Assert.True(sender.ExistsDirectory(folder));
            Assert.False(sender.ExistsFile(Path.Combine(folder, "missing.txt")));
            // GetFiles and GetDirectories return full paths of direct children only, here a.txt
            // and inner, each alone.
            Assert.Equal(new[] { Path.Combine(folder, "a.txt") }, sender.GetFiles(folder));
            Assert.Equal(new[] { Path.Combine(folder, "inner") }, sender.GetDirectories(folder));
            // Disposing the reader closes the stream that GetStream returned.
            using (StreamReader reader = new StreamReader(sender.GetStream(Path.Combine(folder, "a.txt"))))
                Assert.Equal("content of a", reader.ReadToEnd());

            DumpDescription dump = new DumpDescription { m_RemoteNativeDumpDirectory = folder };
            // A DirectAccess request returns DirectAccessFileSystemSettings whose dump description
            // keeps the directory that was given.
            FileSystemSettings fs = m_host.Get<IRemoteFileSystemProvider>().CreateFileSystem(
                new FileSystemCreationArgs(RemoteFileSystemType.DirectAccess, dump));
            Assert.IsType<DirectAccessFileSystemSettings>(fs);
            Assert.Equal(folder, fs.DumpDescription.m_RemoteNativeDumpDirectory);
        }

        [Fact]
        public void RequestWithoutTheSecureHandshakeIsRefused()
        {
            HttpClientChannel plain = AgentHost.Client("agent-plain-client", false);
            try
            {
                // The URI is built as in Get<T>, but the proxy below is created while the plain
                // channel, with its higher priority, is registered, so the call goes out without
                // the secure sink; any exception type counts.
                string url = m_host.Connection.GetRemotingObjectUri(typeof(IScoutBase));
                // The server sink throws SecureRemotingException; Mono's HTTP server channel answers that with an empty body.
                Assert.ThrowsAny<Exception>(() => ((IScoutBase)Activator.GetObject(typeof(IScoutBase), url)).CheckConnection());
            }
            finally { ChannelServices.UnregisterChannel(plain); }
        }
    }
}
