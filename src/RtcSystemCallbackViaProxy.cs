/*
 * Implements IRtcSystemCallback by turning callbacks into messages sent over the proxy TCP socket.
 * Each callback that does anything queues a task on the scheduler, so the send and the
 * shared-buffer bookkeeping happen when that task runs, not on the calling thread. The
 * per-connection buffer map is touched only inside those tasks. Video frames are not sent inline:
 * ReportVideoStreamImage copies the pixels into a named shared-memory buffer per remote connection
 * and sends only the buffer id and the resolution, and ReportRemoteUserExit disposes that
 * connection's buffer. While the socket is null, every send is skipped.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Velletra.Base.Core;
using Velletra.Base.Math;
using Velletra.Base.Net;
using Velletra.Base.Graphics;
using Velletra.Base.Scheduler;

using Velletra.RtcCommon;

using SharedMemory;


namespace Velletra.SystemProxy
{
    public class RtcSystemCallbackViaProxy : IRtcSystemCallback
    {
        /// <summary>
        /// Assigned only in the constructor. If it is null, the null checks below drop every
        /// message without raising an error.
        /// </summary>
        private NetGlobSocketTCP proxySocket;
        private readonly IScheduler scheduler;

        /// <summary>
        /// Keyed by remote connection id, and a null id is stored under the empty string. Each
        /// entry holds the shared-memory buffer last written for that connection and the Guid sent
        /// as its BufferId. The Guid's string form is also the name the buffer was created under.
        /// </summary>
        private Dictionary<string, VideoSendStructure> sharedBuffersPerConnection = new Dictionary<string, VideoSendStructure>();
        private class VideoSendStructure
        {
            /// <summary>
            /// Regenerated whenever the buffer is reallocated. It stays Guid.Empty for a new entry
            /// until the first non-null frame arrives.
            /// </summary>
            public Guid id;
            public BufferReadWrite sb;
        }


        public RtcSystemCallbackViaProxy(NetGlobSocketTCP proxySocket, IScheduler scheduler)
        {
            this.proxySocket = proxySocket;
            this.scheduler = scheduler;
        }

        public void DebugMessage(string category, string message)
        {
            // The last argument is the task's label, and each method passes its own name.
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SDebugResult()
                {
                    debugType = category,
                    debugMsg = message,
                });
            }, "DebugMessage");
        }

        public void Failure(string location, string message)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SFailure()
                {
                    failureLocation = location,
                    debugMsg = message,
                });
            }, "Failure");
        }

        public void RequestRtcAuthorization()
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SRequestRtcAuthorization()
                {
                });
            }, "RequestRtcAuthorization");
        }

        public void ResponseAudioSourceEnabled(bool changeSucceeded, int requestId, bool isEnabled, string errorMsg)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SResponseEnableAudioSource()
                {
                    CurrentValue = isEnabled,
                    ErrorMsg = errorMsg,
                    JobId = requestId,
                    Succeeded = changeSucceeded
                });
            }, "ResponseAudioSourceEnabled");
        }

        public void ResponseChangeAudioInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                // A null device gives a null DeviceJson, and the message is sent anyway.
                proxySocket?.SendGlob(new SReturnAudioInputChangeComplete()
                {
                    DeviceJson = activeDevice?.ToJson(),
                    ErrorMsg = errorMsg,
                    JobId = requestId,
                    Succeeded = changeSucceeded
                });
            }, "ResponseChangeAudioInputDevice");
        }

        public void ResponseChangeAudioOutputDevice(bool changeSucceeded, int requestId, RtcOutputSink activeDevice, string errorMsg)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SReturnAudioOutputChangeComplete()
                {
                    DeviceJson = activeDevice?.ToJson(),
                    ErrorMsg = errorMsg,
                    JobId = requestId,
                    Succeeded = changeSucceeded
                });
            }, "ResponseChangeAudioOutputDevice");
        }

        public void ResponseChangeVideoInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SReturnVideoInputChangeComplete()
                {
                    DeviceJson = activeDevice?.ToJson(),
                    ErrorMsg = errorMsg,
                    JobId = requestId,
                    Succeeded = changeSucceeded
                });
            }, "ResponseChangeVideoInputDevice");
        }

        public void ResponseAvailableAudioInputs(RtcInputSource[] sources)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                // The field is copied to a local, so the reference that is null-checked is the
                // same one used to send.
                var p = proxySocket;
                if (p == null)
                {
                    return;
                }

                p.SendGlob(new SAvailableAudioSources()
                {
                    sources = sources?.ToList()
                });
            }, "ResponseAvailableAudioInputs");
        }

        public void ResponseAvailableAudioOutputs(RtcOutputSink[] sinks)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                var p = proxySocket;
                if (p == null)
                {
                    return;
                }

                p.SendGlob(new SAvailableAudioSinks()
                {
                    sinks = sinks?.ToList()
                });
            }, "ResponseAvailableAudioOutputs");
        }

        public void ResponseAvailableVideoInputs(RtcInputSource[] sources)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                var p = proxySocket;
                if (p == null)
                {
                    return;
                }

                p.SendGlob(new SAvailableVideoSources()
                {
                    sources = sources?.ToList()
                });
            }, "ResponseAvailableVideoInputs");
        }

        public void ReportRemoteUserEntry(string remoteConnectionId, RtcModeEnum mode)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SRemoteUserEnter()
                {
                    ConnectionId = remoteConnectionId,
                    RtcMode = mode
                });
            }, "ReportRemoteUserEntry");
        }

        public void ReportRemoteUserExit(string remoteConnectionId)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SRemoteUserExit()
                {
                    ConnectionId = remoteConnectionId
                });

                // The exit message is sent first. The connection's buffer is then disposed and its
                // entry removed, so a later frame for the same id starts over with a new buffer
                // and a new Guid.
                if (sharedBuffersPerConnection.TryGetValue(remoteConnectionId, out var shared))
                {
                    shared.sb?.Dispose();
                    shared.sb = null;
                    sharedBuffersPerConnection.Remove(remoteConnectionId);
                }

            }, "ReportRemoteUserExit");
        }

        public void ReportLocalStatus(LocalUserReportInfo localUserReport)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SLocalReportInfo()
                {
                    localReport = localUserReport,
                });
            }, "ReportLocalStatus");
        }

        public void ReportRemoteStatus(RemoteUserReportInfo remoteUserReport)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                proxySocket?.SendGlob(new SRemoteReportInfo()
                {
                    report = remoteUserReport,
                });
            }, "ReportRemoteStatus");
        }

        public void ReportVideoStreamImage(string ofConnectionId, int frameIndex, IImage2D image)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                // Dictionary rejects null keys, so a null id is looked up and stored as "". The
                // message still carries the original null ConnectionId.
                if (!sharedBuffersPerConnection.TryGetValue(ofConnectionId ?? "", out var shared))
                {
                    shared = new VideoSendStructure();
                    sharedBuffersPerConnection.Add(ofConnectionId ?? "", shared);
                }

                // A null image releases the buffer but keeps the map entry. The frame is reported
                // with resolution 0x0 and Guid.Empty, so the message names no buffer.
                if (image == null)
                {
                    shared.sb?.Dispose();
                    shared.sb = null;
                    proxySocket?.SendGlob(new SReportVideoStreamImage()
                    {
                        ConnectionId = ofConnectionId,
                        Frame = frameIndex,
                        Resolution = new Int2(0, 0),
                        BufferId = Guid.Empty,
                    });
                    return;
                }

                var w = image.Resolution.x;
                var h = image.Resolution.y;
                // Sized at four bytes per pixel. For example, 1280x720 gives 1280*720*4 =
                // 3,686,400 bytes.
                var size = w * h * 4;
                // A new Guid and buffer are made on the first frame and whenever the byte count
                // changes. Going from 640x480 (1,228,800 bytes) to 1280x720 therefore yields a new
                // BufferId. Only the byte count is compared, so 640x480 and 480x640 share one
                // buffer and one id.
                if (shared.sb == null || shared.sb.BufferSize != size)
                {
                    shared.id = Guid.NewGuid();
                    shared.sb?.Dispose();
                    shared.sb = null;
                    // With a size of zero no buffer is created and no pixels are written. The
                    // frame message below is still sent with the fresh Guid.
                    if (size > 0)
                    {
                        shared.sb = new BufferReadWrite(shared.id.ToString(), size);
                    }
                }

                if (shared.sb != null)
                {
                    // Only two image types are copied, both at offset 0: Image2D from its managed
                    // byte array, and Image2DUnmanaged from its pointer for size bytes. Any other
                    // IImage2D leaves the buffer's previous contents in place.
                    if (image is Image2D img)
                    {
                        shared.sb.Write(img.ImageData, 0);
                    }
                    else if (image is Image2DUnmanaged imgu)
                    {
                        shared.sb.Write(imgu.ImageDataPtr, size, 0);
                    }
                }

                // The pixels travel only through shared memory. This message carries just the
                // frame index, the resolution and the buffer id needed to read them.
                proxySocket?.SendGlob(new SReportVideoStreamImage()
                {
                    ConnectionId = ofConnectionId,
                    Frame = frameIndex,
                    Resolution = new Int2(w, h),
                    BufferId = shared.id
                });

            }, "ReportVideoStreamImage");
        }

        public void ReportStreamStoppedExternally()
        {
          
        }
    }
}
