/*
 * Message carrying one Image2D for an image-based video source; the image may be null, since Write
 * and Read use the AllowNull pair.
 */
using Velletra.Base.Graphics;
using Velletra.Base.Net;
using Velletra.Base.Serialization;

namespace Velletra.SystemProxy
{
    public class CProvideImageToImageVideoSource : IBinaryStreamSerializable
    {
        public Image2D Image;

        public void Write(IBinaryWriter writer)
        {
            writer.WriteAllowNull(Image);
        }

        public void Read(IBinaryReader reader)
        {
            Image = reader.ReadAllowNull<Image2D>();
        }
    }
}
