/*
 * Client-side helpers that talk to the system proxy over its TCP glob socket, together with a few
 * request and reply message types. The debug receiver, the voice controller and the thumbnail
 * requestor each subscribe to SystemProxyClientCommon.SocketConnectedEvent. They attach their
 * receive handlers to whichever socket it reports, detach from the stored socket in Shutdown, and
 * send their requests through the proxy's Send. The thumbnail requestor also merges repeated
 * requests for one file and sends the outstanding ones again when the connection is killed. Each
 * message class writes and reads its fields in one fixed order, and both ends must use that same
 * order.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;

using Velletra.Base.Core;
using Velletra.Base.Graphics;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;

using Velletra.Comm;


namespace Velletra.SystemProxy
{
    public class ClientDebugReceiver
    {
        private SystemProxyClientCommon proxy;
        private NetGlobSocketTCP socket;

        public ClientDebugReceiver(SystemProxyClientCommon proxy)
        {
            this.proxy = proxy;

            if (this.proxy != null)
            {
                this.proxy.SocketConnectedEvent += SocketAvail;
            }
        }

        /// <summary>
        /// Runs for every connection, reconnects included, and attaches the handler to the socket
        /// it is given. Shutdown detaches only from the socket stored last.
        /// </summary>
        private void SocketAvail(NetGlobSocketTCP s, bool isReconnecting)
        {
            socket = s;
            socket.GetReceiveEvent<SDebugResult>().Event += Recv_SDebugResult;
        }

        public void Shutdown()
        {
            if (socket != null)
            {
                socket.GetReceiveEvent<SDebugResult>().Event -= Recv_SDebugResult;
            }
            this.socket = null;
            this.proxy = null;
        }

        public event DebugOutput.MessageEventDelegate DebugMessageEvent;
        private void Recv_SDebugResult(SDebugResult eventdata, IPAddress sourceaddress, int sourceport)
        {
            DebugMessageEvent?.Invoke(eventdata.debugType, eventdata.debugMsg);
        }
    }

    public class ClientVoiceController : IVoiceController
    {
        private SystemProxyClientCommon proxy;
        private NetGlobSocketTCP socket;

        public event Action<VoiceResult> responseAction;

        public ClientVoiceController(SystemProxyClientCommon proxy)
        {
            this.proxy = proxy;

            if (this.proxy != null)
            {
                this.proxy.SocketConnectedEvent += SocketAvail;
            }
        }

        /// <summary>
        /// Same pattern as the debug receiver: the handler goes on each new socket, and only the
        /// most recent socket is remembered for Shutdown.
        /// </summary>
        private void SocketAvail(NetGlobSocketTCP s, bool isReconnection)
        {
            socket = s;
            socket.GetReceiveEvent<SVoiceResult>().Event += Recv_SVoiceResult;
        }

        public void Shutdown()
        {
            if (socket != null)
            {
                socket.GetReceiveEvent<SVoiceResult>().Event -= Recv_SVoiceResult;
            }

            this.socket = null;
            this.proxy = null;
        }

        private void Recv_SVoiceResult(SVoiceResult eventdata, IPAddress sourceaddress, int sourceport)
        {
            responseAction?.Invoke(eventdata.voiceResult);
        }

        /// <summary>
        /// With no proxy, either null at construction or cleared by Shutdown, the request is
        /// dropped without error.
        /// </summary>
        public void ChangeModes(VoiceMode mode)
        {
            var e = new CChangeModes();
            e.mode = mode;
            proxy?.Send(e);
        }

        public void AddKeyword(string newKeyword)
        {
            var e = new CAddKeyword();
            e.newKeyword = newKeyword;
            proxy?.Send(e);
        }
    }

    public class CSetInputGain : IBinaryStreamSerializable
    {
        public float gain;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(gain);
        }

        public void Read(IBinaryReader reader)
        {
            this.gain = reader.ReadSingle();
        }
    }

    public class CSetRecordingActivity : IBinaryStreamSerializable
    {
        public bool muted;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(muted);
        }

        public void Read(IBinaryReader reader)
        {
            this.muted = reader.ReadBoolean();
        }
    }
    public class CRequestEnableAudioSource : IBinaryStreamSerializable
    {
        /// <summary>
        /// Shared by all instances, so each request built in this process gets the next id,
        /// starting at 0. A reply carrying that JobId can then be matched to its request.
        /// </summary>
        private static int nextJobID = 0;

        public bool enabled;
        public int jobId;

        public CRequestEnableAudioSource()
        {
            jobId = nextJobID++;
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(enabled);
            writer.Write(jobId);
        }

        /// <summary>
        /// Read overwrites the id the constructor assigned with the sender's id. A received request
        /// keeps the id it was sent with, though creating it still advanced the local counter.
        /// </summary>
        public void Read(IBinaryReader reader)
        {
            enabled = reader.ReadBoolean();
            jobId = reader.ReadInt32();
        }
    }
    public class SResponseEnableAudioSource : IBinaryStreamSerializable
    {
        public bool Succeeded;
        public int JobId;
        public string ErrorMsg;
        public bool CurrentValue;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Succeeded);
            writer.Write(JobId);
            // A null ErrorMsg is written as an empty string, so the reader gets "" rather than
            // null.
            writer.Write(ErrorMsg ?? "");
            writer.Write(CurrentValue);
        }

        public void Read(IBinaryReader reader)
        {
            Succeeded = reader.ReadBoolean();
            JobId = reader.ReadInt32();
            ErrorMsg = reader.ReadString();
            CurrentValue = reader.ReadBoolean();
        }
    }

    public class FileThumbnailRequestor : IFileThumbnailRequestor
    {
        private SystemProxyClientCommon proxy;
        private NetGlobSocketTCP socket;

        /// <summary>
        /// Maps each filename to every callback waiting for its thumbnail. A key is present while a
        /// request for that file has had no reply. All access happens under lock(this).
        /// </summary>
        private Dictionary<string, List<Action<Image2D>>> requestMap = new Dictionary<string, List<Action<Image2D>>>();

        public FileThumbnailRequestor(SystemProxyClientCommon proxy)
        {
            this.proxy = proxy;

            if (this.proxy != null)
            {
                this.proxy.SocketConnectedEvent += SocketAvail;
            }
        }

        public void Shutdown()
        {
            if (socket != null)
            {
                socket.GetReceiveEvent<SResponseFileThumbnail>().Event -= Recv_SResponseFileThumbnail;
            }

            this.socket = null;
            this.proxy = null;
        }

        private void SocketAvail(NetGlobSocketTCP s, bool isReconnection)
        {
            socket = s;
            socket.GetReceiveEvent<SResponseFileThumbnail>().Event += Recv_SResponseFileThumbnail;
            // Attached for each socket, so a killed connection on any of them triggers the
            // re-send.
            socket.SocketConnectionKilled += SocketConnectionKilled;
        }

        /// <summary>
        /// The replies still awaited are lost with the connection, so each of those files is asked
        /// for again; the proxy queues the requests for the restarted helper. A pool thread does
        /// it, since a send that fails under the proxy's lock raises this event, and Request takes
        /// that lock while holding this one.
        /// </summary>
        private void SocketConnectionKilled(NetGlobSocket ded)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (this)
                {
                    foreach (var filename in requestMap.Keys)
                    {
                        var r = new CRequestFileThumbnail();
                        r.AbsoluteFilename = filename;
                        proxy?.Send(r);
                    }
                }
            });
        }

        private void Recv_SResponseFileThumbnail(SResponseFileThumbnail eventdata, IPAddress sourceaddress, int sourceport)
        {
            lock (this)
            {
                // Replies for files that have no waiting callbacks are ignored. Callbacks run in
                // the order they were added while the lock is held. The entry is then removed, so
                // the next Request for that file sends a new message.
                if (requestMap.TryGetValue(eventdata.AbsoluteFilename, out var funcs))
                {
                    foreach (var f in funcs)
                    {
                        f.Invoke(eventdata.Image);
                    }
                    requestMap.Remove(eventdata.AbsoluteFilename);
                }
            }
        }

        public void Request(string filename, Action<Image2D> reply)
        {
            // Without a proxy the reply is invoked at once, on the caller's thread, with a null
            // image.
            if (proxy == null)
            {
                reply.Invoke(null);
                return;
            }

            lock (this)
            {
                if (!requestMap.TryGetValue(filename, out var funcs))
                {
                    funcs = new List<Action<Image2D>>();
                    requestMap.Add(filename, funcs);
                }

                // A non-empty list means a request for this file is already waiting, so the new
                // callback joins it and no second message is sent. For example, three Requests for
                // a.png before the reply arrives send one CRequestFileThumbnail, and all three
                // callbacks receive that one image.
                if (funcs.Any())
                {
                    funcs.Add(reply);
                    return;
                }
                funcs.Add(reply);

                var r = new CRequestFileThumbnail();
                r.AbsoluteFilename = filename;
                // The send happens inside the lock, so the map entry exists before any reply for
                // this file can be handled.
                proxy.Send(r);
            }
        }
    }
}
