using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Velletra.Base.Core;

namespace Velletra.Base.Net
{
    public delegate void GlobReceivedDelegate<T>(T eventdata, IPAddress sourceaddress, int sourceport);

    /// <summary>
    /// The handlers of one message type on one socket.
    /// </summary>
    public abstract class ReceiveEvent
    {
        internal abstract void Raise(IBinaryReader reader, IPAddress sourceaddress, int sourceport);
    }

    public class ReceiveEvent<T> : ReceiveEvent where T : IBinaryStreamSerializable, new()
    {
        public event GlobReceivedDelegate<T> Event;

        internal override void Raise(IBinaryReader reader, IPAddress sourceaddress, int sourceport)
        {
            var glob = new T();
            glob.Read(reader);
            Event?.Invoke(glob, sourceaddress, sourceport);
        }
    }

    /// <summary>
    /// A connection carrying typed messages ("globs"). Each message travels as its length, its
    /// type's index in the protocol, and its bytes; one that arrives with no handler is dropped.
    /// </summary>
    public abstract class NetGlobSocket : IDisposable
    {
        private readonly Type[] protocol;
        private readonly Dictionary<Type, ReceiveEvent> receiveEvents = new Dictionary<Type, ReceiveEvent>();
        private int killed;

        /// <summary>
        /// Raised once, when the peer goes away or a send fails; not by Dispose.
        /// </summary>
        public event Action<NetGlobSocket> SocketConnectionKilled;

        protected NetGlobSocket(Type[] protocol)
        {
            this.protocol = protocol;
        }

        protected bool IsKilled => killed != 0;

        public ReceiveEvent<T> GetReceiveEvent<T>() where T : IBinaryStreamSerializable, new()
        {
            lock (receiveEvents)
            {
                if (!receiveEvents.TryGetValue(typeof(T), out var e))
                {
                    e = new ReceiveEvent<T>();
                    receiveEvents.Add(typeof(T), e);
                }
                return (ReceiveEvent<T>)e;
            }
        }

        public void SendGlob<T>(T glob)
        {
            var index = Array.IndexOf(protocol, glob.GetType());
            if (index < 0)
                throw new ArgumentException($"{glob.GetType()} is not a message of this protocol");

            var stream = new MemoryStream();
            var writer = new BinaryStreamWriter(stream);
            writer.Write(0);
            writer.Write(index);
            ((IBinaryStreamSerializable)glob).Write(writer);
            var frame = stream.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), frame.Length - 4);
            SendFrame(frame);
        }

        protected abstract void SendFrame(byte[] frame);

        /// <summary>
        /// Takes one frame without its length: the type index, then the message. A handler's
        /// failure is logged and ends with that frame.
        /// </summary>
        protected void ReceiveFrame(byte[] frame, int offset, int length, IPAddress sourceaddress, int sourceport)
        {
            try
            {
                var reader = new BinaryStreamReader(new MemoryStream(frame, offset, length));
                var type = protocol[reader.ReadInt32()];
                ReceiveEvent e;
                lock (receiveEvents)
                {
                    receiveEvents.TryGetValue(type, out e);
                }
                e?.Raise(reader, sourceaddress, sourceport);
            }
            catch (Exception e)
            {
                DebugOutput.Warning($"Exception while handling a received message: {e}");
            }
        }

        protected void Kill()
        {
            if (Interlocked.Exchange(ref killed, 1) != 0)
                return;
            Close();
            SocketConnectionKilled?.Invoke(this);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref killed, 1) == 0)
                Close();
        }

        protected abstract void Close();
    }
}
