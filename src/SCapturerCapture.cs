/*
 * Request for a capture and its two possible replies. CCapturerRequestCapture sends a
 * UniqueRequestIdentifier and an Id. The success reply carries an identifier with a written
 * filename and an availability value, and the failure reply carries an ErrorInfo with the
 * identifier. Each class reads its fields in exactly the order it writes them, and that order
 * differs between classes.
 */
using Velletra.Base.Net;
using Velletra.Comm.Comm.RestApi;
using Velletra.RtcCommon;
using System;

namespace Velletra.SystemProxy
{
    public class CCapturerRequestCapture : IBinaryStreamSerializable
    {
        public string UniqueRequestIdentifier;
        public string Id;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(UniqueRequestIdentifier);
            writer.Write(Id);
        }

        public void Read(IBinaryReader reader)
        {
            UniqueRequestIdentifier = reader.ReadString();
            Id = reader.ReadString();
        }
    }

    public class SCapturerCaptureResponseSuccess : IBinaryStreamSerializable
    {
        public string UniqueRequestIdentifier;
        public string WrittenFilename;
        public ECaptureAvailability Availability;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(UniqueRequestIdentifier);
            writer.Write(WrittenFilename);
            // Availability travels as its Int32 value, so ECaptureAvailability members must keep
            // their numbers on both ends.
            writer.Write((Int32)Availability);
        }

        public void Read(IBinaryReader reader)
        {
            UniqueRequestIdentifier = reader.ReadString();
            WrittenFilename = reader.ReadString();
            Availability = (ECaptureAvailability)reader.ReadInt32();
        }
    }

    public class SCapturerCaptureResponseFailure : IBinaryStreamSerializable
    {
        public ErrorInfo Error;
        public string UniqueRequestIdentifier;

        public void Write(IBinaryWriter writer)
        {
            // Error comes before the identifier here, the reverse of the success reply, which
            // starts with the identifier.
            writer.Write(Error);
            writer.Write(UniqueRequestIdentifier);
        }

        public void Read(IBinaryReader reader)
        {
            Error = reader.Read<ErrorInfo>();
            UniqueRequestIdentifier = reader.ReadString();
        }
    }
}
