/*
 * Defines the error payload sent back to a requester, carried as one string, and a two-state value
 * saying whether capture is available.
 */
using Velletra.Base.Net;

namespace Velletra.Comm.Comm.RestApi
{
    /// <summary>
    /// What went wrong, for the requester.
    /// </summary>
    public class ErrorInfo : IBinaryStreamSerializable
    {
        public string Message;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Message);
        }

        public void Read(IBinaryReader reader)
        {
            Message = reader.ReadString();
        }
    }

    public enum ECaptureAvailability
    {
        Available,
        Unavailable
    }
}
