/*
 * Diagnostic messages from the system: a debug result and a failure report, each two strings
 * written and read in the same order, plus an authorization request with no fields of its own.
 */
using Velletra.Base.Net;

namespace Velletra.SystemProxy
{
    public class SDebugResult : IBinaryStreamSerializable
    {
        public string debugType;
        public string debugMsg;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(debugType);
            writer.Write(debugMsg);
        }

        public void Read(IBinaryReader reader)
        {
            debugType = reader.ReadString();
            debugMsg = reader.ReadString();
        }
    }

    public class SFailure : IBinaryStreamSerializable
    {
        public string failureLocation;
        public string debugMsg;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(failureLocation);
            writer.Write(debugMsg);
        }

        public void Read(IBinaryReader reader)
        {
            failureLocation = reader.ReadString();
            debugMsg = reader.ReadString();
        }
    }

    /// <summary>
    /// Its wire form comes entirely from ZeroLengthBinaryStreamSerializable.
    /// </summary>
    public class SRequestRtcAuthorization : ZeroLengthBinaryStreamSerializable
    {
    }
}
