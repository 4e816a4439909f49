/*
 * Answers capture requests that arrive on a TCP glob socket by passing them to an IProxyCapturer
 * and sending its result back on the same socket. The constructor subscribes both handlers, so
 * requests are served from construction on. Each request's UniqueRequestIdentifier is copied into
 * whichever success or failure reply the capturer's callbacks build, so the requester can match a
 * reply to its request. The source address and port of a request are not used, and every reply
 * goes out through the socket as a whole.
 */
using System.Net;

using Velletra.Base.Core;
using Velletra.Base.Data;
using Velletra.Base.Math;
using Velletra.Base.Net;
using Velletra.Base.Graphics;

using Velletra.Comm.Comm.RestApi;


namespace Velletra.SystemProxy
{
    public class CapturerFromProxy
    {
        private readonly NetGlobSocketTCP socket;
        private IProxyCapturer capturer;

        public CapturerFromProxy(IProxyCapturer capturerImpl, NetGlobSocketTCP socket)
        {
            this.capturer = capturerImpl;
            this.socket = socket;

            socket.GetReceiveEvent<CCapturerRequestOptions>().Event += Recv_RequestOptions;
            socket.GetReceiveEvent<CCapturerRequestCapture>().Event += Recv_RequestCapture;
        }

        private void Recv_RequestOptions(CCapturerRequestOptions eventdata, IPAddress sourceaddress, int sourceport)
        {
            capturer.GetCaptureOptions(
                (opsList) =>
                {
                    var e = new SCapturerOptionsResponseSuccess();
                    e.UniqueRequestIdentifier = eventdata.UniqueRequestIdentifier;
                    e.CaptureOptions = opsList;
                    socket.SendGlob(e);
                },
                (error) =>
                {
                    var e = new SCapturerOptionsResponseFailure();
                    e.UniqueRequestIdentifier = eventdata.UniqueRequestIdentifier;
                    e.Error = error;
                    socket.SendGlob(e);
                });
        }

        private void Recv_RequestCapture(CCapturerRequestCapture eventdata, IPAddress sourceaddress, int sourceport)
        {
            // The capturer gets the requested Id. On success the reply carries the name of the
            // file that was written, not the image itself.
            capturer.Capture(eventdata.Id,
                (filename) =>
                {
                    var e = new SCapturerCaptureResponseSuccess();
                    e.UniqueRequestIdentifier = eventdata.UniqueRequestIdentifier;
                    e.WrittenFilename = filename;
                    socket.SendGlob(e);
                },
                (error) =>
                {
                    var e = new SCapturerCaptureResponseFailure();
                    e.UniqueRequestIdentifier = eventdata.UniqueRequestIdentifier;
                    e.Error = error;
                    socket.SendGlob(e);
                });
        }
    }
}
