/*
 * Checks the binary wire format of the system proxy messages. Each sample is written to a memory
 * stream, read back into a new instance of its class, and compared with the original through a
 * JSON rendering of its fields. The protocol's type list is compared with the message classes
 * found in its assembly. Unset or null fields are checked to come back in the shape callers rely
 * on: null in some messages, empty strings or empty lists in others. RoundTrip also asserts that
 * reading consumes exactly the bytes that writing produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Base.Net;
using Velletra.Comm;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.Content;
using Velletra.RtcCommon;
using Velletra.SystemProxy;
using Xunit;

public class ProtocolTests
{
    /// <summary>
    /// Shared sample values, so that device fields carry real data in many messages.
    /// </summary>
    private static readonly RtcInputSource Mic = new RtcInputSource { Id = "mic-1", Name = "Microphone" };
    private static readonly RtcOutputSink Speaker = new RtcOutputSink { Id = "spk-1", Name = "Speakers" };
    private static readonly RtcInputSource Camera = new RtcInputSource { Id = "cam-1", Name = "Camera" };
    /// <summary>
    /// 2 by 1 pixels at 4 bytes a pixel, hence 8 bytes.
    /// </summary>
    private static readonly Image2D Image = new Image2D(new Int2(2, 1), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });

    /// <summary>
    /// One of each message class that has fields, with every field set.
    /// </summary>
    public static IEnumerable<object[]> Messages()
    {
        // Each message is wrapped in a one-element object[] for MemberData, so the theory runs
        // once per message.
        return new IBinaryStreamSerializable[]
        {
            new CInitializeRtc { SendMode = RtcModeEnum.SendMask, ReceiveMode = RtcModeEnum.ReceiveMask, InitialAudioInputSource = Mic,
                InitialAudioOutputSink = Speaker, InitialVideoInputSource = Camera, FMLicenseKey = "key" },
            new CLocalUserEnter { LocalConnectionId = "c", LocalUserId = "u", ClientId = "cl", RtcAccessInfo = new RtcAccessInfo { Channel = "ch", Token = "t" },
                SendPermitted = RtcModeEnum.SendMask, RecvPermitted = RtcModeEnum.ReceiveMask },
            new CUpdatePermittedModes { SendPermitted = RtcModeEnum.SendMask, RecvPermitted = RtcModeEnum.SendMask | RtcModeEnum.ReceiveMask },
            new CChangeRemoteVolume { ConnectionId = "r", Volume = 0.5f },
            new CChangeRemoteVideoQuality { ConnectionId = "r", Quality = 3 },
            new CSetInputGain { gain = 0.25f },
            new CSetInputSource { JobId = 4, InputSource = Mic },
            new CSetOutputSink { JobId = 5, OutputSink = Speaker },
            new CSetVideoInputSource { JobId = 6, InputSource = Camera },
            new CSetRecordingActivity { muted = true },
            new CRequestEnableAudioSource { enabled = true, jobId = 7 },
            new CReportVideoStreamImageProcessed { FromConnectionId = "r", Frame = 9 },
            new CProvideImageToImageVideoSource { Image = Image },
            new CCapturerRequestOptions { UniqueRequestIdentifier = "q" },
            new CCapturerRequestCapture { UniqueRequestIdentifier = "q", Id = "screen" },
            new CRequestFileThumbnail { AbsoluteFilename = "/tmp/a.png" },
            new CChangeModes { mode = VoiceMode.Keywords },
            new CAddKeyword { newKeyword = "open" },
            new CRequestFileBrowser { title = "Pick", startingDirectory = "/tmp", multiSelect = true, windowHandle = 1L << 40,
                fileFilters = new List<FileTypesSet> { new FileTypesSet { description = "Images", fileFilters = new List<string> { "*.png", "*.jpg" } } } },
            new CRtcSetTheme { NotificationType = (RtcThemeNotificationType)2, MaskType = (RtcThemeAdaptabilityMasks)5 },
            new CRtcSetVolumeDefinitions { VolumeDefs = new List<RtcVolumeDefinition> { new RtcVolumeDefinition { Name = "chat", Volume = 0.75f } } },
            new CRtcSetChatSoundEffect { SoundEffect = (ChatSoundEffect)3 },
            new CVolumeChange { VolumeName = "chat", NewMasterVolume = 0.5f },
            new CRtcRebuildUserVolume { RemoteUserConnectionId = "r" },
            new CUserVolumeChange { EffectName = "e", RemoteUserConnectionId = "r" },
            new CRequestEnableMic { enabled = true, jobId = 11 },
            new CChangeAudioInputDevice { device = Mic, jobId = 12 },
            new CChangeAudioOutputDevice { device = Speaker, jobId = 13 },
            new CChangeVideoInputDevice { device = Camera, jobId = 14 },
            new CRtcSetLocallyMuted { IsMuted = true },
            new CRtcSetVideoSendingStatus { shouldBeSending = true, jobId = 15 },
            new CRequestEnableImageCapture { enabled = true, jobId = 16 },
            new CSetTargetVideoSettings { TargetVideoFramerate = 30, NativeDesiredVideoResolution = new Int2(640, 480) },
            new CSetTargetConditionalVideoSettings { TargetVideoSettings = new List<RtcVideoQualityPriority> { (RtcVideoQualityPriority)1, RtcVideoQualityPriority.None } },
            new CRequestSinkEnabled { SinkEnabled = true },
            new CRequestAudioInputSourceSelection { UseProcessSource = true, SelectedProcessId = 42 },
            new CRequestVideoOutputsEnablement { SelfOutputEnabled = true, ConnectionIdsToEnable = new List<string> { "a", "b" }, UseIndividualControl = true },
            new CSetRemoteUserVolumeSetting { RemoteConnectionId = "r", SettingAsDb = -6f },
            new CSetRemoteUserMicStatus { UserMuted = true, ConnectionId = "r" },
            new CNewVideoFrame { w = 2, h = 1, timestamp = 99, BufferId = Guid.NewGuid(), image = new byte[] { 1, 2 }, targetConnection = "r" },
            new SDebugResult { debugType = "rtc", debugMsg = "hello" },
            new SFailure { failureLocation = "here", debugMsg = "broke" },
            new SRemoteUserEnter { ConnectionId = "r", RtcMode = RtcModeEnum.SendMask | RtcModeEnum.ReceiveMask },
            new SRemoteUserExit { ConnectionId = "r" },
            new SReturnAudioInputChangeComplete { Succeeded = true, JobId = 1, DeviceJson = Mic.ToJson(), ErrorMsg = "e" },
            new SAvailableAudioSources { sources = new List<RtcInputSource> { Mic, Camera } },
            new SAvailableAudioSinks { sinks = new List<RtcOutputSink> { Speaker } },
            new SAvailableVideoSources { sources = new List<RtcInputSource> { Camera } },
            new SResponseEnableAudioSource { Succeeded = true, JobId = 8, ErrorMsg = "e", CurrentValue = true },
            new SReportVideoStreamImage { ConnectionId = "r", BufferId = Guid.NewGuid(), Resolution = new Int2(640, 480), Frame = 17 },
            new SLocalReportInfo { localReport = new LocalUserReportInfo { Volume = 0.5f, CurrentInput = Mic, CurrentOutput = Speaker, CurrentVideoInput = Camera } },
            new SRemoteReportInfo { report = new RemoteUserReportInfo { ConnectionId = "r", Status = RtcConnectionStatus.Connected, Volume = 0.5f,
                Method = RtcConnectionMethod.Relayed, SentBytes = 1L << 33, ReceivedBytes = 5, LiveTimeSeconds = 1.5f } },
            new SCapturerOptionsResponseSuccess { UniqueRequestIdentifier = "q", CaptureOptions = new List<SCapturerOptionsResponseSuccess.CaptureOptionData> {
                new SCapturerOptionsResponseSuccess.CaptureOptionData { Id = "a.png", Thumbnail = Image, Availability = ECaptureAvailability.Unavailable },
                new SCapturerOptionsResponseSuccess.CaptureOptionData { Id = "b.png" } } },
            new SCapturerOptionsResponseFailure { Error = new ErrorInfo { Message = "no" }, UniqueRequestIdentifier = "q" },
            new SCapturerCaptureResponseSuccess { UniqueRequestIdentifier = "q", WrittenFilename = "/tmp/x.png", Availability = ECaptureAvailability.Unavailable },
            new SCapturerCaptureResponseFailure { Error = new ErrorInfo { Message = "no" }, UniqueRequestIdentifier = "q" },
            new SResponseFileThumbnail { AbsoluteFilename = "/tmp/a.png", Image = Image },
            new SVoiceResult { voiceResult = new VoiceResult { Mode = VoiceMode.Dictation, Text = "hello there" } },
            new SFileBrowserResult { requestId = "id", result = SFileBrowserResult.FileBrowserResultEnum.Cancel, filenames = new List<string> { "/a", "/b" } },
            new SResponseVideoSendingStatus { Succeeded = true, JobId = 18, ErrorMsg = null, CurrentValue = true },
            new SResponseEnableImageCapture { Succeeded = true, JobId = 19, ErrorMsg = "e", CurrentValue = true },
        }.Select(m => new object[] { m });
    }

    /// <summary>
    /// The instance is made from message.GetType(), so a message passed as the interface type still
    /// reads back as its own class. The generic return lets asserts reach its fields.
    /// </summary>
    private static T RoundTrip<T>(T message) where T : IBinaryStreamSerializable
    {
        var stream = new MemoryStream();
        message.Write(new BinaryStreamWriter(stream));
        // Rewound so that the reader starts at the first byte written.
        stream.Position = 0;
        // Needs a parameterless constructor on every message class.
        var read = (T)Activator.CreateInstance(message.GetType());
        read.Read(new BinaryStreamReader(stream));
        // Position equal to Length means Read took every byte Write produced; a Read that stops
        // short fails here even when the fields compare equal.
        Assert.Equal(stream.Length, stream.Position);
        return read;
    }

    private static string Fields(object o)
    {
        // IncludeFields makes public fields appear as well as properties, since messages such as
        // CAddKeyword keep their data in fields. Nested lists and objects are rendered too.
        return JsonSerializer.Serialize(o, o.GetType(), new JsonSerializerOptions { IncludeFields = true });
    }

    [Theory]
    [MemberData(nameof(Messages))]
    public void EveryMessageRoundTripsItsFields(IBinaryStreamSerializable message)
    {
        // Both sides are the same class and serialise members in the same order, so equal text
        // means every public field and property matched.
        Assert.Equal(Fields(message), Fields(RoundTrip(message)));
    }

    [Fact]
    public void EveryMessageClassIsInTheProtocol()
    {
        // Gathers the concrete, non-nested classes in the Velletra.SystemProxy namespace that
        // implement IBinaryStreamSerializable; SReturnDeviceChangeCompleteCommon is excluded by
        // name. Nested types such as CaptureOptionData are left out.
        var messageClasses = typeof(SystemProxyProtocol).Assembly.GetTypes()
            .Where(t => typeof(IBinaryStreamSerializable).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested
                && t.Namespace == "Velletra.SystemProxy" && t != typeof(SReturnDeviceChangeCompleteCommon))
            .OrderBy(t => t.Name).ToList();
        // Both sides are sorted by name, so the order inside ProtocolNetGlobs doesn't matter. A
        // class missing from the list, an extra type or a duplicate entry changes the sequence and
        // fails the check.
        Assert.Equal(messageClasses, SystemProxyProtocol.ProtocolNetGlobs.OrderBy(t => t.Name));
    }

    [Fact]
    public void NullsComeBackAsTheMessagesPromise()
    {
        // A default-constructed message whose reference fields were never set must read them back
        // as null.
        var init = RoundTrip(new CInitializeRtc());
        Assert.Null(init.InitialAudioInputSource);
        Assert.Null(init.FMLicenseKey);

        // localReport itself must come back as an object, since it is dereferenced here; only its
        // CurrentInput is null.
        Assert.Null(RoundTrip(new SLocalReportInfo()).localReport.CurrentInput);
        Assert.Null(RoundTrip(new CSetOutputSink()).OutputSink);
        Assert.Null(RoundTrip(new CProvideImageToImageVideoSource()).Image);
        // A filename without an image: only the image reads back null.
        Assert.Null(RoundTrip(new SResponseFileThumbnail { AbsoluteFilename = "/a" }).Image);
        Assert.Null(RoundTrip(new SCapturerOptionsResponseSuccess()).CaptureOptions);

        // A device turned off travels as an empty string and reads back as no device.
        var change = RoundTrip(new SReturnVideoInputChangeComplete { Succeeded = true });
        Assert.Equal("", change.DeviceJson);
        // ErrorMsg was never set either, yet it also comes back as an empty string rather than
        // null.
        Assert.Equal("", change.ErrorMsg);
        Assert.Null(RtcInputSource.FromJson(change.DeviceJson));

        // Lists set to null explicitly stay null in these two messages.
        Assert.Null(RoundTrip(new SAvailableAudioSources { sources = null }).sources);
        Assert.Null(RoundTrip(new SFileBrowserResult { filenames = null }).filenames);
        // CRequestFileBrowser differs: its null filter list comes back as an empty list, so
        // readers of this message never see null here.
        Assert.Empty(RoundTrip(new CRequestFileBrowser { fileFilters = null, title = null }).fileFilters);
        // Unset connection ids come back as empty strings, not null.
        Assert.Equal("", RoundTrip(new SReportVideoStreamImage()).ConnectionId);
        Assert.Equal("", RoundTrip(new CReportVideoStreamImageProcessed()).FromConnectionId);
    }
}
