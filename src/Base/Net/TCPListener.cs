using System;
using System.Net;
using System.Net.Sockets;

namespace Velletra.Base.Net
{
    /// <summary>
    /// Accepts TCP connections on the loopback address and hands each on as a NetGlobSocketTCP of
    /// the given protocol.
    /// </summary>
    public class TCPListener : IDisposable
    {
        private readonly Type[] protocol;
        private Socket socket;

        public event Action<NetGlobSocketTCP> NewTCPConnection;

        public int ListenPort { get; private set; }

        public TCPListener(Type[] protocol)
        {
            this.protocol = protocol;
        }

        /// <summary>
        /// Port 0 takes a free port; ListenPort tells which.
        /// </summary>
        public void AwaitConnectionsOn(int port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            socket.Listen();
            ListenPort = ((IPEndPoint)socket.LocalEndPoint).Port;
            NetworkListener.Register(socket, Accept);
        }

        private void Accept()
        {
            NewTCPConnection?.Invoke(new NetGlobSocketTCP(socket.Accept(), protocol));
        }

        public void Dispose()
        {
            if (socket == null)
                return;
            NetworkListener.Unregister(socket);
            socket.Close();
            socket = null;
        }
    }
}
