/*
 * Holds one shared table of message types for the client-helper channel. VoiceControllerFromProxy
 * and FileThumbnailFromProxy receive C-prefixed messages and reply with S-prefixed ones. Since a
 * message is named by its position, inserting, removing or reordering an entry shifts the index of
 * every later one, and a peer that holds the old list then reads one message as another.
 */
using System;

namespace Velletra.SystemProxy
{
    /// <summary>
    /// The messages of the client-helper protocol. A message travels as its index here, so both
    /// sides must hold the same list; add new messages at the end.
    /// </summary>
    public static class SystemProxyProtocol
    {
        /// <summary>
        /// 0: the listener takes a free port and passes it to the helper.
        /// </summary>
        public const int ListenPortTCP = 0;

        /// <summary>
        /// Worked indices: CKeepAlive is 0 and CNewVideoFrame is 47, the last of the 48 C entries.
        /// SDebugResult follows at 48, and SResponseEnableImageCapture at 71 closes the 24 S
        /// entries. Grouping by prefix only helps the reader; the index alone names a message. A
        /// new C message added at the end therefore takes 72, after the S entries.
        /// </summary>
        public static readonly Type[] ProtocolNetGlobs =
        {
            typeof(CKeepAlive),
            typeof(CInitializeRtc),
            typeof(CShutdownRtc),
            typeof(CLocalUserEnter),
            typeof(CUpdatePermittedModes),
            typeof(CLocalUserExit),
            typeof(CChangeRemoteVolume),
            typeof(CChangeRemoteVideoQuality),
            typeof(CRequestAudioSources),
            typeof(CRequestAudioSinks),
            typeof(CRequestVideoSources),
            typeof(CSetInputGain),
            typeof(CSetInputSource),
            typeof(CSetOutputSink),
            typeof(CSetVideoInputSource),
            typeof(CSetRecordingActivity),
            typeof(CRequestEnableAudioSource),
            typeof(CReportVideoStreamImageProcessed),
            typeof(CProvideImageToImageVideoSource),
            typeof(CCapturerRequestOptions),
            typeof(CCapturerRequestCapture),
            typeof(CRequestFileThumbnail),
            typeof(CChangeModes),
            typeof(CAddKeyword),
            typeof(CRequestFileBrowser),
            typeof(CRtcCancelTheme),
            typeof(CRtcSetTheme),
            typeof(CRtcSetVolumeDefinitions),
            typeof(CRtcSetChatSoundEffect),
            typeof(CVolumeChange),
            typeof(CRtcRebuildUserVolume),
            typeof(CUserVolumeChange),
            typeof(CRequestEnableMic),
            typeof(CRequestAudioToNone),
            typeof(CChangeAudioInputDevice),
            typeof(CChangeAudioOutputDevice),
            typeof(CChangeVideoInputDevice),
            typeof(CRtcSetLocallyMuted),
            typeof(CRtcSetVideoSendingStatus),
            typeof(CRequestEnableImageCapture),
            typeof(CSetTargetVideoSettings),
            typeof(CSetTargetConditionalVideoSettings),
            typeof(CRequestSinkEnabled),
            typeof(CRequestAudioInputSourceSelection),
            typeof(CRequestVideoOutputsEnablement),
            typeof(CSetRemoteUserVolumeSetting),
            typeof(CSetRemoteUserMicStatus),
            typeof(CNewVideoFrame),

            typeof(SDebugResult),
            typeof(SFailure),
            typeof(SRequestRtcAuthorization),
            typeof(SRemoteUserEnter),
            typeof(SRemoteUserExit),
            typeof(SReturnAudioInputChangeComplete),
            typeof(SReturnAudioOutputChangeComplete),
            typeof(SReturnVideoInputChangeComplete),
            typeof(SAvailableAudioSources),
            typeof(SAvailableAudioSinks),
            typeof(SAvailableVideoSources),
            typeof(SResponseEnableAudioSource),
            typeof(SReportVideoStreamImage),
            typeof(SLocalReportInfo),
            typeof(SRemoteReportInfo),
            typeof(SCapturerOptionsResponseSuccess),
            typeof(SCapturerOptionsResponseFailure),
            typeof(SCapturerCaptureResponseSuccess),
            typeof(SCapturerCaptureResponseFailure),
            typeof(SResponseFileThumbnail),
            typeof(SVoiceResult),
            typeof(SFileBrowserResult),
            typeof(SResponseVideoSendingStatus),
            typeof(SResponseEnableImageCapture),
        };
    }
}
