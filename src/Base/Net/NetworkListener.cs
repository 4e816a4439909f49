using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Velletra.Base.Core;

namespace Velletra.Base.Net
{
    /// <summary>
    /// The one thread that serves every listener and socket: it waits until any of them has
    /// something to read and calls its handler. Start and stop calls are counted, so the thread
    /// runs while any user still needs it.
    /// </summary>
    public static class NetworkListener
    {
        private static readonly Dictionary<Socket, Action> readables = new Dictionary<Socket, Action>();
        private static int users;
        private static Thread thread;

        public static void StartListenerThread()
        {
            lock (readables)
            {
                users++;
                // A thread still winding down after the last stop sees the new user and goes on.
                if (thread != null)
                    return;
                thread = new Thread(Run) { IsBackground = true, Name = "NetworkListener" };
                thread.Start();
            }
        }

        public static void StopListenerThread()
        {
            lock (readables)
            {
                if (users > 0)
                    users--;
            }
        }

        internal static void Register(Socket socket, Action onReadable)
        {
            lock (readables)
            {
                readables[socket] = onReadable;
            }
        }

        internal static void Unregister(Socket socket)
        {
            lock (readables)
            {
                readables.Remove(socket);
            }
        }

        private static void Run()
        {
            while (true)
            {
                List<Socket> ready;
                lock (readables)
                {
                    if (users == 0)
                    {
                        thread = null;
                        return;
                    }
                    ready = readables.Keys.ToList();
                }

                if (ready.Count == 0)
                {
                    Thread.Sleep(50);
                    continue;
                }

                try
                {
                    Socket.Select(ready, null, null, 100000);
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    // A socket closed while waiting; the next round goes without it.
                    continue;
                }

                foreach (var socket in ready)
                {
                    Action onReadable;
                    lock (readables)
                    {
                        readables.TryGetValue(socket, out onReadable);
                    }
                    try
                    {
                        onReadable?.Invoke();
                    }
                    catch (Exception e)
                    {
                        DebugOutput.Warning($"Exception while handling network input: {e}");
                    }
                }
            }
        }
    }
}
