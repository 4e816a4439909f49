/*
 * Message that sets or clears an output sink for the job named by JobId. Write sends JobId as an
 * Int32, then the sink through WriteAllowNull, and Read takes them back in that order.
 */
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System;

namespace Velletra.SystemProxy
{
    public class CSetOutputSink : IBinaryStreamSerializable
    {
        public Int32 JobId;

        //Use a null value to deactivate the output sink
        public RtcOutputSink OutputSink { get; set; }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(JobId);
            writer.WriteAllowNull(OutputSink);
        }

        public void Read(IBinaryReader reader)
        {
            JobId = reader.ReadInt32();
            OutputSink = reader.ReadAllowNull<RtcOutputSink>();
        }
    }

}
