/*
 * Carries globs over one connected TCP socket. Sends write a whole frame under a lock, and a
 * socket failure during a send kills the connection. On the receive side, NetworkListener calls
 * OnReadable whenever the socket is readable. OnReadable appends the new bytes to pending, passes
 * each complete length-prefixed frame to ReceiveFrame, and keeps any partial frame for the next
 * call.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Velletra.Base.Net
{
    /// <summary>
    /// A NetGlobSocket over a TCP connection; NetworkListener's thread reads it.
    /// </summary>
    public class NetGlobSocketTCP : NetGlobSocket
    {
        public Socket Socket { get; }

        private readonly IPAddress remoteAddress;
        private readonly int remotePort;
        private readonly object sendLock = new object();
        private byte[] pending = new byte[64 * 1024];
        private int pendingLength;

        public NetGlobSocketTCP(Socket socket, Type[] protocol) : base(protocol)
        {
            Socket = socket;
            // Turns off Nagle batching, so small frames are sent without delay.
            Socket.NoDelay = true;
            // The remote endpoint is read once here and passed as the source of every received
            // frame.
            var remote = (IPEndPoint)socket.RemoteEndPoint;
            remoteAddress = remote.Address;
            remotePort = remote.Port;
            // Registered from the constructor. OnReadable runs only while NetworkListener's thread
            // is running.
            NetworkListener.Register(socket, OnReadable);
        }

        /// <summary>
        /// Connects to a port on this machine's loopback address.
        /// </summary>
        public static NetGlobSocketTCP ConnectLocal(int port, Type[] protocol)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            return new NetGlobSocketTCP(socket, protocol);
        }

        protected override void SendFrame(byte[] frame)
        {
            try
            {
                // The lock stops frames sent from different threads from mixing their bytes on the
                // stream.
                lock (sendLock)
                {
                    Socket.Send(frame);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Kill();
            }
        }

        /// <summary>
        /// Appends what has arrived and hands on each whole frame.
        /// </summary>
        private void OnReadable()
        {
            // Grows the buffer when less than 4096 bytes are free, for example from 64 KiB to 128
            // KiB.
            if (pending.Length - pendingLength < 4096)
                Array.Resize(ref pending, pending.Length * 2);

            int read;
            try
            {
                read = Socket.Receive(pending, pendingLength, pending.Length - pendingLength, SocketFlags.None);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                read = 0;
            }
            // A zero-byte read means the peer closed the connection, and it is handled the same
            // way as a socket error.
            if (read == 0)
            {
                Kill();
                return;
            }
            pendingLength += read;

            int start = 0;
            while (pendingLength - start >= 4)
            {
                var length = BitConverter.ToInt32(pending, start);
                // For example, a header of 100 with only 50 bytes after it waits for more data.
                // The buffer is enlarged to length + 4 + 4096 if the whole frame would not fit.
                if (pendingLength - start - 4 < length)
                {
                    if (pending.Length < length + 4)
                        Array.Resize(ref pending, length + 4 + 4096);
                    break;
                }
                ReceiveFrame(pending, start + 4, length, remoteAddress, remotePort);
                start += 4 + length;
                // A handler may have killed the socket. In that case the method stops without
                // compacting the buffer.
                if (IsKilled)
                    return;
            }
            // Moves the leftover partial frame to the front. For example, with 110 bytes buffered
            // and start at 104, the last 6 bytes move to the front and pendingLength becomes 6.
            Buffer.BlockCopy(pending, start, pending, 0, pendingLength - start);
            pendingLength -= start;
        }

        protected override void Close()
        {
            // The socket is unregistered before it is closed, so the listener stops selecting it.
            NetworkListener.Unregister(Socket);
            Socket.Close();
        }
    }
}
