/*
 * SReportVideoStreamImage carries a connection id, a buffer Guid, a resolution and a frame number
 * for an image from a video stream. CReportVideoStreamImageProcessed carries a connection id and a
 * frame number.
 */
using Velletra.Base.Math;
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System;

namespace Velletra.SystemProxy
{
    public class SReportVideoStreamImage : IBinaryStreamSerializable
    {
        public string ConnectionId;
        public Guid BufferId;
        public Int2 Resolution;
        public Int32 Frame;

        public void Write(IBinaryWriter writer)
        {
            // A null ConnectionId is sent as an empty string, so the receiver sees "" rather than
            // null.
            writer.Write(ConnectionId ?? "");
            // Guid.ToByteArray yields 16 bytes, and Read takes exactly 16 to rebuild the Guid.
            writer.Write(BufferId.ToByteArray());
            writer.Write(Resolution);
            writer.Write(Frame);
        }

        public void Read(IBinaryReader reader)
        {
            ConnectionId = reader.ReadString();
            BufferId = new Guid(reader.ReadBytes(16));
            Resolution = reader.Read<Int2>();
            Frame = reader.ReadInt32();
        }
    }

    public class CReportVideoStreamImageProcessed : IBinaryStreamSerializable
    {
        public string FromConnectionId;
        public Int32 Frame;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(FromConnectionId ?? "");
            writer.Write(Frame);
        }

        public void Read(IBinaryReader reader)
        {
            FromConnectionId = reader.ReadString();
            Frame = reader.ReadInt32();
        }
    }
}
