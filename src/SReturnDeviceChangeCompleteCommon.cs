/*
 * Wire format for the proxy's replies to device-change requests: a success flag, the request's job
 * id, the device as JSON and an error text, written and read in that order.
 */
#nullable enable
using Velletra.Base.Net;

namespace Velletra.SystemProxy
{
    /// <summary>
    /// Many messages use this pattern, where the error message field is specified as empty when there's no failure. 
    /// </summary>
    public class SReturnDeviceChangeCompleteCommon : IBinaryStreamSerializable
    {
        public bool Succeeded;
        public int JobId;
        public string? DeviceJson;
        public string? ErrorMsg;
        
        public void Write(IBinaryWriter writer)
        {
            writer.Write(Succeeded);
            writer.Write(JobId);
            writer.Write(DeviceJson ?? "");
            writer.Write(ErrorMsg ?? "");
        }

        /// <summary>
        /// Must read the same types in the same order as Write. Null fields were written as empty
        /// strings, so they read back as empty strings rather than null.
        /// </summary>
        public void Read(IBinaryReader reader)
        {
            Succeeded = reader.ReadBoolean();
            JobId = reader.ReadInt32();
            DeviceJson = reader.ReadString();
            ErrorMsg = reader.ReadString();
        }
    }

    public class SReturnAudioInputChangeComplete : SReturnDeviceChangeCompleteCommon
    {
    }

    public class SReturnAudioOutputChangeComplete : SReturnDeviceChangeCompleteCommon
    {
    }

    public class SReturnVideoInputChangeComplete : SReturnDeviceChangeCompleteCommon
    {
    }
}
