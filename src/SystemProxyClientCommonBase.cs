/*
 * Client side of the proxy link. It opens a TCP listener, has the subclass start the proxy process
 * with the listener's port, and takes the first connection back as its only socket. Outgoing
 * messages go through Send, which queues them while no socket exists and flushes them in order
 * when one connects, before connection subscribers are told. While connected, a keep-alive goes
 * out every 3 seconds. When the socket dies or the process exits, DecideToReconnectOrNot either
 * restarts the process after 1 second or raises ProxyFailedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velletra.Base.Core;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Base.Scheduler;
using Velletra.Base.Net;

namespace Velletra.SystemProxy
{
    public abstract class SystemProxyClientCommon
    {
        protected readonly IScheduler scheduler;
        
        private TCPListener socketListener;
        private NetGlobSocketTCP socket;

        public NetGlobSocketTCP Socket => socket;
        
        private string logPath;

        protected abstract void StartRemoteProcess(int listeningport);
        protected abstract bool IsRemoteProcessRunning();
        protected abstract void StopRemoteProcess();

        #region Events
        
        public delegate void SocketConnectedDelegate(NetGlobSocketTCP socket, bool isReconnect);
        
        private event SocketConnectedDelegate socketConnectedEventHighPriority;
        /// <summary>
        /// A subscriber added after a socket exists is called at once with isReconnect false.
        /// Handlers on this event run before those on SocketConnectedEvent.
        /// </summary>
        public event SocketConnectedDelegate SocketConnectedEventHighPriority
        {
            add
            {
                socketConnectedEventHighPriority += value;
                if (socket != null)
                    value(socket, false);
            }
            remove => socketConnectedEventHighPriority -= value;
        }
        
        private event SocketConnectedDelegate socketConnectedEvent;
        public event SocketConnectedDelegate SocketConnectedEvent
        {
            add
            {
                socketConnectedEvent += value;
                if (socket != null)
                    value(socket, false);
            }
            remove => socketConnectedEvent -= value;
        }

        public event Action ProxyRestartingEvent;

        public event Action ProxyFailedEvent; // in cases where we cannot restart properly, notify higher level.

        protected void OnProxyRestartingEvent()
        {
            ProxyRestartingEvent?.Invoke();
        }

        protected void OnProxyFailedEvent()
        {
            ProxyFailedEvent?.Invoke();
        }

        #endregion
        
        private CountedBool processInitted = new CountedBool();

        /// <summary>
        /// Sends deferred while no socket exists. Each entry calls Send again, which by then finds
        /// the socket set and sends directly.
        /// </summary>
        private List<Action> sendQueue = new List<Action>();

        private readonly float KEEPALIVE_TIMESECONDS = 3.0f;

        protected SystemProxyClientCommon(IScheduler scheduler)
        {
            this.scheduler = scheduler;
        }

        public void Initialize()
        {
            if (processInitted.Set())
            {
                // Only on the first time.
                NetworkListener.StartListenerThread();
                int listeningport = InitializeListener();
                StartRemoteProcess(listeningport);
            }
        }

        private int InitializeListener()
        {
            // The protocol's configured port is requested, but the port actually returned is read
            // back from the listener, and that is the one the proxy is told to connect to.
            socketListener = new TCPListener(SystemProxyProtocol.ProtocolNetGlobs);
            socketListener.NewTCPConnection += SocketListenerOnNewTcpConnection;
            socketListener.AwaitConnectionsOn(SystemProxyProtocol.ListenPortTCP);
            return socketListener.ListenPort;
        }
        
        private void SocketListenerOnNewTcpConnection(NetGlobSocketTCP socket)
        {
            DebugOutput.Out("net", "System Proxy Server back-connected to ProxyClient");
            // Only one connection is accepted per launch; the listener is closed as soon as the
            // proxy connects.
            socketListener?.Dispose();
            socketListener = null;

            everConnected = true;
            // The rest runs as a scheduler task. Under the lock, the socket is stored and queued
            // messages are flushed before a Send from another thread can get in, so earlier
            // messages go first.
            scheduler.InsertTask(0, () =>
            {
                lock (this)
                {
                    this.socket = socket;
                    this.socket.SocketConnectionKilled += SocketConnectionKilled;
                    while (sendQueue.Count > 0)
                    {
                        // Copied before running, because the actions call Send, which may add to
                        // sendQueue. The loop repeats until nothing new has been queued.
                        var tmp = sendQueue.ToList();
                        sendQueue.Clear();
                        foreach (var a in tmp)
                            a();
                    }
                    
                    socketConnectedEventHighPriority?.Invoke(socket, isReconnecting);
                    socketConnectedEvent?.Invoke(socket, isReconnecting);

                    sendQueue.Clear();
                }

                // Starts a keep-alive chain for this connection, which ends on its own once socket
                // is null.
                scheduler.InsertTask(KEEPALIVE_TIMESECONDS, DoSendKeepAlive);
            });
        }

        /// <summary>
        /// The null check ignores a kill reported after ShutdownSocket or after an earlier kill has
        /// already cleared the socket.
        /// </summary>
        private void SocketConnectionKilled(NetGlobSocket ded)
        {
            if (socket == null)
                return;
            
            socket.SocketConnectionKilled -= SocketConnectionKilled;
            
            socket = null;
            
            DebugOutput.Info("Socket connection to RTC system failed; triggering restart.");
            StopRemoteProcess();
            DecideToReconnectOrNot();
        }

        protected bool everConnected = false;

        /// <summary>
        /// Nothing is done if a live connection already exists. A proxy that never connected, or a
        /// client that was shut down, raises ProxyFailedEvent. Otherwise a restart is scheduled 1
        /// second later.
        /// </summary>
        protected void DecideToReconnectOrNot()
        {
            if (IsRemoteProcessRunning() && socket != null && socket.Socket != null && socket.Socket.Connected)
            {
                // Already re-established... don't bother doing anything.
                return;
            }

            if (!everConnected)
            {
                // Permanent failure, enter degraded state.
                DebugOutput.Info("Proxy process failed but never actually connected. Failing and stopping proxy system.");
                OnProxyFailedEvent();
                return;
            }

            if (!processInitted.IsSet)
            {
                // Permanent failure, exit degraded state.
                DebugOutput.Info("Proxy process failed but noone is listening, not bothering to restart.");
                OnProxyFailedEvent();
                return;
            }    
            
            
            DebugOutput.Info("Proxy Process mysteriously disappeared, triggering reconnection.");
            scheduler.InsertTask(1.0, DoRestartProxy);
        }
        
        /// <summary>
        /// Set by the first restart and not reset anywhere here, so every connection after it
        /// reports isReconnect true.
        /// </summary>
        protected bool isReconnecting = false;
        /// <summary>
        /// Checks processInitted again because Shutdown may have run during the 1-second delay.
        /// Closing the old socket first makes Sends from ProxyRestartingEvent handlers queue for
        /// the new connection.
        /// </summary>
        private void DoRestartProxy()
        {
            if (!processInitted.IsSet)
                return;
            
            ShutdownSocket();
            isReconnecting = true;
            OnProxyRestartingEvent();
            var listeningport = InitializeListener();
            StartRemoteProcess(listeningport);
        }

        private void DoSendKeepAlive()
        {
            if (socket == null)
            {
                return;
            }
            
            socket.SendGlob(new CKeepAlive());
            scheduler.InsertTask(KEEPALIVE_TIMESECONDS, DoSendKeepAlive);
        }
        
        /// <summary>
        /// Tears down the socket, the process and the listener thread only when Unset returns true.
        /// </summary>
        public void Shutdown()
        {
            if (processInitted.Unset())
            {
                ShutdownSocket();
                StopRemoteProcess();
                NetworkListener.StopListenerThread();
            }
        }

        protected void ShutdownSocket()
        {
            try
            {
                if (socket != null)
                {
                    // Detached before Dispose, so disposing the socket does not run
                    // SocketConnectionKilled and start a restart.
                    socket.SocketConnectionKilled -= SocketConnectionKilled;
                    socket.Dispose();
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                DebugOutput.Warning($"Exception while shutting down socket: {e}");
            }
            socket = null;
            
            socketListener?.Dispose();
            socketListener = null;
        }

        /// <summary>
        /// Takes the same lock as the connection task, so each message either joins the queue
        /// before the flush or goes straight to the socket after it.
        /// </summary>
        public void Send<T>(T t)
        {
            lock (this)
            {
                if (socket == null)
                {
                    sendQueue.Add(() => this.Send(t));
                    return;
                }

                socket.SendGlob(t);
            }
        }
        
    }
}
