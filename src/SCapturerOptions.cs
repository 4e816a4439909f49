/*
 * Request for the list of capture options and its two possible replies. The request carries only a
 * UniqueRequestIdentifier. The success reply carries a list of CaptureOptionData followed by the
 * identifier, and the failure reply carries an ErrorInfo followed by the identifier. The list goes
 * through BinaryStreamHelpers with no per-element callback, and CaptureOptionData supplies its own
 * Write and Read.
 */
using Velletra.Base.Graphics;
using Velletra.Comm.Comm.RestApi;
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System;
using System.Collections.Generic;

namespace Velletra.SystemProxy
{
    public class CCapturerRequestOptions : IBinaryStreamSerializable
    {
        public string UniqueRequestIdentifier;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(UniqueRequestIdentifier);
        }

        public void Read(IBinaryReader reader)
        {
            UniqueRequestIdentifier = reader.ReadString();
        }
    }

    public class SCapturerOptionsResponseSuccess : IBinaryStreamSerializable
    {
        public List<CaptureOptionData> CaptureOptions; //Should include .Availability property
        public string UniqueRequestIdentifier;

        public void Write(IBinaryWriter writer)
        {
            // The list comes before the identifier, and Read must keep that order.
            BinaryStreamHelpers.WriteList(CaptureOptions, writer);
            writer.Write(UniqueRequestIdentifier);
        }

        public void Read(IBinaryReader reader)
        {
            BinaryStreamHelpers.ReadList(out CaptureOptions, reader);
            UniqueRequestIdentifier = reader.ReadString();
        }

        /// <summary>
        /// One option entry, written in this order: a string Id, an optional thumbnail through the
        /// AllowNull pair, and the availability as an Int32.
        /// </summary>
        public class CaptureOptionData : IBinaryStreamSerializable
        {
            public string Id;
            public Image2D Thumbnail;
            public ECaptureAvailability Availability;

            public void Write(IBinaryWriter writer)
            {
                writer.Write(Id);
                writer.WriteAllowNull(Thumbnail);
                writer.Write((Int32)Availability);
            }

            public void Read(IBinaryReader reader)
            {
                Id = reader.ReadString();
                Thumbnail = reader.ReadAllowNull<Image2D>();
                Availability = (ECaptureAvailability)reader.ReadInt32();
            }
        }
    }

    public class SCapturerOptionsResponseFailure : IBinaryStreamSerializable
    {
        public ErrorInfo Error;
        public string UniqueRequestIdentifier;

        public void Write(IBinaryWriter writer)
        {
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
