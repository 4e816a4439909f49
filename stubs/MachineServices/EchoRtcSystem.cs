// Stand-in for the vendor's WebRTC media engine and its call server, which can't be had here.
// It offers the devices listed in devices.json beside it (the VELLETRA_RTC_DEVICES setting may
// name another file), and its call server holds one other participant, "echo", who sends back
// each image given to the image video source as its video.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Velletra.Base.Graphics;
using Velletra.Base.Settings;
using Velletra.RtcCommon;

namespace Velletra.SystemProxy.Stubs
{
    public class EchoRtcSystem : IRtcSystem
    {
        private const string ECHO_CONNECTION_ID = "echo";

        private class DeviceList
        {
            public List<RtcInputSource> AudioInputs { get; set; }
            public List<RtcOutputSink> AudioOutputs { get; set; }
            public List<RtcInputSource> VideoInputs { get; set; }
        }

        private readonly DeviceList devices;
        private IRtcSystemCallback cb;
        private RtcModeEnum sendMode;
        private RtcInputSource audioInput;
        private RtcOutputSink audioOutput;
        private RtcInputSource videoInput;
        private bool muted;
        private float inputGain = 1;
        private float outputGain = 1;

        /// <summary>
        /// When the call was joined; null outside a call.
        /// </summary>
        private DateTime? enteredAt;
        private long sentBytes;
        private long receivedBytes;
        private int frame;
        private int? frameInFlight;
        private IImage2D nextImage;

        public EchoRtcSystem()
        {
            var file = Environment.GetEnvironmentVariable("VELLETRA_RTC_DEVICES") ?? Path.Combine(AppContext.BaseDirectory, "devices.json");
            devices = JsonSerializer.Deserialize<DeviceList>(File.ReadAllText(file));
        }

        public void Initialize(IRtcSystemCallback callback, RtcModeEnum sendMode, RtcModeEnum recvMode,
            RtcInputSource initialAudioInput, RtcOutputSink initialAudioOutput, RtcInputSource initialVideoInput,
            string fmLicenseKey)
        {
            cb = callback;
            this.sendMode = sendMode;
            audioInput = initialAudioInput;
            audioOutput = initialAudioOutput;
            videoInput = initialVideoInput;
            cb.DebugMessage("rtc", $"Initialized: send {sendMode}, receive {recvMode}, audio input {audioInput?.Name ?? "none"}, " +
                $"audio output {audioOutput?.Name ?? "none"}, video input {videoInput?.Name ?? "none"}");
        }

        public void Shutdown()
        {
            if (enteredAt != null)
                LeaveCall();
            ShuttingDownEvent?.Invoke(this, EventArgs.Empty);
            cb = null;
        }

        /// <summary>
        /// The call server admits only access info with a token; the echo participant is there
        /// already and sends back what the local user may send.
        /// </summary>
        public void LocalUserEnter(string localConnectionId, string localUserId, string clientId, RtcAccessInfo rai,
            RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
            if (string.IsNullOrEmpty(rai?.Token))
            {
                cb.RequestRtcAuthorization();
                return;
            }
            enteredAt = DateTime.UtcNow;
            sentBytes = 0;
            receivedBytes = 0;
            cb.ReportRemoteUserEntry(ECHO_CONNECTION_ID, sendMode & sendPermitted);
        }

        public void UpdatePermittedModes(RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
            cb.DebugMessage("rtc", $"Permitted modes set: send {sendPermitted}, receive {recvPermitted}");
        }

        public void LocalUserExit()
        {
            if (enteredAt == null)
            {
                cb.Failure(nameof(LocalUserExit), "Not in a call.");
                return;
            }
            LeaveCall();
        }

        private void LeaveCall()
        {
            enteredAt = null;
            frameInFlight = null;
            nextImage = null;
            cb.ReportRemoteUserExit(ECHO_CONNECTION_ID);
        }

        public void SetSelfMuting(bool muteSelf)
        {
            muted = muteSelf;
        }

        public void SetInputGain(float gain)
        {
            inputGain = gain;
        }

        public void SetOutputGain(string remoteConnectionId, float gain)
        {
            outputGain = gain;
        }

        public void SetReceiveQuality(string remoteConnectionId, int maxQualityLevel)
        {
            cb.DebugMessage("rtc", $"Receive quality of {remoteConnectionId} set to {maxQualityLevel}");
        }

