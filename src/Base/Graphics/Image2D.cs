using System;
using System.Runtime.InteropServices;
using Velletra.Base.Math;
using Velletra.Base.Net;

namespace Velletra.Base.Graphics
{
    /// <summary>
    /// An image of 4 bytes a pixel, row by row.
    /// </summary>
    public interface IImage2D
    {
        Int2 Resolution { get; }

        /// <summary>
        /// Copies the pixels into cache, making it anew when it is null or of another resolution.
        /// </summary>
        void ResolveToImage2D(ref Image2D cache);
    }

    public class Image2D : IImage2D, IBinaryStreamSerializable
    {
        public Int2 Resolution { get; private set; }
        public byte[] ImageData { get; private set; }

        public Image2D()
        {
        }

        public Image2D(Int2 resolution, byte[] imageData)
        {
            Resolution = resolution;
            ImageData = imageData;
        }

        /// <summary>
        /// ImageData may be longer than the pixels (a reused buffer); the rest is not copied.
        /// </summary>
        public void ResolveToImage2D(ref Image2D cache)
        {
            Buffer.BlockCopy(ImageData, 0, Prepare(ref cache, Resolution), 0, Resolution.x * Resolution.y * 4);
        }

        /// <summary>
        /// The cache's pixels, made anew when it is null or of another resolution.
        /// </summary>
        internal static byte[] Prepare(ref Image2D cache, Int2 resolution)
        {
            if (cache == null || !cache.Resolution.Equals(resolution))
                cache = new Image2D(resolution, new byte[resolution.x * resolution.y * 4]);
            return cache.ImageData;
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Resolution);
            writer.WriteByteArray(ImageData);
        }

        public void Read(IBinaryReader reader)
        {
            Resolution = reader.Read<Int2>();
            ImageData = reader.ReadByteArray();
        }
    }

    /// <summary>
    /// An image whose pixels lie in memory that the caller owns.
    /// </summary>
    public class Image2DUnmanaged : IImage2D
    {
        public Int2 Resolution { get; }
        public IntPtr ImageDataPtr { get; }

        public Image2DUnmanaged(Int2 resolution, IntPtr imageDataPtr)
        {
            Resolution = resolution;
            ImageDataPtr = imageDataPtr;
        }

        public void ResolveToImage2D(ref Image2D cache)
        {
            Marshal.Copy(ImageDataPtr, Image2D.Prepare(ref cache, Resolution), 0, Resolution.x * Resolution.y * 4);
        }
    }
}
