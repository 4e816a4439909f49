/*
 * Test fixtures shared by the suites. HelperSession wires a SystemProxyClient to a ThreadScheduler
 * and turns its connection, restart and failure events into Recorder entries. HelperSetting
 * changes one environment variable for a scope. Recorder is the lock-guarded log that tests block
 * on, and RecordingRtcCallback feeds every RTC callback into one. Events raised on other threads
 * reach the test thread only through Recorder.Add and WaitFor, which share one lock and a monitor
 * pulse. Helper processes are found by reading /proc, which is why the assembly is marked
 * Linux-only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Threading;
using Velletra.Base.Graphics;
using Velletra.Base.Scheduler;
using Velletra.RtcCommon;
using Velletra.SystemProxy;
using Xunit;

[assembly: SupportedOSPlatform("linux")]
// The helper takes its settings from the environment, which is the whole test process's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The application's side, as it joins the library: a scheduler and a SystemProxyClient that
/// starts the real helper process built beside the tests.
/// </summary>
public sealed class HelperSession : IDisposable
{
    /// <summary>
    /// HelperProcesses compares command lines with this exact string, so a helper started from any
    /// other path is not found.
    /// </summary>
    public static readonly string HelperPath = Path.Combine(AppContext.BaseDirectory, "SystemProxyHelper");

    public readonly ThreadScheduler Scheduler = new ThreadScheduler();
    public readonly SystemProxyClient Client;
    public readonly Recorder Events = new Recorder();

    public HelperSession(string helperPath = null)
    {
        // A null path falls back to the built helper; the failure test passes a script here
        // instead.
        Client = new SystemProxyClient(helperPath ?? HelperPath, Scheduler);
        // The second argument is kept so that tests can tell a first connection (false) from a
        // reconnect (true).
        Client.SocketConnectedEvent += (s, isReconnect) => Events.Add("SocketConnected", isReconnect);
        Client.ProxyRestartingEvent += () => Events.Add("ProxyRestarting");
        Client.ProxyFailedEvent += () => Events.Add("ProxyFailed");
    }

    /// <summary>
    /// The port that the connected helper was given.
    /// </summary>
    public int HelperPort => ((IPEndPoint)Client.Socket.Socket.LocalEndPoint).Port;

    /// <summary>
    /// The running helper processes given this port: their command line is the helper's path
    /// and the port.
    /// </summary>
    public static Process[] HelperProcesses(int port)
    {
        // Each /proc/<id>/cmdline holds the arguments separated by NUL bytes. For example, a
        // helper started with its path and port 51234 splits into the path, "51234" and a trailing
        // empty string, so args[0] and args[1] are compared.
        return Process.GetProcesses().Where(p =>
        {
            try
            {
                var args = File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0');
                return args[0] == HelperPath && args[1] == port.ToString();
            }
            catch (IOException)
            {
                // Processes that end between listing and reading lose their /proc entry; the
                // IOException this raises leaves them out.
                return false;
            }
        }).ToArray();
    }

    public void Dispose()
    {
        // The client is shut down while the scheduler it was given is still running.
        Client.Shutdown();
        Scheduler.Dispose();
    }
}

/// <summary>
/// Sets one of the helper's settings until it is disposed, then puts the old value back.
/// </summary>
public sealed class HelperSetting : IDisposable
{
    private readonly string name;
    /// <summary>
    /// Null when the variable was unset. Setting null in Dispose then removes the variable again.
    /// </summary>
    private readonly string previous;

    public HelperSetting(string name, string value)
    {
        this.name = name;
        previous = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(name, previous);
    }
}

/// <summary>
/// Records calls by name and lets a test wait for the first that matches, taking it out.
/// </summary>
public class Recorder
{
    /// <summary>
    /// This list also serves as the monitor: Add pulses it and WaitFor waits on it, both under the
    /// same lock.
    /// </summary>
    private readonly List<(string name, object[] args)> calls = new List<(string, object[])>();

    public void Add(string name, params object[] args)
    {
        lock (calls)
        {
            calls.Add((name, args));
            // PulseAll wakes every blocked WaitFor, and each rescans the list for its own name and
            // match.
            Monitor.PulseAll(calls);
        }
    }

    public object[] WaitFor(string name, Func<object[], bool> match = null, double seconds = 15)
    {
        // The deadline is fixed once, so wakeups caused by other names don't extend the wait.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (calls)
        {
            while (true)
            {
                // FindIndex takes the earliest match, so repeated waits for one name return
                // entries in the order they were added.
                var i = calls.FindIndex(c => c.name == name && (match == null || match(c.args)));
                if (i >= 0)
                {
                    var args = calls[i].args;
                    // Removing the entry lets the next wait for the same name find a later entry
                    // rather than this one.
                    calls.RemoveAt(i);
                    return args;
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException($"No {name} came");
                // Wait releases the lock for at most the time left, then the loop rescans. For
                // example, with seconds 1.5 and no entry, it throws after about 1.5 s.
                Monitor.Wait(calls, left);
            }
        }
    }

    public bool Has(string name)
    {
        lock (calls)
        {
            // Unlike WaitFor, neither blocks nor removes anything.
            return calls.Any(c => c.name == name);
        }
    }
}

/// <summary>
/// The application's RTC callback: records every call. Images are copied, since the client
/// reuses its frame buffer.
/// </summary>
public class RecordingRtcCallback : IRtcSystemCallback
{
    /// <summary>
    /// Tests pass the session's own Recorder, so RTC calls and client events interleave in one
    /// ordered log.
    /// </summary>
    public readonly Recorder Calls;

    public RecordingRtcCallback(Recorder calls)
    {
        Calls = calls;
    }

    public void DebugMessage(string category, string message)
    {
        // Arguments keep the interface's order, which is why tests read the message at args[1].
        Calls.Add(nameof(DebugMessage), category, message);
    }

    public void Failure(string location, string message)
    {
        Calls.Add(nameof(Failure), location, message);
    }

    public void RequestRtcAuthorization()
    {
        Calls.Add(nameof(RequestRtcAuthorization));
    }

    public void ResponseAudioSourceEnabled(bool changeSucceeded, int requestId, bool isEnabled, string errorMsg)
    {
        Calls.Add(nameof(ResponseAudioSourceEnabled), changeSucceeded, requestId, isEnabled, errorMsg);
    }

    public void ResponseChangeAudioInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
    {
        Calls.Add(nameof(ResponseChangeAudioInputDevice), changeSucceeded, requestId, activeDevice, errorMsg);
    }

    public void ResponseChangeAudioOutputDevice(bool changeSucceeded, int requestId, RtcOutputSink activeDevice, string errorMsg)
    {
        Calls.Add(nameof(ResponseChangeAudioOutputDevice), changeSucceeded, requestId, activeDevice, errorMsg);
    }

    public void ResponseChangeVideoInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
    {
        Calls.Add(nameof(ResponseChangeVideoInputDevice), changeSucceeded, requestId, activeDevice, errorMsg);
    }

    public void ResponseAvailableAudioInputs(RtcInputSource[] sources)
    {
        // Without the cast, an array of a reference type would be taken as the params array
        // itself, and its elements would be recorded as separate arguments.
        Calls.Add(nameof(ResponseAvailableAudioInputs), (object)sources);
    }

    public void ResponseAvailableAudioOutputs(RtcOutputSink[] sinks)
    {
        Calls.Add(nameof(ResponseAvailableAudioOutputs), (object)sinks);
    }

    public void ResponseAvailableVideoInputs(RtcInputSource[] sources)
    {
        Calls.Add(nameof(ResponseAvailableVideoInputs), (object)sources);
    }

    public void ReportRemoteUserEntry(string remoteConnectionId, RtcModeEnum mode)
    {
        Calls.Add(nameof(ReportRemoteUserEntry), remoteConnectionId, mode);
    }

    public void ReportRemoteUserExit(string remoteConnectionId)
    {
        Calls.Add(nameof(ReportRemoteUserExit), remoteConnectionId);
    }

    public void ReportLocalStatus(LocalUserReportInfo localUserReport)
    {
        Calls.Add(nameof(ReportLocalStatus), localUserReport);
    }

    public void ReportRemoteStatus(RemoteUserReportInfo remoteUserReport)
    {
        Calls.Add(nameof(ReportRemoteStatus), remoteUserReport);
    }

    public void ReportVideoStreamImage(string ofConnectionId, int frameIndex, IImage2D image)
    {
        Image2D copy = null;
        // copy starts null and is passed by ref for ResolveToImage2D to set. A null image skips
        // the call and is recorded as null.
        image?.ResolveToImage2D(ref copy);
        Calls.Add(nameof(ReportVideoStreamImage), ofConnectionId, frameIndex, copy);
    }
}
