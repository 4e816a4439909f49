namespace Velletra.Base.Net
{
    /// <summary>
    /// A value that writes itself to a binary stream and reads itself back; Read must take the
    /// fields in the order Write emits them.
    /// </summary>
    public interface IBinaryStreamSerializable
    {
        void Write(IBinaryWriter writer);
        void Read(IBinaryReader reader);
    }

    /// <summary>
    /// Base of the messages whose type alone is the content; nothing is written or read.
    /// </summary>
    public abstract class ZeroLengthBinaryStreamSerializable : IBinaryStreamSerializable
    {
        public void Write(IBinaryWriter writer)
        {
        }

        public void Read(IBinaryReader reader)
        {
        }
    }
}
