using System.Threading;
using Velletra.Base.Core;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;
using Velletra.SystemProxy.Stubs;

namespace Velletra.SystemProxy
{
    /// <summary>
    /// The helper process that SystemProxyClient starts: it connects back to the client's port
    /// (the first argument), serves the client's calls with the machine's services, and exits
    /// when the connection ends. A second argument names the log file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 1)
            {
                DebugOutput.LogFile = args[1];
            }

            var socket = NetGlobSocketTCP.ConnectLocal(int.Parse(args[0]), SystemProxyProtocol.ProtocolNetGlobs);
            var connectionKilled = new ManualResetEventSlim();
            socket.SocketConnectionKilled += (s) => connectionKilled.Set();

            using (var scheduler = new ThreadScheduler())
            {
                var rtc = new RtcSystemFromProxy(scheduler, socket, () => new EchoRtcSystem());
                new CapturerFromProxy(new FolderCapturer(), socket);
                new FileThumbnailFromProxy(new ShellThumbnails(), socket);
                new VoiceControllerFromProxy(new PhraseFileRecognizer(), socket);

                // Reading starts once every handler is attached, so no early message is dropped.
                NetworkListener.StartListenerThread();
                DebugOutput.Log("System Proxy connected to the client");
                connectionKilled.Wait();

                DebugOutput.Log("Connection to the client ended; shutting down");
                rtc.Shutdown();
                NetworkListener.StopListenerThread();
            }
            return 0;
        }
    }
}
