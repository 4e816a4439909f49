/*
 * Message with no fields of its own; its wire form comes entirely from
 * ZeroLengthBinaryStreamSerializable.
 */
using Velletra.Base.Net;

namespace Velletra.SystemProxy
{
    public class CShutdownRtc : ZeroLengthBinaryStreamSerializable
    {
    }
}
