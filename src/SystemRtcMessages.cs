/*
 * Binary message types exchanged with the system proxy for RTC control. They cover themes,
 * volumes, devices and mute state, enable requests with job ids and their replies, and video
 * frames. Each class implements IBinaryStreamSerializable, with Write and Read handling the same
 * fields in the same order. A field that is added, removed or reordered must change in both
 * methods and on both ends of the connection. Device and volume definitions travel as JSON
 * strings, while enums, Int2 and Guid use the generic Write and Read<T>. Classes with a static
 * nextJobID stamp each new instance with an increasing id local to the process.
 */
using System;
using System.Collections.Generic;

using Velletra.Base.Core;
using Velletra.Base.Math;
using Velletra.Base.Net;

using Velletra.RtcCommon;
using Velletra.Comm.Comm.RestApi;
using Velletra.Base.Data;

namespace Velletra.SystemProxy
{
    /// <summary>
    /// Has no payload, so the message type alone carries the request.
    /// </summary>
    public class CRtcCancelTheme : IBinaryStreamSerializable
    {
        public void Write(IBinaryWriter writer)
        {
        }

        public void Read(IBinaryReader reader)
        {
        }
    }

    public class CRtcSetTheme : IBinaryStreamSerializable
    {
        public RtcThemeNotificationType NotificationType;
        public RtcThemeAdaptabilityMasks MaskType;

        public void Write(IBinaryWriter writer)
        {
            // Both enums go through the generic writer, and Read<T> must name the same enum types
            // in the same order to decode them.
            writer.Write(NotificationType);
            writer.Write(MaskType);
        }

        public void Read(IBinaryReader reader)
        {
            NotificationType = reader.Read<RtcThemeNotificationType>();
            MaskType = reader.Read<RtcThemeAdaptabilityMasks>();
        }
    }

    public class CRtcSetVolumeDefinitions : IBinaryStreamSerializable
    {
        public List<RtcVolumeDefinition> VolumeDefs;

        public void Write(IBinaryWriter writer)
        {
            // Each definition is written as its JSON string inside the writer's list encoding.
            // Read parses each string back with ParseJson, so the list's length and order are
            // preserved.
            writer.Write(VolumeDefs, (w, e) => w.Write(e.ToJson()));
        }

        public void Read(IBinaryReader reader)
        {
            VolumeDefs = reader.ReadList<RtcVolumeDefinition>((r) => RtcVolumeDefinition.ParseJson(r.ReadString()));
        }
    }

    public class CRtcSetChatSoundEffect : IBinaryStreamSerializable
    {
        public ChatSoundEffect SoundEffect;
        
        public void Write(IBinaryWriter writer)
        {
            writer.Write(SoundEffect);
        }

        public void Read(IBinaryReader reader)
        {
            SoundEffect = reader.Read<ChatSoundEffect>();
        }
    }

    public class CVolumeChange : IBinaryStreamSerializable
    {
        public string VolumeName;
        public float NewMasterVolume;
        
        public void Write(IBinaryWriter writer)
        {
            // Name comes first, then the volume, and Read must take them in that order.
            writer.Write(VolumeName);
            writer.Write(NewMasterVolume);
        }

        public void Read(IBinaryReader reader)
        {
            VolumeName = reader.ReadString();
            NewMasterVolume = reader.ReadSingle();
        }
    }

    public class CRtcRebuildUserVolume : IBinaryStreamSerializable
    {
        public string RemoteUserConnectionId;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(RemoteUserConnectionId);
        }

