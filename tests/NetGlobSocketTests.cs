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
            var arrived = new ManualResetEventSlim();
            accepted.GetReceiveEvent<SDebugResult>().Event += (m, address, port) => { received = m; arrived.Set(); };
            var killed = new ManualResetEventSlim();
            accepted.SocketConnectionKilled += s => killed.Set();

            // A message nobody listens for is dropped; the next one still arrives whole.
            client.SendGlob(new SFailure { failureLocation = "x", debugMsg = "unheard" });
            client.SendGlob(new SDebugResult { debugType = "net", debugMsg = new string('z', 200000) });
            Assert.True(arrived.Wait(5000));
            Assert.Equal("net", received.debugType);
            Assert.Equal(200000, received.debugMsg.Length);

            client.Dispose();
            Assert.True(killed.Wait(5000));
        }
        finally
        {
            NetworkListener.StopListenerThread();
        }
    }
}
