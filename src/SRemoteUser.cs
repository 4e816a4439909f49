/*
 * Messages about remote users, keyed by ConnectionId. The system reports a remote user entering,
 * with its RTC mode, and leaving, with only its id. The client sends commands that change one
 * remote user's playback volume or video quality. Every class writes and reads its fields in one
 * fixed order with no tags, so both ends must share the layout.
 */
using Velletra.RtcCommon;
using Velletra.Base.Net;
using System;
using Velletra.Base.Serialization;

namespace Velletra.SystemProxy
{
    //System -> Client
    public class SRemoteUserEnter : IBinaryStreamSerializable
    {
        public string ConnectionId;
        public RtcModeEnum RtcMode;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(ConnectionId);
            writer.Write((Int32)RtcMode);
        }

        public void Read(IBinaryReader reader)
        {
            ConnectionId = reader.ReadString();
            RtcMode = (RtcModeEnum)reader.ReadInt32();
        }
    }

    public class SRemoteUserExit : IBinaryStreamSerializable
    {
        public string ConnectionId;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(ConnectionId);
        }

        public void Read(IBinaryReader reader)
        {
            ConnectionId = reader.ReadString();
        }
    }

    //Input commands
    public class CChangeRemoteVolume : IBinaryStreamSerializable
    {
        public string ConnectionId;
        public float Volume;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(ConnectionId);
            // Volume is read back with ReadSingle, so this field must stay a float to match.
            writer.Write(Volume);
        }

        public void Read(IBinaryReader reader)
        {
            ConnectionId = reader.ReadString();
            Volume = reader.ReadSingle();
        }
    }

    public class CChangeRemoteVideoQuality : IBinaryStreamSerializable
    {
        public string ConnectionId;
        public int Quality;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(ConnectionId);
            // Quality is an int and pairs with ReadInt32.
            writer.Write(Quality);
        }

        public void Read(IBinaryReader reader)
        {
            ConnectionId = reader.ReadString();
            Quality = reader.ReadInt32();
        }
    }
}
