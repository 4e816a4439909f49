using System.Net;

using Velletra.Base.Net;
using Velletra.Base.Graphics;

using Velletra.Comm;


namespace Velletra.SystemProxy
{
    /// <summary>
    /// Serves thumbnail requests that arrive on the socket by asking the thumbnail provider and
    /// sending its image, or null, back with the requested path.
    /// </summary>
    public class FileThumbnailFromProxy
    {
        private readonly NetGlobSocketTCP socket;
        private IFileThumbnailRequestor thumbnails;

        public FileThumbnailFromProxy(IFileThumbnailRequestor thumbnailsImpl, NetGlobSocketTCP socket)
        {
            this.thumbnails = thumbnailsImpl;
            this.socket = socket;

            socket.GetReceiveEvent<CRequestFileThumbnail>().Event += Recv_RequestFileThumbnail;
        }

        private void Recv_RequestFileThumbnail(CRequestFileThumbnail eventdata, IPAddress sourceaddress, int sourceport)
        {
            // The path is echoed so the requester can hand the image to every callback waiting
            // on that file.
            thumbnails.Request(eventdata.AbsoluteFilename,
                (image) =>
                {
                    var e = new SResponseFileThumbnail();
                    e.AbsoluteFilename = eventdata.AbsoluteFilename;
                    e.Image = image;
                    socket.SendGlob(e);
                });
        }
    }
}
