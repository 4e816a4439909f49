using System.IO;
using System.Threading;
using Velletra.RtcCommon;
using Velletra.SystemProxy;
using Xunit;

public class HelperLifecycleTests
{
    [Fact]
    public void HelperConnectsBackAndIsRestartedAndReinitializedWhenItDies()
    {
        using (var session = new HelperSession())
        {
            var rtc = new RtcSystemViaProxy(session.Client);
            rtc.ReinitializedEvent += (s, e) => session.Events.Add("Reinitialized");
            // Sent before the helper is even started: it waits for the connection.
            rtc.Initialize(new RecordingRtcCallback(session.Events), RtcModeEnum.SendMask, RtcModeEnum.ReceiveMask, null, null, null, null);
            session.Client.Initialize();

            Assert.False((bool)session.Events.WaitFor("SocketConnected")[0]);
            session.Events.WaitFor("DebugMessage", m => ((string)m[1]).StartsWith("Initialized"));
            var helper = Assert.Single(HelperSession.HelperProcesses(session.HelperPort));

            helper.Kill();
            session.Events.WaitFor("ProxyRestarting");
            Assert.True((bool)session.Events.WaitFor("SocketConnected")[0]);
            session.Events.WaitFor("Reinitialized");
            // The new helper got CInitializeRtc again.
            session.Events.WaitFor("DebugMessage", m => ((string)m[1]).StartsWith("Initialized"));
            var port = session.HelperPort;
            Assert.NotEqual(helper.Id, Assert.Single(HelperSession.HelperProcesses(port)).Id);

            session.Client.Shutdown();
            Assert.True(SpinWait.SpinUntil(() => HelperSession.HelperProcesses(port).Length == 0, 5000));
            Assert.False(session.Events.Has("ProxyFailed"));
        }
    }

    [Fact]
    public void HelperThatExitsBeforeConnectingFailsWithoutRestart()
    {
        var script = Path.Combine(Path.GetTempPath(), $"failing-helper-{System.Guid.NewGuid()}.sh");
        File.WriteAllText(script, "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using (var session = new HelperSession(script))
        {
            session.Client.Initialize();
            session.Events.WaitFor("ProxyFailed");
            Assert.False(session.Events.Has("ProxyRestarting"));
            Assert.False(session.Events.Has("SocketConnected"));
        }
        File.Delete(script);
    }
}
