// Stand-in for the operating system shell's file thumbnails, which can't be had here: the file
// is decoded with StbImageSharp and scaled down, keeping its proportions.
using System;
using System.IO;
using StbImageSharp;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Comm;

namespace Velletra.SystemProxy.Stubs
{
    public class ShellThumbnails : IFileThumbnailRequestor
    {
        /// <summary>
        /// The longer side of a thumbnail; smaller images keep their size.
        /// </summary>
        private const int MAX_SIDE = 64;

        public void Request(string filename, Action<Image2D> reply)
        {
            reply(Make(filename));
        }

        /// <summary>
        /// Null for a file that is missing or is no image.
        /// </summary>
        public static Image2D Make(string filename)
        {
            ImageResult image;
            try
            {
                using (var stream = File.OpenRead(filename))
                {
                    image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                return null;
            }

            var scale = System.Math.Min(1.0, (double)MAX_SIDE / System.Math.Max(image.Width, image.Height));
            var w = System.Math.Max(1, (int)System.Math.Round(image.Width * scale));
            var h = System.Math.Max(1, (int)System.Math.Round(image.Height * scale));
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    var source = (y * image.Height / h * image.Width + x * image.Width / w) * 4;
                    Buffer.BlockCopy(image.Data, source, data, (y * w + x) * 4, 4);
                }
            }
            return new Image2D(new Int2(w, h), data);
        }
    }
}
