/*
 * Connects a client socket to a local listener that uses the system proxy protocol, then checks
 * delivery. Messages that arrive before any handler for their type are held; a throwing handler
 * doesn't stop later messages; a 200000-character string crosses whole; and disposing one end
 * raises SocketConnectionKilled on the other. The network listener thread is started first and
 * stopped in finally, so a failed assertion still stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Velletra.Base.Net;
using Velletra.SystemProxy;
using Xunit;

public class NetGlobSocketTests
{
    [Fact]
    public void MessagesCrossTheConnectionAndClosingOneEndKillsTheOther()
    {
        NetworkListener.StartListenerThread();
        try
        {
            var listener = new TCPListener(SystemProxyProtocol.ProtocolNetGlobs);
            NetGlobSocketTCP accepted = null;
            var connected = new ManualResetEventSlim();
            listener.NewTCPConnection += s => { accepted = s; connected.Set(); };
            listener.AwaitConnectionsOn(SystemProxyProtocol.ListenPortTCP);

            // The client connects to ListenPort, the port the listener reports, rather than to the
            // port it was asked for.
            var client = NetGlobSocketTCP.ConnectLocal(listener.ListenPort, SystemProxyProtocol.ProtocolNetGlobs);
            Assert.True(connected.Wait(5000));
            // Disposed once the one connection is accepted; the accepted socket goes on working
            // without it.
            listener.Dispose();

            var killed = new ManualResetEventSlim();
            accepted.SocketConnectionKilled += s => killed.Set();
            var allArrived = new ManualResetEventSlim();
            accepted.GetReceiveEvent<SRemoteUserExit>().Event += (m, address, port) => allArrived.Set();
            // A handler's failure ends with its message; the next one still arrives whole.
            accepted.GetReceiveEvent<SFailure>().Event += (m, address, port) => throw new InvalidOperationException(m.debugMsg);

            // Two arrive before their type has a handler: the first handler added gets both.
            client.SendGlob(new SDebugResult { debugType = "early", debugMsg = "before its handler" });
            client.SendGlob(new SFailure { failureLocation = "x", debugMsg = "handler fails" });
            client.SendGlob(new SDebugResult { debugType = "net", debugMsg = new string('z', 200000) });
            // Sent last, so its arrival is taken to mean the three earlier messages have been
            // delivered.
            client.SendGlob(new SRemoteUserExit { ConnectionId = "last" });
            Assert.True(allArrived.Wait(5000));
            var received = new List<SDebugResult>();
            accepted.GetReceiveEvent<SDebugResult>().Event += (m, address, port) => received.Add(m);
            Assert.Equal(new[] { "early", "net" }, received.Select(m => m.debugType));
            // The length check shows that the large message was not cut short.
            Assert.Equal(200000, received[1].debugMsg.Length);

            client.Dispose();
            Assert.True(killed.Wait(5000));
        }
        finally
        {
            NetworkListener.StopListenerThread();
        }
    }
}
