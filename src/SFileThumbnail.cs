/*
 * Request for the thumbnail of a file named by absolute path, and the reply, which repeats
 * AbsoluteFilename alongside an Image2D. The image goes through the AllowNull pair, so a reply can
 * carry the path with no image.
 */
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.Base.Graphics;

namespace Velletra.SystemProxy
{
    public class CRequestFileThumbnail : IBinaryStreamSerializable
    {
        public string AbsoluteFilename;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(AbsoluteFilename);
        }

        public void Read(IBinaryReader reader)
        {
            AbsoluteFilename = reader.ReadString();
        }
    }
    public class SResponseFileThumbnail : IBinaryStreamSerializable
    {
        public string AbsoluteFilename;
        public Image2D Image;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(AbsoluteFilename);
            writer.WriteAllowNull(Image);
        }

        public void Read(IBinaryReader reader)
        {
            AbsoluteFilename = reader.ReadString();
            Image = reader.ReadAllowNull<Image2D>();
        }
    }
}
