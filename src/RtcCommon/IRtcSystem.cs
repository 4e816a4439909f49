/*
 * Declares the contract between a caller and a real-time media engine, and the callback through
 * which the engine answers. Most calls are requests whose results come back later through the
 * callback, not as return values. Initialize hands over the callback that later answers go to, and
 * LocalUserEnter and LocalUserExit bracket one call.
 */
using System;
using Velletra.Base.Graphics;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// A real-time media engine: one local user in one call at a time. Answers come through the
    /// callback given to Initialize.
    /// </summary>
    public interface IRtcSystem
    {
        void Initialize(IRtcSystemCallback callback, RtcModeEnum sendMode, RtcModeEnum recvMode,
            RtcInputSource initialAudioInput, RtcOutputSink initialAudioOutput, RtcInputSource initialVideoInput,
            string fmLicenseKey);
        void Shutdown();

        /// <summary>
        /// RtcModeEnum values are flags, so each permission can allow sending, receiving, both, or
        /// neither.
        /// </summary>
        void LocalUserEnter(string localConnectionId, string localUserId, string clientId, RtcAccessInfo rai,
            RtcModeEnum sendPermitted, RtcModeEnum recvPermitted);
        void UpdatePermittedModes(RtcModeEnum sendPermitted, RtcModeEnum recvPermitted);
        void LocalUserExit();

        void SetSelfMuting(bool muteSelf);
        void SetInputGain(float gain);
        /// <summary>
        /// Each requestId is echoed by the matching Response method of the callback, which lets the
        /// caller pair every answer with its request.
        /// </summary>
        void ChangeAudioSourceEnabled(bool setEnabled, int requestId);
        void SetOutputGain(string remoteConnectionId, float gain);
        void SetReceiveQuality(string remoteConnectionId, int maxQualityLevel);

        /// <summary>
        /// A null device turns that input or output off.
        /// </summary>
        void ChangeAudioInput(RtcInputSource input, int requestId);
        void ChangeAudioOutput(RtcOutputSink output, int requestId);
        void ChangeVideoInput(RtcInputSource input, int requestId);
        void RequestAudioInputs();
        void RequestAudioOutputs();
        void RequestVideoInputs();

        void RequestPollStatus();
        /// <summary>
        /// Acknowledges a frame by the connection id and frame index it was reported with in
        /// ReportVideoStreamImage.
        /// </summary>
        void NotifyVideoStreamImageProcessed(string connectionId, int frame);
        void ProvideImageToImageVideoSource(IImage2D image);

        bool DirectVideoSupport { get; }
        IReadonlySetting<object> GetDirectVideo(string connectionId);
        string GetDeviceId();

        event EventHandler ReinitializedEvent;
        event EventHandler ShuttingDownEvent;
    }

    /// <summary>
    /// An IRtcSystem that runs in the helper process.
    /// </summary>
    public interface IRtcSystemViaProxy : IRtcSystem
    {
    }

    public interface IRtcSystemCallback
    {
        void DebugMessage(string category, string message);
        void Failure(string location, string message);
        /// <summary>
        /// Raised when the engine needs usable access info, such as a token, before the local user
        /// can enter.
        /// </summary>
        void RequestRtcAuthorization();

        /// <summary>
        /// Each of these reports whether the change succeeded, the requestId it answers, the state
        /// now in effect, and an error message for a failure.
        /// </summary>
        void ResponseAudioSourceEnabled(bool changeSucceeded, int requestId, bool isEnabled, string errorMsg);
        void ResponseChangeAudioInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg);
        void ResponseChangeAudioOutputDevice(bool changeSucceeded, int requestId, RtcOutputSink activeDevice, string errorMsg);
        void ResponseChangeVideoInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg);
        void ResponseAvailableAudioInputs(RtcInputSource[] sources);
        void ResponseAvailableAudioOutputs(RtcOutputSink[] sinks);
        void ResponseAvailableVideoInputs(RtcInputSource[] sources);

        void ReportRemoteUserEntry(string remoteConnectionId, RtcModeEnum mode);
        void ReportRemoteUserExit(string remoteConnectionId);
        /// <summary>
        /// Polled reports: they answer RequestPollStatus rather than a change request.
        /// </summary>
        void ReportLocalStatus(LocalUserReportInfo localUserReport);
        void ReportRemoteStatus(RemoteUserReportInfo remoteUserReport);
        /// <summary>
        /// A null image means the stream has none.
        /// </summary>
        void ReportVideoStreamImage(string ofConnectionId, int frameIndex, IImage2D image);
    }
}
