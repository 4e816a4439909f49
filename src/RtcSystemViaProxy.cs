/*
 * Implements the RTC system by forwarding each call as a message to a separate proxy process,
 * through the socket owned by SystemProxyClientCommon, and by turning the proxy's reply messages
 * back into calls on the IRtcSystemCallback given to Initialize. Receive handlers are attached
 * each time a socket connects, including after a restart, which also raises ReinitializedEvent.
 * The modes, devices and license key are kept in fields so that SendInitialize can replay them to
 * a restarted proxy. Video frames arrive as a message naming a shared-memory buffer per remote
 * connection, and the pixels are copied from that buffer into a reusable array before being
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Velletra.Base.Core;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Base.Settings;
using Velletra.RtcCommon;
using Velletra.Base.Net;
using SharedMemory;

namespace Velletra.SystemProxy
{
    public class RtcSystemViaProxy : IRtcSystemViaProxy
    {
        /// <summary>
        /// Every outgoing message goes through its Send, which holds messages in a queue while no
        /// socket is connected.
        /// </summary>
        private readonly SystemProxyClientCommon p;
        /// <summary>
        /// Set only by Initialize. The receive handlers call it without a null check, so Initialize
        /// must run before the proxy sends anything handled here.
        /// </summary>
        private IRtcSystemCallback cb;

        /// <summary>
        /// Last known settings. ChangeAudioInput, ChangeAudioOutput and ChangeVideoInput overwrite
        /// the device fields, and SendInitialize resends all of them after a proxy restart.
        /// </summary>
        private RtcModeEnum currentSendMode;
        private RtcModeEnum currentRecvMode;
        private RtcInputSource currentAudioInput;
        private RtcOutputSink currentAudioOutput;
        private RtcInputSource currentVideoInput;
        private string fmLicenseKey;
        
        /// <summary>
        /// A single Image2D reused by ProvideImageToImageVideoSource as the target of
        /// ResolveToImage2D for every image it sends.
        /// </summary>
        private Image2D imageCache;
        private int uniqueRequestId = 1;
        /// <summary>
        /// Per-connection video receive state: the id of the shared-memory buffer currently open,
        /// the open buffer itself, and the destination array that frames are copied into.
        /// </summary>
        private class VideoRecvStructure
        {
            public Guid id;
            public BufferReadWrite sb;
            public byte[] buf;
        }
        /// <summary>
        /// Keyed by remote connection id, with a null id stored under the empty string. An entry is
        /// created on the first frame and removed when that user exits or on Shutdown.
        /// </summary>
        private Dictionary<string, VideoRecvStructure> sharedBuffersPerConnection = new Dictionary<string, VideoRecvStructure>();
        /// <summary>
        /// Post-increment, so the first call returns 1, the next returns 2, and so on.
        /// </summary>
        public int NextUniqueRequestId() { return uniqueRequestId++; }

        public RtcSystemViaProxy(SystemProxyClientCommon p)
        {
            this.p = p;

            // The add accessor of SocketConnectedEvent calls the handler at once if a socket
            // already exists. Receive handlers are therefore attached whether or not the proxy
            // connected before this object was built.
            p.SocketConnectedEvent += POnSocketConnectedEvent;
            // A restart nulls the socket before raising this event, so the CInitializeRtc built
            // here is queued. It is then flushed to the new proxy before any connection handlers
            // run.
            p.ProxyRestartingEvent += () => { SendInitialize(); };
        }

        #region IRtcSystem
        /// <summary>
        /// Stores the callback and the starting settings, then sends them to the proxy. If no
        /// socket is connected yet, the message waits in the client's send queue.
        /// </summary>
        public void Initialize(IRtcSystemCallback callback, RtcModeEnum sendMode, RtcModeEnum recvMode,
            RtcInputSource initialAudioInput, RtcOutputSink initialAudioOutput, RtcInputSource initialVideoInput,
            string fmLicenseKey)
        {
            this.cb = callback;
            this.currentSendMode = sendMode;
            this.currentRecvMode = recvMode;
            this.currentAudioInput = initialAudioInput;
            this.currentAudioOutput = initialAudioOutput;
            this.currentVideoInput = initialVideoInput;
            this.fmLicenseKey = fmLicenseKey;
            SendInitialize();
        }

        private void SendInitialize()
        {
            p.Send<CInitializeRtc>(new CInitializeRtc
            {
                SendMode = currentSendMode,
                ReceiveMode = currentRecvMode,
                InitialAudioInputSource = currentAudioInput,
                InitialAudioOutputSink = currentAudioOutput,
                InitialVideoInputSource = currentVideoInput,
                FMLicenseKey = fmLicenseKey
            });
        }

        public event EventHandler ReinitializedEvent;

        /// <summary>
        /// Runs for each new socket, so handlers are attached to every socket in turn. isReconnect
        /// is true for connections that follow a proxy restart, and only then does
        /// ReinitializedEvent fire.
        /// </summary>
        private void POnSocketConnectedEvent(NetGlobSocketTCP socket, bool isReconnect)
        {
            socket.GetReceiveEvent<SDebugResult>().Event += Recv_SDebugResult;
            socket.GetReceiveEvent<SFailure>().Event += Recv_Failure;

            socket.GetReceiveEvent<SRequestRtcAuthorization>().Event += Recv_RequestRtcAuthorization;
            socket.GetReceiveEvent<SRemoteUserEnter>().Event += Recv_RemoteUserEnter;
            socket.GetReceiveEvent<SRemoteUserExit>().Event += Recv_RemoteUserExit;
            socket.GetReceiveEvent<SReturnAudioInputChangeComplete>().Event += Recv_SReturnAudioInputChangeComplete;
            socket.GetReceiveEvent<SReturnAudioOutputChangeComplete>().Event += Recv_SReturnAudioOutputChangeComplete;
            socket.GetReceiveEvent<SReturnVideoInputChangeComplete>().Event += Recv_SReturnVideoInputChangeComplete;

            socket.GetReceiveEvent<SAvailableAudioSources>().Event += Recv_SAvailableAudioSources;
            socket.GetReceiveEvent<SAvailableAudioSinks>().Event += Recv_SAvailableAudioSinks;
            socket.GetReceiveEvent<SAvailableVideoSources>().Event += Recv_SAvailableVideoSources;

            socket.GetReceiveEvent<SResponseEnableAudioSource>().Event += Recv_SResponseEnableAudioSource;
            
            socket.GetReceiveEvent<SReportVideoStreamImage>().Event += Recv_SReportVideoStreamImage;
            
            socket.GetReceiveEvent<SLocalReportInfo>().Event += Recv_SLocalReportInfo;
            socket.GetReceiveEvent<SRemoteReportInfo>().Event += Recv_SRemoteReportInfo;

            if (isReconnect)
            {
                ReinitializedEvent?.Invoke(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Reads one video frame for a remote connection. Pixels take 4 bytes each, so a 640x480
        /// frame needs 640*480*4 = 1,228,800 bytes. The proxy writes them into a shared-memory
        /// buffer named by BufferId, and this method copies them into vrs.buf before handing an
        /// Image2D over that array to the callback.
        /// </summary>
        private unsafe void Recv_SReportVideoStreamImage(SReportVideoStreamImage eventdata, IPAddress sourceaddress, int sourceport)
        {
            var w = eventdata.Resolution.x;
            var h = eventdata.Resolution.y;

            VideoRecvStructure vrs;
            if (!sharedBuffersPerConnection.TryGetValue(eventdata.ConnectionId ?? "", out vrs))
            {
                vrs = new VideoRecvStructure();
                sharedBuffersPerConnection.Add(eventdata.ConnectionId ?? "", vrs);
            }

            // A zero or negative area releases the shared buffer and clears the id, so the next
            // frame that has pixels reopens it. The callback then gets a null image.
            if (w * h <= 0)
            {
                // This connection has no image.
                vrs.sb?.Dispose();
                vrs.sb = null;
                vrs.id = Guid.Empty;
                cb.ReportVideoStreamImage(eventdata.ConnectionId, eventdata.Frame, null);
                return;
            }

            // Change in buffers since last message, ditch old and create new.
            if (vrs.sb == null || vrs.id != eventdata.BufferId)
            {
                vrs.sb?.Dispose();
                vrs.sb = null;
                vrs.id = eventdata.BufferId;
                if (w * h > 0)
                {
                    // Opens the shared-memory region under the name the proxy chose, which is the
                    // string form of the buffer id.
                    vrs.sb = new BufferReadWrite(vrs.id.ToString());
                }
            }

            // Make our destination array.
            if (vrs.buf == null || vrs.buf.Length < w * h * 4)
            {
                vrs.buf = new byte[w * h * 4];
            }

            try
            {
                // Copies only when the region is open, not closing, and large enough for the whole
                // frame. Otherwise the frame is skipped and the callback is not called for it.
                if (vrs.sb != null && !vrs.sb.ShuttingDown && vrs.sb.BufferSize >= w * h * 4)
                {
                    // Weird indirection.
                    fixed (byte* ptr = vrs.buf)
                        vrs.sb.Read(new IntPtr(ptr), w * h * 4, 0);

                    cb.ReportVideoStreamImage(eventdata.ConnectionId, eventdata.Frame, new Image2D(new Int2(w, h), vrs.buf));
                }
                else
                {
                    if (!vrs.sb.ShuttingDown)
                        DebugOutput.Warning("Image not read.");
                }
            }
            catch (Exception e)
            {
                // A read failure is logged and the frame dropped, so the exception does not leave
                // this handler.
                DebugOutput.Warning($"Exception while reading image data via shared memory: {e}");
            }
        }
        
        /// <summary>
        /// The ?? keeps any device chosen locally and only fills fields that are still null with
        /// what the proxy reports. A later SendInitialize then has values even if none were ever
        /// chosen.
        /// </summary>
        private void Recv_SLocalReportInfo(SLocalReportInfo eventdata, IPAddress sourceaddress, int sourceport)
        {
            // Self-heal the current input/output indicators.
            currentAudioInput = currentAudioInput ?? eventdata.localReport.CurrentInput;
            currentAudioOutput = currentAudioOutput ?? eventdata.localReport.CurrentOutput;
            currentVideoInput = currentVideoInput ?? eventdata.localReport.CurrentVideoInput;

            cb.ReportLocalStatus(eventdata.localReport);
        }

        private void Recv_SRemoteReportInfo(SRemoteReportInfo eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ReportRemoteStatus(eventdata.report);
        }

        private void Recv_SResponseEnableAudioSource(SResponseEnableAudioSource eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ResponseAudioSourceEnabled(eventdata.Succeeded, eventdata.JobId, eventdata.CurrentValue, eventdata.ErrorMsg);
        }

        private void Recv_SDebugResult(SDebugResult sDebugResult, IPAddress ipAddress, int i)
        {
            cb.DebugMessage(sDebugResult.debugType, sDebugResult.debugMsg);
        }

        private void Recv_Failure(SFailure eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.Failure(eventdata.failureLocation, eventdata.debugMsg);
        }

        private void Recv_RequestRtcAuthorization(SRequestRtcAuthorization eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.RequestRtcAuthorization();
        }

        private void Recv_RemoteUserEnter(SRemoteUserEnter eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ReportRemoteUserEntry(eventdata.ConnectionId, eventdata.RtcMode);
        }

        /// <summary>
        /// Reports the exit first, then drops that connection's buffer state, so a user who returns
        /// with the same id starts with a fresh entry.
        /// </summary>
        private void Recv_RemoteUserExit(SRemoteUserExit eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ReportRemoteUserExit(eventdata.ConnectionId);

            VideoRecvStructure vrs;
            if (sharedBuffersPerConnection.TryGetValue(eventdata.ConnectionId, out vrs))
            {
                vrs.buf = null;
                vrs.sb?.Dispose();
                sharedBuffersPerConnection.Remove(eventdata.ConnectionId);
            }
        }

        /// <summary>
        /// An unset device arrives as an empty string rather than null, because the message writer
        /// replaces null with an empty string. Parsing it is left to FromJson.
        /// </summary>
        private void Recv_SReturnVideoInputChangeComplete(SReturnVideoInputChangeComplete eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ResponseChangeVideoInputDevice(eventdata.Succeeded, eventdata.JobId,
                RtcInputSource.FromJson(eventdata.DeviceJson), eventdata.ErrorMsg);
        }

        private void Recv_SReturnAudioOutputChangeComplete(SReturnAudioOutputChangeComplete eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ResponseChangeAudioOutputDevice(eventdata.Succeeded, eventdata.JobId, 
                RtcOutputSink.FromJson(eventdata.DeviceJson), eventdata.ErrorMsg);
        }

        private void Recv_SReturnAudioInputChangeComplete(SReturnAudioInputChangeComplete eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ResponseChangeAudioInputDevice(eventdata.Succeeded, eventdata.JobId, 
                RtcInputSource.FromJson(eventdata.DeviceJson), eventdata.ErrorMsg);
        }

        /// <summary>
        /// A missing list becomes an empty array, so these three responses never pass null to the
        /// callback.
        /// </summary>
        private void Recv_SAvailableAudioSources(SAvailableAudioSources eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ResponseAvailableAudioInputs(eventdata.sources?.ToArray() ?? new RtcInputSource[]{});
        }

        private void Recv_SAvailableAudioSinks(SAvailableAudioSinks eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ResponseAvailableAudioOutputs(eventdata.sinks?.ToArray() ?? new RtcOutputSink[]{});
        }

        private void Recv_SAvailableVideoSources(SAvailableVideoSources eventdata, IPAddress sourceaddress, int sourceport)
        {
            cb.ResponseAvailableVideoInputs(eventdata.sources?.ToArray() ?? new RtcInputSource[]{});
        }

        /// <summary>
        /// Releases every shared buffer before telling the proxy to shut down RTC, then raises
        /// ShuttingDownEvent. It does not stop the proxy process; SystemProxyClientCommon.Shutdown
        /// does that.
        /// </summary>
        public void Shutdown()
        {
            foreach (var entry in sharedBuffersPerConnection)
            {
                entry.Value.buf = null;
                entry.Value.sb?.Dispose();
                entry.Value.sb = null;
            }
            sharedBuffersPerConnection.Clear();
            
            p.Send<CShutdownRtc>(new CShutdownRtc());
            ShuttingDownEvent?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ShuttingDownEvent;
        
        public void LocalUserEnter(string localConnectionId, string localUserId, string clientId, RtcAccessInfo rai,
            RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
            p.Send<CLocalUserEnter>(new CLocalUserEnter
            {
                LocalConnectionId = localConnectionId,
                LocalUserId = localUserId,
                ClientId = clientId,
                RtcAccessInfo = rai,
                SendPermitted = sendPermitted,
                RecvPermitted = recvPermitted
            });
        }
        
        public void UpdatePermittedModes(RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
            p.Send<CUpdatePermittedModes>(new CUpdatePermittedModes
            {
                SendPermitted = sendPermitted,
                RecvPermitted = recvPermitted
            });
        }

        public void LocalUserExit()
        {
            p.Send<CLocalUserExit>(new CLocalUserExit());
        }

        public void SetSelfMuting(bool muteSelf)
        {
            p.Send<CSetRecordingActivity>(new CSetRecordingActivity
            {
                muted = muteSelf
            });
        }

        public void SetInputGain(float gain)
        {
            p.Send<CSetInputGain>(new CSetInputGain
            {
                gain = gain
            });
        }

        public void ChangeAudioSourceEnabled(bool setEnabled, int requestId)
        {
            p.Send<CRequestEnableAudioSource>(new CRequestEnableAudioSource
            {
                enabled = setEnabled,
                jobId = requestId
            });
        }

        public void SetOutputGain(string remoteConnectionId, float gain)
        {
            p.Send<CChangeRemoteVolume>(new CChangeRemoteVolume
            {
                ConnectionId = remoteConnectionId,
                Volume = gain
            });
        }

        public void SetReceiveQuality(string remoteConnectionId, int maxQualityLevel)
        {
            p.Send<CChangeRemoteVideoQuality>(new CChangeRemoteVideoQuality
            {
                ConnectionId = remoteConnectionId,
                Quality = maxQualityLevel,
            });
        }

        // Change local audio input to specified.
        public void ChangeAudioInput(RtcInputSource input, int requestId)
        {
            DebugOutput.Info("Prox: Chang aud input to " + input);
            
            // Recorded before sending, so a proxy restart re-initializes with this device even if
            // the change was never confirmed.
            currentAudioInput = input;
            p.Send<CSetInputSource>(new CSetInputSource
            {
                InputSource = input,
                JobId = requestId
            });
        }

        public void ChangeAudioOutput(RtcOutputSink output, int requestId)
        {
            // Recorded before sending, for the same restart replay as ChangeAudioInput.
            currentAudioOutput = output;
            p.Send<CSetOutputSink>(new CSetOutputSink
            {
                OutputSink = output,
                JobId = requestId
            });
        }

        public void ChangeVideoInput(RtcInputSource input, int requestId)
        {
            // Recorded before sending, for the same restart replay.
            currentVideoInput = input;
            p.Send<CSetVideoInputSource>(new CSetVideoInputSource
            {
                InputSource = input,
                JobId = requestId,
            });
        }
        
        public void RequestAudioInputs()
        {
            p.Send<CRequestAudioSources>(new CRequestAudioSources());
        }

        public void RequestAudioOutputs()
        {
            p.Send<CRequestAudioSinks>(new CRequestAudioSinks());
        }

        public void RequestVideoInputs()
        {
            p.Send<CRequestVideoSources>(new CRequestVideoSources());
        }

        public void RequestPollStatus()
        {
        }

        /// <summary>
        /// Tells the proxy that the frame with this number from this connection has been handled.
        /// </summary>
        public void NotifyVideoStreamImageProcessed(string connectionId, int frame)
        {
            p.Send<CReportVideoStreamImageProcessed>(new CReportVideoStreamImageProcessed
            {
                FromConnectionId = connectionId,
                Frame = frame
            });
        }

        public void ProvideImageToImageVideoSource(IImage2D image)
        {
            // Create a single spot where we put the cache, so it doesn't get collecte.
            image.ResolveToImage2D(ref imageCache);
            // Sends the cached image, which ResolveToImage2D has just filled from the argument.
            p.Send<CProvideImageToImageVideoSource>(new CProvideImageToImageVideoSource
            {
                Image = imageCache
            });
        }

        /// <summary>
        /// There is no direct video path here, so GetDirectVideo returns null for every connection.
        /// </summary>
        public bool DirectVideoSupport => false;
        public IReadonlySetting<object> GetDirectVideo(string connectionId)
        {
            return null;
        }

        /// <summary>
        /// A fixed string, not read from the machine.
        /// </summary>
        public string GetDeviceId() { return "Windows"; }
        #endregion
    }
}
