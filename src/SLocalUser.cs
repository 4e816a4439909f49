/*
 * Messages from the client about the local user. It enters with connection, user and client ids,
 * RTC access data and its permitted send and receive modes. It can later change only those
 * permitted modes, and it leaves with a message that has no fields of its own. Modes are exchanged
 * as Int32 values, so RtcModeEnum numbering must match on both ends.
 */
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System;

namespace Velletra.SystemProxy
{
    //Client -> System
    public class CLocalUserEnter : IBinaryStreamSerializable
    {
        public string LocalConnectionId;
        public string LocalUserId;
        public string ClientId;
        public RtcAccessInfo RtcAccessInfo;
        public RtcModeEnum SendPermitted;
        public RtcModeEnum RecvPermitted;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(LocalConnectionId);
            writer.Write(LocalUserId);
            writer.Write(ClientId);
            // RtcAccessInfo uses the plain Write and Read<RtcAccessInfo> pair, not the AllowNull
            // forms used for optional values elsewhere.
            writer.Write(RtcAccessInfo);
            writer.Write((Int32)SendPermitted);
            writer.Write((Int32)RecvPermitted);
        }

        public void Read(IBinaryReader reader)
        {
            LocalConnectionId = reader.ReadString();
            LocalUserId = reader.ReadString();
            ClientId = reader.ReadString();
            RtcAccessInfo = reader.Read<RtcAccessInfo>();
            SendPermitted = (RtcModeEnum)reader.ReadInt32();
            RecvPermitted = (RtcModeEnum)reader.ReadInt32();
        }
    }

    public class CUpdatePermittedModes : IBinaryStreamSerializable
    {
        /// <summary>
        /// Same two mode fields, in the same order, as at the end of CLocalUserEnter.
        /// </summary>
        public RtcModeEnum SendPermitted;
        public RtcModeEnum RecvPermitted;

        public void Write(IBinaryWriter writer)
        {
            writer.Write((Int32)SendPermitted);
            writer.Write((Int32)RecvPermitted);
        }

        public void Read(IBinaryReader reader)
        {
            SendPermitted = (RtcModeEnum)reader.ReadInt32();
            RecvPermitted = (RtcModeEnum)reader.ReadInt32();
        }
    }

    public class CLocalUserExit : ZeroLengthBinaryStreamSerializable
    {
    }
}
