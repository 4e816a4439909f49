/*
 * Drives RtcSystemViaProxy against the helper process that HelperSession provides, and checks
 * which callbacks come back and with what arguments. Callbacks arrive through RecordingRtcCallback
 * into the session's Recorder. The constructor writes a device list to a temp file, names it in a
 * HelperSetting, initializes the client and then the RTC system, and waits for the "Initialized"
 * debug message so that each test starts with a ready engine. Tests call an rtc method, then
 * WaitFor a named event and read its argument array by position. Dispose ends the session before
 * it drops the setting and deletes the device file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.RtcCommon;
using Velletra.SystemProxy;
using Xunit;

/// <summary>
/// The call, device, audio, debug and video jobs, from RtcSystemViaProxy in the client through
/// the helper process and its engine stand-in, back to the client's callback.
/// </summary>
public sealed class RtcJobTests : IDisposable
{
    private readonly HelperSession session = new HelperSession();
    private readonly Recorder calls;
    private readonly RtcSystemViaProxy rtc;
    private readonly string devicesFile = Path.GetTempFileName();
    private readonly HelperSetting devices;

    private static readonly RtcAccessInfo Admitted = new RtcAccessInfo { Channel = "room", Token = "token" };
    private static readonly RtcModeEnum Both = RtcModeEnum.SendMask | RtcModeEnum.ReceiveMask;

    public RtcJobTests()
    {
        // Two audio inputs, one output and one camera; the device test expects exactly these ids,
        // names and order.
        File.WriteAllText(devicesFile, @"{ ""AudioInputs"": [ { ""Id"": ""mic-a"", ""Name"": ""Mic A"" }, { ""Id"": ""mic-b"", ""Name"": ""Mic B"" } ],
            ""AudioOutputs"": [ { ""Id"": ""spk-a"", ""Name"": ""Speaker A"" } ], ""VideoInputs"": [ { ""Id"": ""cam-a"", ""Name"": ""Camera A"" } ] }");
        // The setting points the helper at the device file written just above, so the file must
        // exist before the setting is made.
        devices = new HelperSetting("VELLETRA_RTC_DEVICES", devicesFile);
        calls = session.Events;
        rtc = new RtcSystemViaProxy(session.Client);
        session.Client.Initialize();
        rtc.Initialize(new RecordingRtcCallback(calls), Both, Both, null, null, null, null);
        // Initialize is followed by this wait so that no test sends a job before the engine has
        // reported itself ready.
        calls.WaitFor("DebugMessage", m => ((string)m[1]).StartsWith("Initialized"));
    }

    public void Dispose()
    {
        session.Dispose();
        devices.Dispose();
        File.Delete(devicesFile);
    }

    [Fact]
    public void SessionNeedsAuthorizationThenReportsTheEchoParticipant()
    {
        // This access info has a channel but no token, so the helper asks for authorization
        // instead of starting the call.
        rtc.LocalUserEnter("local", "user", "client", new RtcAccessInfo { Channel = "room" }, Both, Both);
        calls.WaitFor("RequestRtcAuthorization");

        // With the token the echo participant enters, and its modes are reported as Both even
        // though the last argument here is ReceiveMask alone.
        rtc.LocalUserEnter("local", "user", "client", Admitted, Both, RtcModeEnum.ReceiveMask);
        var entry = calls.WaitFor("ReportRemoteUserEntry");
        Assert.Equal("echo", entry[0]);
        Assert.Equal(Both, entry[1]);
        var remote = (RemoteUserReportInfo)calls.WaitFor("ReportRemoteStatus")[0];
        Assert.Equal("echo", remote.ConnectionId);
        Assert.Equal(RtcConnectionStatus.Connected, remote.Status);
        // A later report whose LiveTimeSeconds has passed 0.2 shows that the remote status keeps
        // being reported while the call runs.
        calls.WaitFor("ReportRemoteStatus", r => ((RemoteUserReportInfo)r[0]).LiveTimeSeconds > 0.2f);

        rtc.UpdatePermittedModes(RtcModeEnum.SendMask, RtcModeEnum.ReceiveMask);
        // The text is matched exactly, so the helper prints both modes by their enum names.
        calls.WaitFor("DebugMessage", m => (string)m[1] == "Permitted modes set: send SendMask, receive ReceiveMask");

        rtc.LocalUserExit();
        Assert.Equal("echo", calls.WaitFor("ReportRemoteUserExit")[0]);
        // A second exit with no call in progress fails, and index 1 of the Failure event holds the
        // message.
        rtc.LocalUserExit();
        Assert.Equal("Not in a call.", calls.WaitFor("Failure")[1]);
        // WaitFor takes each event it returns off the recorder, since repeated waits on one name
        // return successive events, so false here means the exits brought no new entry.
        Assert.False(calls.Has("ReportRemoteUserEntry"));

        // Shutdown shuts the helper's engine down, and with it the call.
        rtc.LocalUserEnter("local", "user", "client", Admitted, Both, Both);
        calls.WaitFor("ReportRemoteUserEntry");
        // Shutdown alone ends the running call, and the echo exit is still reported.
        rtc.Shutdown();
        Assert.Equal("echo", calls.WaitFor("ReportRemoteUserExit")[0]);
    }

    [Fact]
    public void DevicesAreListedAndChangedAndAnUnknownOneFails()
    {
        rtc.RequestAudioInputs();
        var inputs = (RtcInputSource[])calls.WaitFor("ResponseAvailableAudioInputs")[0];
        // The inputs come back in the order the device file lists them.
        Assert.Equal(new[] { "mic-a", "mic-b" }, inputs.Select(d => d.Id));
        rtc.RequestAudioOutputs();
        Assert.Equal("spk-a", Assert.Single((RtcOutputSink[])calls.WaitFor("ResponseAvailableAudioOutputs")[0]).Id);
        rtc.RequestVideoInputs();
        var cameras = (RtcInputSource[])calls.WaitFor("ResponseAvailableVideoInputs")[0];

        // Only the id is given; the response fills in the name "Mic B" from the device list and
        // echoes request id 1 at index 1.
        rtc.ChangeAudioInput(new RtcInputSource { Id = "mic-b" }, 1);
        var changed = calls.WaitFor("ResponseChangeAudioInputDevice");
        Assert.True((bool)changed[0]);
        Assert.Equal(1, changed[1]);
        Assert.Equal("Mic B", ((RtcInputSource)changed[2]).Name);
        calls.WaitFor("ReportLocalStatus", r => ((LocalUserReportInfo)r[0]).CurrentInput?.Id == "mic-b");

        // A null output means no device, which counts as success with a null device at index 2.
        rtc.ChangeAudioOutput(null, 2);
        var off = calls.WaitFor("ResponseChangeAudioOutputDevice");
        Assert.True((bool)off[0]);
        Assert.Null(off[2]);

        rtc.ChangeVideoInput(cameras[0], 3);
        Assert.Equal("cam-a", ((RtcInputSource)calls.WaitFor("ResponseChangeVideoInputDevice")[2]).Id);
        // An id missing from the device list fails, leaves cam-a as the current camera and names
        // the unknown id in the error text at index 3.
        rtc.ChangeVideoInput(new RtcInputSource { Id = "cam-missing", Name = "Gone" }, 4);
        var failed = calls.WaitFor("ResponseChangeVideoInputDevice");
        Assert.False((bool)failed[0]);
        Assert.Equal(4, failed[1]);
        Assert.Equal("cam-a", ((RtcInputSource)failed[2]).Id);
        Assert.Contains("cam-missing", (string)failed[3]);
    }

    [Fact]
    public void AudioControlsShowInTheReports()
    {
        rtc.LocalUserEnter("local", "user", "client", Admitted, Both, Both);
        rtc.SetInputGain(0.5f);
        // The input gain shows up as the local report's Volume.
        calls.WaitFor("ReportLocalStatus", r => ((LocalUserReportInfo)r[0]).Volume == 0.5f);
        rtc.SetSelfMuting(true);
        // Muting reports a Volume of 0 even though the gain stays at 0.5.
        calls.WaitFor("ReportLocalStatus", r => ((LocalUserReportInfo)r[0]).Volume == 0f);
        rtc.SetOutputGain("echo", 0.25f);
        calls.WaitFor("ReportRemoteStatus", r => ((RemoteUserReportInfo)r[0]).Volume == 0.25f);

        rtc.SetReceiveQuality("echo", 2);
        calls.WaitFor("DebugMessage", m => (string)m[1] == "Receive quality of echo set to 2");
        rtc.ChangeAudioSourceEnabled(false, 7);
        var enabled = calls.WaitFor("ResponseAudioSourceEnabled");
        // The response holds success, request id 7, the new enabled state and an empty error.
        Assert.Equal(new object[] { true, 7, false, "" }, enabled);
    }

    [Fact]
    public void DebugMessagesReachTheDebugReceiverToo()
    {
        // A ClientDebugReceiver on the same client also gets the helper's debug messages, tagged
        // with the type "rtc".
        var receiver = new ClientDebugReceiver(session.Client);
        receiver.DebugMessageEvent += (type, msg) => calls.Add("Received", type, msg);
        rtc.SetReceiveQuality("echo", 5);
        Assert.Equal(new object[] { "rtc", "Receive quality of echo set to 5" }, calls.WaitFor("Received"));
    }

    [Fact]
    public void VideoFramesComeBackThroughSharedMemory()
    {
        rtc.LocalUserEnter("local", "user", "client", Admitted, Both, Both);
        calls.WaitFor("ReportRemoteUserEntry");
        // The shared memory buffer that each frame names, as a file under /dev/shm.
        session.Client.Socket.GetReceiveEvent<SReportVideoStreamImage>().Event += (m, a, p) => calls.Add("Buffer", $"/dev/shm/{m.BufferId}");
        Func<string> buffer = () => (string)calls.WaitFor("Buffer")[0];

        // Both images use 4 bytes per pixel: 2×2×4 = 16 and 4×3×4 = 48, with different byte
        // patterns so each frame can be told apart.
        var small = new Image2D(new Int2(2, 2), Enumerable.Range(0, 16).Select(i => (byte)i).ToArray());
        var large = new Image2D(new Int2(4, 3), Enumerable.Range(0, 48).Select(i => (byte)(200 - i)).ToArray());
        rtc.ProvideImageToImageVideoSource(small);
        var first = calls.WaitFor("ReportVideoStreamImage");
        Assert.Equal("echo", first[0]);
        Assert.Equal(small.ImageData, ((Image2D)first[2]).ImageData);
        var smallBuffer = buffer();

        // The next image goes once the first frame is acknowledged, in a new buffer.
        rtc.ProvideImageToImageVideoSource(large);
        // The acknowledgement carries the first frame's id from index 1, and only then does the
        // queued larger image come back, with a greater id.
        rtc.NotifyVideoStreamImageProcessed("echo", (int)first[1]);
        var second = calls.WaitFor("ReportVideoStreamImage");
        Assert.True((int)second[1] > (int)first[1]);
        Assert.Equal(4, ((Image2D)second[2]).Resolution.x);
        Assert.Equal(large.ImageData, ((Image2D)second[2]).ImageData);
        var largeBuffer = buffer();
        Assert.True(File.Exists(largeBuffer));
        // The larger frame gets a new buffer, and the first one has been released by the time its
        // name arrives.
        Assert.False(File.Exists(smallBuffer));

        // Turning the camera off sends one more frame with a null image, and that frame's buffer
        // replaces and frees the previous one.
        rtc.ChangeVideoInput(null, 1);
        Assert.Null(calls.WaitFor("ReportVideoStreamImage")[2]);
        buffer();
        Assert.False(File.Exists(largeBuffer));

        rtc.ProvideImageToImageVideoSource(small);
        rtc.NotifyVideoStreamImageProcessed("echo", (int)second[1]);
        Assert.Equal(small.ImageData, ((Image2D)calls.WaitFor("ReportVideoStreamImage")[2]).ImageData);
        var lastBuffer = buffer();
        Assert.True(File.Exists(lastBuffer));
        rtc.LocalUserExit();
        calls.WaitFor("ReportRemoteUserExit");
        // The helper releases its buffer right after it sends the exit.
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(lastBuffer), 5000));
    }
}
