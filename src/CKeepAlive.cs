/*
 * Message with an empty body: Write puts no bytes on the stream and Read consumes none.
 */
using Velletra.Base.Net;

namespace Velletra.SystemProxy
{
    public class CKeepAlive : IBinaryStreamSerializable
    {
        public void Write(IBinaryWriter writer)
        {
        }

        public void Read(IBinaryReader reader)
        {
        }
    }
}