        public void ChangeAudioSourceEnabled(bool setEnabled, int requestId)
        {
            cb.ResponseAudioSourceEnabled(true, requestId, setEnabled, null);
        }

        public void RequestAudioInputs()
        {
            cb.ResponseAvailableAudioInputs(devices.AudioInputs.ToArray());
        }

        public void RequestAudioOutputs()
        {
            cb.ResponseAvailableAudioOutputs(devices.AudioOutputs.ToArray());
        }

        public void RequestVideoInputs()
        {
            cb.ResponseAvailableVideoInputs(devices.VideoInputs.ToArray());
        }

        public void ChangeAudioInput(RtcInputSource input, int requestId)
        {
            var error = Choose(devices.AudioInputs, input, ref audioInput, "audio input");
            cb.ResponseChangeAudioInputDevice(error == null, requestId, audioInput, error);
        }

        public void ChangeAudioOutput(RtcOutputSink output, int requestId)
        {
            var error = Choose(devices.AudioOutputs, output, ref audioOutput, "audio output");
            cb.ResponseChangeAudioOutputDevice(error == null, requestId, audioOutput, error);
        }

        /// <summary>
        /// With no video input the echo participant's stream has no image.
        /// </summary>
        public void ChangeVideoInput(RtcInputSource input, int requestId)
        {
            var error = Choose(devices.VideoInputs, input, ref videoInput, "video input");
            cb.ResponseChangeVideoInputDevice(error == null, requestId, videoInput, error);
            if (error == null && videoInput == null && enteredAt != null)
                cb.ReportVideoStreamImage(ECHO_CONNECTION_ID, ++frame, null);
        }

        /// <summary>
        /// Makes the offered device of the wanted one's id current, or none for null; answers
        /// the error for a device not offered, leaving the current one.
        /// </summary>
        private static string Choose<T>(List<T> offered, T wanted, ref T current, string kind) where T : RtcDevice<T>
        {
            var found = offered.FirstOrDefault(d => d.Id == wanted?.Id);
            if (wanted != null && found == null)
                return $"No {kind} has the id '{wanted.Id}'.";
            current = found;
            return null;
        }

        public void RequestPollStatus()
        {
            if (cb == null)
                return;
            cb.ReportLocalStatus(new LocalUserReportInfo
            {
                Volume = muted ? 0 : inputGain,
                CurrentInput = audioInput,
                CurrentOutput = audioOutput,
                CurrentVideoInput = videoInput
            });
            if (enteredAt != null)
            {
                cb.ReportRemoteStatus(new RemoteUserReportInfo
                {
                    ConnectionId = ECHO_CONNECTION_ID,
                    Status = RtcConnectionStatus.Connected,
                    Volume = outputGain,
                    Method = RtcConnectionMethod.Relayed,
                    SentBytes = sentBytes,
                    ReceivedBytes = receivedBytes,
                    LiveTimeSeconds = (float)(DateTime.UtcNow - enteredAt.Value).TotalSeconds
                });
            }
        }

        /// <summary>
        /// The latest image waits while a frame is in flight, and goes out as the echo's next
        /// frame once that one is acknowledged.
        /// </summary>
        public void ProvideImageToImageVideoSource(IImage2D image)
        {
            nextImage = image;
            SendNextFrame();
        }

        public void NotifyVideoStreamImageProcessed(string connectionId, int frame)
        {
            if (connectionId == ECHO_CONNECTION_ID && frame == frameInFlight)
            {
                frameInFlight = null;
                SendNextFrame();
            }
        }

        private void SendNextFrame()
        {
            if (enteredAt == null || frameInFlight != null || nextImage == null)
                return;
            var bytes = nextImage.Resolution.x * nextImage.Resolution.y * 4;
            sentBytes += bytes;
            receivedBytes += bytes;
            frameInFlight = ++frame;
            cb.ReportVideoStreamImage(ECHO_CONNECTION_ID, frame, nextImage);
            nextImage = null;
        }

        public bool DirectVideoSupport => false;
        public IReadonlySetting<object> GetDirectVideo(string connectionId) { return null; }
        public string GetDeviceId() { return "EchoRtcSystem"; }

        /// <summary>
        /// Never raised: the stand-in lives inside the helper and is not reinitialized under its
        /// callers.
        /// </summary>
        public event EventHandler ReinitializedEvent { add { } remove { } }
        public event EventHandler ShuttingDownEvent;
    }
}
