using System;
using Velletra.Base.Graphics;

namespace Velletra.Comm
{
    public interface IFileThumbnailRequestor
    {
        /// <summary>
        /// Replies with a thumbnail of the file, or null where there is none.
        /// </summary>
        void Request(string filename, Action<Image2D> reply);
    }
}
