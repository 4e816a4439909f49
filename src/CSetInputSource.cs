/*
 * Message that sets or clears an input source for the job named by JobId. Write sends JobId as an
 * Int32, then the source through WriteAllowNull, and Read takes them back in that order.
 */
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System;

namespace Velletra.SystemProxy
{
    public class CSetInputSource : IBinaryStreamSerializable
    {
        public Int32 JobId;

        //Use a null value to deactivate the input source
        public RtcInputSource InputSource { get; set; }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(JobId);
            writer.WriteAllowNull(InputSource);
        }

        public void Read(IBinaryReader reader)
        {
            JobId = reader.ReadInt32();
            InputSource = reader.ReadAllowNull<RtcInputSource>();
        }
    }
}
