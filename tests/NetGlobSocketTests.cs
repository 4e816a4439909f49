using System;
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
            Assert.NotEqual(0, listener.ListenPort);

            var client = NetGlobSocketTCP.ConnectLocal(listener.ListenPort, SystemProxyProtocol.ProtocolNetGlobs);
            Assert.True(connected.Wait(5000));
            listener.Dispose();

            SDebugResult received = null;
            var arrivals = 0;
            var arrived = new ManualResetEventSlim();
            accepted.GetReceiveEvent<SDebugResult>().Event += (m, address, port) => { received = m; arrivals++; arrived.Set(); };
            var killed = new ManualResetEventSlim();
            accepted.SocketConnectionKilled += s => killed.Set();

            // A handler's failure ends with its message; the next one still arrives whole.
            accepted.GetReceiveEvent<SFailure>().Event += (m, address, port) => throw new InvalidOperationException(m.debugMsg);
            client.SendGlob(new SFailure { failureLocation = "x", debugMsg = "handler fails" });
            client.SendGlob(new SDebugResult { debugType = "net", debugMsg = new string('z', 200000) });
            Assert.True(arrived.Wait(5000));
            Assert.Equal("net", received.debugType);
            Assert.Equal(200000, received.debugMsg.Length);

            client.SendGlob(new CKeepAlive());
            client.Dispose();
            Assert.True(killed.Wait(5000));
            Assert.Equal(1, arrivals);
        }
        finally
        {
            NetworkListener.StopListenerThread();
        }
    }
}