        public void Read(IBinaryReader reader)
        {
            RemoteUserConnectionId = reader.ReadString();
        }
    }

    public class CUserVolumeChange : IBinaryStreamSerializable
    {
        public string EffectName;
        public string RemoteUserConnectionId;
        
        public void Write(IBinaryWriter writer)
        {
            // Both fields are strings, so swapping the order on one side alone would not fail.
            // Each value would silently land in the other field.
            writer.Write(EffectName);
            writer.Write(RemoteUserConnectionId);
        }

        public void Read(IBinaryReader reader)
        {
            EffectName = reader.ReadString();
            RemoteUserConnectionId = reader.ReadString();
        }
    }

    public class CRequestEnableMic : IBinaryStreamSerializable
    {
        /// <summary>
        /// This counter is separate from those of the other job classes, so ids from different
        /// message types can be equal. A JobId only identifies a request within its own type.
        /// </summary>
        private static int nextJobID = 0;

        public bool enabled;
        public int jobId;

        public CRequestEnableMic()
        {
            jobId = nextJobID++;
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(enabled);
            writer.Write(jobId);
        }

        public void Read(IBinaryReader reader)
        {
            enabled = reader.ReadBoolean();
            jobId = reader.ReadInt32();
        }
    }

    public class CRequestAudioToNone : IBinaryStreamSerializable
    {
        public void Write(IBinaryWriter writer)
        {
        }

        public void Read(IBinaryReader reader)
        {
        }
    }

    /// <summary>
    /// Used by the front end to request a change to the active audio input device 
    /// </summary>
    public class CChangeAudioInputDevice : IBinaryStreamSerializable
    {
        /// <summary>
        /// Starts at 0 in each process and increments on every construction. That includes
        /// instances built on the receiving side, where Read then replaces jobId with the sender's
        /// id.
        /// </summary>
        private static int nextJobID = 0;

        public RtcInputSource device;
        public int jobId;

        public CChangeAudioInputDevice()
        {
            jobId = nextJobID++;
        }

        public void Write(IBinaryWriter writer)
        {
            // device must be non-null because ToJson is called on it directly. Read rebuilds it
            // with RtcInputSource.Parse from the same string.
            writer.Write(device.ToJson());
            writer.Write(jobId);
        }

        public void Read(IBinaryReader reader)
        {
            device = RtcInputSource.Parse(reader.ReadString());
            jobId = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Used by the front end to request a change to the active audio output device 
    /// </summary>
    public class CChangeAudioOutputDevice : IBinaryStreamSerializable
    {
        public RtcOutputSink device;
        /// <summary>
        /// This class assigns no id on construction, so jobId is 0 unless the sender sets it.
        /// </summary>
        public int jobId;

        public void Write(IBinaryWriter writer)
        {
            // As with the input-device request, device must be non-null. It is rebuilt on the
            // other side with RtcOutputSink.Parse.
            writer.Write(device.ToJson());
            writer.Write(jobId);
        }

        public void Read(IBinaryReader reader)
        {
            device = RtcOutputSink.Parse(reader.ReadString());
            jobId = reader.ReadInt32();
        }
    }

    public class CChangeVideoInputDevice : IBinaryStreamSerializable
    {
        private static int nextJobID = 0;

        public RtcInputSource device;
        public int jobId;

        public CChangeVideoInputDevice()
        {
            jobId = nextJobID++;
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(device.ToJson());
            writer.Write(jobId);
        }

        public void Read(IBinaryReader reader)
        {
            device = RtcInputSource.Parse(reader.ReadString());
            jobId = reader.ReadInt32();
        }
    }

    public class CRtcSetLocallyMuted : IBinaryStreamSerializable
    {
        public bool IsMuted;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(IsMuted);
        }

        public void Read(IBinaryReader reader)
        {
            IsMuted = reader.ReadBoolean();
        }
    }

    public class CRtcSetVideoSendingStatus : IBinaryStreamSerializable
    {
        public bool shouldBeSending;
        /// <summary>
        /// Also not assigned automatically: it is 0 unless the sender sets it.
        /// </summary>
        public int jobId;
        
        public void Write(IBinaryWriter writer)
        {
            writer.Write(shouldBeSending);
            writer.Write(jobId);
        }

        public void Read(IBinaryReader reader)
        {
            shouldBeSending = reader.ReadBoolean();
            jobId = reader.ReadInt32();
        }
    }

    /// <summary>
    /// The fields go in the order Succeeded, JobId, ErrorMsg, CurrentValue. This matches
    /// SResponseEnableAudioSource and SResponseEnableImageCapture.
    /// </summary>
    public class SResponseVideoSendingStatus : IBinaryStreamSerializable
    {
        public bool Succeeded;
        public int JobId;
        public string ErrorMsg;
        public bool CurrentValue;
        
        public void Write(IBinaryWriter writer)
        {
            writer.Write(Succeeded);
            writer.Write(JobId);
            // ErrorMsg is passed to the writer as it is, with no substitution for null.
            writer.Write(ErrorMsg);
            writer.Write(CurrentValue);
        }

        public void Read(IBinaryReader reader)
        {
            Succeeded = reader.ReadBoolean();
            JobId = reader.ReadInt32();
            ErrorMsg = reader.ReadString();
            CurrentValue = reader.ReadBoolean();
        }
    }

    public class CRequestEnableImageCapture : IBinaryStreamSerializable
    {
        private static int nextJobID = 0;
        
        public bool enabled;
        public int jobId;

        public CRequestEnableImageCapture()
        {
            jobId = nextJobID++;
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(enabled);
            writer.Write(jobId);
        }

        public void Read(IBinaryReader reader)
        {
            enabled = reader.ReadBoolean();
            jobId = reader.ReadInt32();
        }
    }

    public class SResponseEnableImageCapture : IBinaryStreamSerializable
    {
        public bool Succeeded;
        public int JobId;
        public string ErrorMsg;
        public bool CurrentValue;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Succeeded);
            writer.Write(JobId);
            writer.Write(ErrorMsg);
            writer.Write(CurrentValue);
        }

        public void Read(IBinaryReader reader)
        {
            Succeeded = reader.ReadBoolean();
            JobId = reader.ReadInt32();
            ErrorMsg = reader.ReadString();
            CurrentValue = reader.ReadBoolean();
        }
    }

    public class CSetTargetVideoSettings : IBinaryStreamSerializable
    {
        public uint TargetVideoFramerate;
        public Int2 NativeDesiredVideoResolution;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(TargetVideoFramerate);
            writer.Write(NativeDesiredVideoResolution);
        }

        public void Read(IBinaryReader reader)
        {
            // The field is unsigned, so it is read back with ReadUInt32 rather than ReadInt32.
            TargetVideoFramerate = reader.ReadUInt32();
            NativeDesiredVideoResolution = reader.Read<Int2>();
        }
    }

    public class CSetTargetConditionalVideoSettings : IBinaryStreamSerializable
    {
        public List<RtcVideoQualityPriority> TargetVideoSettings;
        
        public void Write(IBinaryWriter writer)
        {
            // Uses the list overload with no per-element callback, unlike
            // CRtcSetVolumeDefinitions. RtcVideoQualityPriority must therefore be a type the
            // writer and ReadList can encode directly.
            writer.Write(TargetVideoSettings);
        }

        public void Read(IBinaryReader reader)
        {
            TargetVideoSettings = reader.ReadList<RtcVideoQualityPriority>();
        }
    }

    public class CRequestSinkEnabled : IBinaryStreamSerializable
    {
        public bool SinkEnabled;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(SinkEnabled);
        }

        public void Read(IBinaryReader reader)
        {
            SinkEnabled = reader.ReadBoolean();
        }
    }

    public class CRequestAudioInputSourceSelection : IBinaryStreamSerializable
    {
        public bool UseProcessSource;
        public int SelectedProcessId;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(UseProcessSource);
            // The process id is always sent, even when UseProcessSource is false.
            writer.Write(SelectedProcessId);
        }

        public void Read(IBinaryReader reader)
        {
            UseProcessSource = reader.ReadBoolean();
            SelectedProcessId = reader.ReadInt32();
        }
    }

    public class CRequestVideoOutputsEnablement : IBinaryStreamSerializable
    {
        public bool SelfOutputEnabled;
        public List<string> ConnectionIdsToEnable;
        public bool UseIndividualControl;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(SelfOutputEnabled);
            writer.Write(ConnectionIdsToEnable);
            // The bool follows the list, so ReadList must consume exactly what the list write
            // produced for UseIndividualControl to line up.
            writer.Write(UseIndividualControl);
        }

        public void Read(IBinaryReader reader)
        {
            SelfOutputEnabled = reader.ReadBoolean();
            ConnectionIdsToEnable = reader.ReadList<string>();
            UseIndividualControl = reader.ReadBoolean();
        }
    }

    public class CSetRemoteUserVolumeSetting : IBinaryStreamSerializable
    {
        public string RemoteConnectionId;
        public float SettingAsDb;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(RemoteConnectionId);
            writer.Write(SettingAsDb);
        }

        public void Read(IBinaryReader reader)
        {
            RemoteConnectionId = reader.ReadString();
            SettingAsDb = reader.ReadSingle();
        }
    }

    public class CSetRemoteUserMicStatus : IBinaryStreamSerializable
    {
        public bool UserMuted;
        public string ConnectionId;

        public void Write(IBinaryWriter writer)
        {
            // The bool goes before the string here, which is the reverse of the field order in
            // CSetRemoteUserVolumeSetting.
            writer.Write(UserMuted);
            writer.Write(ConnectionId);
        }

        public void Read(IBinaryReader reader)
        {
            UserMuted = reader.ReadBoolean();
            ConnectionId = reader.ReadString();
        }
    }

    /// <summary>
    /// Unlike SReportVideoStreamImage, which only names a shared buffer, this message carries both
    /// a BufferId and the pixel bytes inline in image, along with the size and a timestamp.
    /// </summary>
    public class CNewVideoFrame : IBinaryStreamSerializable
    {
        public int w;
        public int h;
        public long timestamp;
        public Guid BufferId;
        public byte[] image;
        public string targetConnection;

        public void Write(IBinaryWriter writer)
        {
            // targetConnection is written first even though it is declared last. A null value goes
            // out as "", so Read yields an empty string rather than null.
            writer.Write(targetConnection ?? "");
            writer.Write(w);
            writer.Write(h);
            writer.Write(timestamp);
            writer.Write(BufferId);
            // The image uses the dedicated byte-array pair, WriteByteArray and ReadByteArray,
            // rather than the generic Write, and it is the last field on the wire.
            writer.WriteByteArray(image);
        }

        public void Read(IBinaryReader reader)
        {
            targetConnection = reader.ReadString();
            w = reader.ReadInt32();
            h = reader.ReadInt32();
            timestamp = reader.ReadInt64();
            BufferId = reader.Read<Guid>();
            image = reader.ReadByteArray();
        }
    }
}
