/*
 * Carries the settings for starting the RTC session as one message: send and receive mode masks,
 * an optional starting audio input, audio output and video input, and the FMLicenseKey string.
 * Write and Read handle the fields in one fixed order with no tags. Any field added later must go
 * into both methods at the same position.
 */
using Velletra.Base.Net;
using Velletra.Comm;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Velletra.SystemProxy
{
    public class CInitializeRtc : IBinaryStreamSerializable
    {
        /// <summary>
        /// Both directions default to SendMask and ReceiveMask joined with a bitwise OR, so a fresh
        /// message asks for both mask bits in each direction.
        /// </summary>
        public RtcModeEnum SendMode { get; set; } = RtcModeEnum.SendMask | RtcModeEnum.ReceiveMask;
        public RtcModeEnum ReceiveMode { get; set; } = RtcModeEnum.SendMask | RtcModeEnum.ReceiveMask;

        public RtcInputSource InitialAudioInputSource { get; set; } = null;
        public RtcOutputSink InitialAudioOutputSink { get; set; } = null;
        public RtcInputSource InitialVideoInputSource { get; set; } = null;
        public string FMLicenseKey { get; set; } = null;

        public void Write(IBinaryWriter writer)
        {
            // Modes go on the wire as their Int32 value, so the numbers of RtcModeEnum members
            // must match on both ends.
            writer.Write((Int32)SendMode);
            writer.Write((Int32)ReceiveMode);

            writer.WriteAllowNull(InitialAudioInputSource);
            writer.WriteAllowNull(InitialAudioOutputSink);
            writer.WriteAllowNull(InitialVideoInputSource);
            writer.Write(FMLicenseKey);
        }

        public void Read(IBinaryReader reader)
        {
            SendMode = (RtcModeEnum)reader.ReadInt32();
            ReceiveMode = (RtcModeEnum)reader.ReadInt32();

            InitialAudioInputSource = reader.ReadAllowNull<RtcInputSource>();
            InitialAudioOutputSink=reader.ReadAllowNull<RtcOutputSink>();
            InitialVideoInputSource = reader.ReadAllowNull<RtcInputSource>();
            FMLicenseKey = reader.ReadString();
        }
    }

}
