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

    /// <summary>
    /// Until its first handler is added, the messages that arrive are kept, up to
    /// KEPT_GLOBS_LIMIT, and that handler is handed them in arrival order; after it, a message
    /// that arrives with no handler is dropped.
    /// </summary>
    public class ReceiveEvent<T> : ReceiveEvent where T : IBinaryStreamSerializable, new()
    {
        private const int KEPT_GLOBS_LIMIT = 16;

        private GlobReceivedDelegate<T> handlers;
        private List<(T glob, IPAddress sourceaddress, int sourceport)> kept = new List<(T, IPAddress, int)>();

        public event GlobReceivedDelegate<T> Event
        {
            add
            {
                lock (this)
                {
                    handlers += value;
                    if (kept == null)
                        return;
                    var early = kept;
                    kept = null;
                    // Handed on under the lock, so that a message arriving meanwhile waits its turn;
                    // a failure is logged and ends with that message, as in ReceiveFrame.
                    foreach (var k in early)
                    {
                        try
                        {
                            value(k.glob, k.sourceaddress, k.sourceport);
                        }
                        catch (Exception e)
                        {
                            DebugOutput.Warning($"Exception while handling a received message: {e}");
                        }
                    }
                }
            }
            remove
            {
                lock (this)
                {
                    handlers -= value;
                }
            }
        }

        internal override void Raise(IBinaryReader reader, IPAddress sourceaddress, int sourceport)
        {
            var glob = new T();
            glob.Read(reader);
            GlobReceivedDelegate<T> h;
            lock (this)
            {
                if (kept != null)
                {
                    if (kept.Count < KEPT_GLOBS_LIMIT)
                        kept.Add((glob, sourceaddress, sourceport));
                    return;
                }
                h = handlers;
            }
            h?.Invoke(glob, sourceaddress, sourceport);
        }
    }

    /// <summary>
    /// A connection carrying typed messages ("globs"). Each message travels as its length, its
    /// type's index in the protocol, and its bytes; ReceiveEvent says what becomes of one that
    /// arrives with no handler.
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
            return (ReceiveEvent<T>)GetReceiveEvent(typeof(T));
        }

        private ReceiveEvent GetReceiveEvent(Type type)
        {
            lock (receiveEvents)
            {
                if (!receiveEvents.TryGetValue(type, out var e))
                {
                    e = (ReceiveEvent)Activator.CreateInstance(typeof(ReceiveEvent<>).MakeGenericType(type));
                    receiveEvents.Add(type, e);
                }
                return e;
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
                GetReceiveEvent(protocol[reader.ReadInt32()]).Raise(reader, sourceaddress, sourceport);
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
