/*
 * Drives the proxy client through its helper's lifetime the way the application would, and checks
 * the order of events that a Recorder collects. In the first test a real helper connects, is
 * killed, is started again and is initialised again. In the second, a helper that exits at once
 * fails and is not restarted. In the third, messages sent before any connection reach a socket the
 * test owns, in order, and keep-alives follow. Each test waits on named recorder entries rather
 * than sleeping, so an event that never comes shows up as a TimeoutException when the wait runs
 * out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;
using Velletra.RtcCommon;
using Velletra.SystemProxy;
using Xunit;

public class HelperLifecycleTests
{
    [Fact]
    public void HelperConnectsBackAndIsRestartedAndReinitializedWhenItDies()
    {
        // The space in the file name lets the check near the end show that the path reached the
        // helper as one argument. The Guid keeps each run's file apart.
        var log = Path.Combine(Path.GetTempPath(), $"helper log {Guid.NewGuid()}.txt");
        using (var session = new HelperSession())
        {
            session.Client.SetLogPath(log);
            var rtc = new RtcSystemViaProxy(session.Client);
            // Subscribed before Initialize, so the Reinitialized entry that the restart produces
            // later cannot be missed.
            rtc.ReinitializedEvent += (s, e) => session.Events.Add("Reinitialized");
            // Sent before the helper is even started: it waits for the connection.
            rtc.Initialize(new RecordingRtcCallback(session.Events), RtcModeEnum.SendMask, RtcModeEnum.ReceiveMask, null, null, null, null);
            session.Client.Initialize();

            // Index 0 is the isReconnect flag that HelperSession records. The first connection
            // must carry false.
            Assert.False((bool)session.Events.WaitFor("SocketConnected")[0]);
            // Matches on args[1], the message; args[0] is the category.
            session.Events.WaitFor("DebugMessage", m => ((string)m[1]).StartsWith("Initialized"));
            // Assert.Single also requires exactly one process with this port on its command line.
            var helper = Assert.Single(HelperSession.HelperProcesses(session.HelperPort));

            helper.Kill();
            session.Events.WaitFor("ProxyRestarting");
            // After the kill, the test expects a second SocketConnected whose flag is true,
            // marking a reconnect.
            Assert.True((bool)session.Events.WaitFor("SocketConnected")[0]);
            session.Events.WaitFor("Reinitialized");
            // The new helper got CInitializeRtc again.
            session.Events.WaitFor("DebugMessage", m => ((string)m[1]).StartsWith("Initialized"));
            // The port is kept in a local, so the wait after Shutdown doesn't need to read it from
            // the client's socket.
            var port = session.HelperPort;
            // A different process id shows that a new helper was started, not the killed one
            // reused.
            Assert.NotEqual(helper.Id, Assert.Single(HelperSession.HelperProcesses(port)).Id);
            // The log path, spaces and all, reached the first helper as one argument.
            Assert.Contains("System Proxy connected to the client", File.ReadAllText(log));

            session.Client.Shutdown();
            // SpinUntil polls for up to 5000 ms until no helper with this port remains, so
            // Shutdown has to end the helper process.
            Assert.True(SpinWait.SpinUntil(() => HelperSession.HelperProcesses(port).Length == 0, 5000));
            // Has only checks presence: no ProxyFailed was recorded at any point, the restart
            // included.
            Assert.False(session.Events.Has("ProxyFailed"));
        }
        // Deleted only after the session is disposed and the helper has been seen gone.
        File.Delete(log);
    }

    [Fact]
    public void HelperThatExitsBeforeConnectingFailsWithoutRestart()
    {
        var script = Path.Combine(Path.GetTempPath(), $"failing-helper-{Guid.NewGuid()}.sh");
        File.WriteAllText(script, "#!/bin/sh\nexit 1\n");
        // The script needs the user execute bit before it can be started as a process.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using (var session = new HelperSession(script))
        {
            session.Client.Initialize();
            // Expected when the helper exits without ever connecting.
            session.Events.WaitFor("ProxyFailed");
            // A restart would come a second after the failure.
            Assert.Throws<TimeoutException>(() => session.Events.WaitFor("ProxyRestarting", seconds: 1.5));
            // Has, not WaitFor: no connection may have been recorded at all.
            Assert.False(session.Events.Has("SocketConnected"));
        }
        File.Delete(script);
    }

    /// <summary>
    /// A client whose helper is a socket of the test's: it connects to the port it is given and
    /// records what arrives.
    /// </summary>
    private class SocketHelperClient : SystemProxyClientCommon
    {
        public readonly Recorder Arrived = new Recorder();
        private NetGlobSocketTCP helper;

        public SocketHelperClient(IScheduler scheduler) : base(scheduler)
        {
        }

        /// <summary>
        /// Instead of starting a process, connects a socket to the port the client listens on, so
        /// the test plays the helper and sees each message it receives.
        /// </summary>
        protected override void StartRemoteProcess(int listeningport)
        {
            helper = NetGlobSocketTCP.ConnectLocal(listeningport, SystemProxyProtocol.ProtocolNetGlobs);
            helper.GetReceiveEvent<CAddKeyword>().Event += (m, a, p) => Arrived.Add(nameof(CAddKeyword), m.newKeyword);
            helper.GetReceiveEvent<CKeepAlive>().Event += (m, a, p) => Arrived.Add(nameof(CKeepAlive), DateTime.UtcNow);
        }

        /// <summary>
        /// There is no process to watch, so the helper is reported running at every check.
        /// </summary>
        protected override bool IsRemoteProcessRunning()
        {
            return true;
        }

        protected override void StopRemoteProcess()
        {
            helper.Dispose();
        }
    }

    [Fact]
    public void SendsQueuedBeforeTheConnectionArriveInOrderThenKeepAlivesEveryThreeSeconds()
    {
        using (var scheduler = new ThreadScheduler())
        {
            // Created without Initialize, so the three sends below happen before any connection
            // exists and have to be held until one does.
            var client = new SocketHelperClient(scheduler);
            var keywords = new[] { "first", "second", "third" };
            foreach (var keyword in keywords)
                client.Send(new CAddKeyword { newKeyword = keyword });
            client.Initialize();

            // Each WaitFor removes the entry it matched, so three waits in a row return the
            // keywords in arrival order, and this order is compared with the order sent.
            Assert.Equal(keywords, keywords.Select(k => (string)client.Arrived.WaitFor(nameof(CAddKeyword))[0]));
            var first = (DateTime)client.Arrived.WaitFor(nameof(CKeepAlive), seconds: 5)[0];
            var second = (DateTime)client.Arrived.WaitFor(nameof(CKeepAlive), seconds: 5)[0];
            // Arrival times of two consecutive keep-alives must lie 2.5 to 3.5 seconds apart:
            // three seconds, plus or minus half a second.
            Assert.InRange((second - first).TotalSeconds, 2.5, 3.5);
            client.Shutdown();
        }
    }
}
