/*
 * Checks the secure remoting sinks on their own over TCP. The first fact puts
 * SecureServerChannelSinkProvider in front of the binary formatter on a server channel and
 * SecureClientChannelSinkProvider behind the formatter on a client channel, then publishes an Echo
 * object and makes two calls through the pair. The second fact calls a server sink directly with
 * no handshake and expects SecureRemotingException.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using ForeignMigratorCoreCommon.RemotingTransport;
using Xunit;

namespace Tests.Core
{
    public class SecureChannelTests
    {
        public class Echo : MarshalByRefObject
        {
            public string Say(string text) { return "echo: " + text; }
        }

        [Fact]
        public void CallsPassThroughTheSharedKeyExchangeAndBack()
        {
            // Port 0 lets the system choose a free port, bound to loopback only.
            IDictionary props = new Hashtable { { "port", 0 }, { "name", "secure-test" }, { "bindTo", "127.0.0.1" } };
            BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
            SecureServerChannelSinkProvider secure = new SecureServerChannelSinkProvider();
            // On the server the secure sink sees incoming messages before the formatter
            // deserializes them; the client mirrors this by formatting first and then passing the
            // bytes to its secure sink.
            secure.Next = formatter;
            TcpServerChannel server = new TcpServerChannel(props, secure);
            ChannelServices.RegisterChannel(server, false);
            try
            {
                int port = new Uri(server.GetChannelUri().Replace("tcp://", "http://")).Port;
                // Marshal publishes this one Echo instance under the URI "echo", which the proxy
                // below addresses.
                ObjRef published = RemotingServices.Marshal(new Echo(), "echo");

                BinaryClientFormatterSinkProvider clientFormatter = new BinaryClientFormatterSinkProvider();
                clientFormatter.Next = new SecureClientChannelSinkProvider(Guid.NewGuid());
                TcpClientChannel client = new TcpClientChannel(new Hashtable { { "name", "secure-client" } }, clientFormatter);
                ChannelServices.RegisterChannel(client, false);
                try
                {
                    Echo proxy = (Echo)Activator.GetObject(typeof(Echo), "tcp://127.0.0.1:" + port + "/echo");
                    // Two calls in a row must both come back with the echoed text.
                    Assert.Equal("echo: one", proxy.Say("one"));
                    Assert.Equal("echo: two", proxy.Say("two"));
                }
                finally { ChannelServices.UnregisterChannel(client); }
            }
            finally { ChannelServices.UnregisterChannel(server); }
        }

        [Fact]
        public void AnUnsecureMessageIsRefusedByTheSecureServer()
        {
            // With null the sink has no next sink to pass a message to. The transaction header is
            // set without any key exchange on this sink, and the sink must throw before it needs a
            // message, so null arguments suffice.
            IServerChannelSink sink = new SecureServerChannelSinkProvider().CreateSink(null);
            TransportHeaders headers = new TransportHeaders();
            headers["sc_TransactionType"] = "5";
            IMessage response;
            ITransportHeaders responseHeaders;
            System.IO.Stream responseStream;
            Assert.Throws<SecureRemotingException>(() => sink.ProcessMessage(new ServerChannelSinkStack(), null, headers, null, out response, out responseHeaders, out responseStream));
        }
    }
}
