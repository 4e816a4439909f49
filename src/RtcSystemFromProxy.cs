/*
 * Connects messages that arrive on a TCP socket to an IRtcSystem that is created on demand. The
 * constructor subscribes one handler per message type. Each handler queues a task with
 * InsertTaskImmediate, and that task passes the message's fields to the matching IRtcSystem
 * method. Replies go through a RtcSystemCallbackViaProxy built on the same socket and scheduler,
 * which is handed to the system when it is initialized. A poll task reschedules itself after each
 * run to request status until Shutdown removes it, under a lock it shares with the poll.
 */
using System;
using System.Net;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;
using Velletra.RtcCommon;
using Velletra.RtcCommon.Media.Video.Generation;
using Velletra.RtcCommon.Media.Video.Processing;

namespace Velletra.SystemProxy
{
    public class RtcSystemFromProxy
    {
        /// <summary>
        /// Delay given to InsertTask for every poll. It is static, so all instances share it and a
        /// change affects every proxy.
        /// </summary>
        private static double reportInterval = 0.1;
        
        private readonly IScheduler scheduler;
        private readonly NetGlobSocketTCP socket;
        /// <summary>
        /// Called only inside the CInitializeRtc task, and only while rtcSystem is null: on the
        /// first initialize, or on the first one after Shutdown() has cleared the reference.
        /// </summary>
        private readonly Func<IRtcSystem> systemFactory;
        
        /// <summary>
        /// Null until the first CInitializeRtc task runs. Every handler uses ?., so messages that
        /// are handled while it is null are dropped without error.
        /// </summary>
        private IRtcSystem rtcSystem;
        private RtcSystemCallbackViaProxy rtcCallback;
        /// <summary>
        /// Handle of the next pending poll. Null means polling has stopped, and DoPollStatus checks
        /// for that under the lock before it reschedules.
        /// </summary>
        private IScheduledHandle pollingSchedulerHandle = null;

        public RtcSystemFromProxy(IScheduler scheduler, NetGlobSocketTCP socket,
	        Func<IRtcSystem> systemFactory)
        {
	        this.scheduler = scheduler;
	        this.socket = socket;
            this.systemFactory = systemFactory;

			// The subscriptions stay in place for the life of the object, including after
			// Shutdown(). Later messages still queue tasks, and those tasks do nothing while
			// rtcSystem is null.
			this.socket.GetReceiveEvent<CInitializeRtc>().Event += Recv_CInitializeRtc;
            this.socket.GetReceiveEvent<CShutdownRtc>().Event += Recv_CShutdownRtc;

            this.socket.GetReceiveEvent<CLocalUserEnter>().Event += Recv_LocalUserEnter;
            this.socket.GetReceiveEvent<CUpdatePermittedModes>().Event += Recv_UpdatePermittedModes;
            this.socket.GetReceiveEvent<CLocalUserExit>().Event += Recv_LocalUserExit;

            this.socket.GetReceiveEvent<CChangeRemoteVolume>().Event += Recv_CChangeRemoteVolume;
            this.socket.GetReceiveEvent<CChangeRemoteVideoQuality>().Event += Recv_CChangeRemoteVideoQuality;

            this.socket.GetReceiveEvent<CRequestAudioSources>().Event += Recv_CRequestAudioSources;
            this.socket.GetReceiveEvent<CRequestAudioSinks>().Event += Recv_CRequestAudioSinks;
            this.socket.GetReceiveEvent<CRequestVideoSources>().Event += Recv_CRequestVideoSources;
            this.socket.GetReceiveEvent<CSetInputGain>().Event += Recv_CSetInputGain;
            this.socket.GetReceiveEvent<CSetInputSource>().Event += Recv_CSetInputSource;
            this.socket.GetReceiveEvent<CSetOutputSink>().Event += Recv_CSetAudioSink;
            this.socket.GetReceiveEvent<CSetVideoInputSource>().Event += Recv_CSetVideoInputSource;
            this.socket.GetReceiveEvent<CSetRecordingActivity>().Event += Recv_CSetRecordingActivity;
            
            this.socket.GetReceiveEvent<CRequestEnableAudioSource>().Event += Recv_CRequestEnableAudioSource;

            this.socket.GetReceiveEvent<CReportVideoStreamImageProcessed>().Event += Recv_CReportVideoStreamImageProcessed;
            this.socket.GetReceiveEvent<CProvideImageToImageVideoSource>().Event += Recv_CProvideImageToImageVideoSource;
            
            // Built once and passed to every Initialize call, so a system made later by the
            // factory reports through the same callback.
            rtcCallback = new RtcSystemCallbackViaProxy(socket, scheduler);
            // Starts the poll chain. Each DoPollStatus run inserts the next task, so polling
            // continues until the handle is cleared.
            pollingSchedulerHandle = scheduler.InsertTask(reportInterval,
	            () => DoPollStatus(), ".ctor");
        }

        /// <summary>
        /// Stops the system and drops the reference, so a later CInitializeRtc builds a fresh
        /// instance through systemFactory. It also ends polling for good, because nothing restarts
        /// the chain.
        /// </summary>
        public void Shutdown()
        {
	        rtcSystem?.Shutdown();
	        rtcSystem = null;
	        
	        // Under the lock, a tick that is already executing either ends first, and the task it
	        // inserted is removed here, or sees the null that DoPollStatus checks.
	        lock (this)
	        {
		        scheduler.RemoveTask(pollingSchedulerHandle);
		        pollingSchedulerHandle = null;
	        }
        }
        
        /// <summary>
        /// The null check and the reinsert happen under the same lock as Shutdown, so one of two
        /// things holds. Either the removal sees the newest handle, or this tick sees null and
        /// returns without rescheduling. Polling goes on while rtcSystem is null, so status
        /// requests begin as soon as a system exists.
        /// </summary>
        private void DoPollStatus()
        {
	        lock (this)
	        {
		        if (pollingSchedulerHandle == null)
			        return;
	        
		        rtcSystem?.RequestPollStatus();
		        pollingSchedulerHandle = scheduler.InsertTask(reportInterval,
			        () => DoPollStatus(), nameof(DoPollStatus));
	        }
        }

        private void Recv_CInitializeRtc(CInitializeRtc e, IPAddress sourceaddress, int sourceport)
        {
			// The factory call and Initialize both run inside the queued task, not on the receive
			// path. If a system already exists, for example after CShutdownRtc, Initialize is
			// called again on that same instance.
			scheduler.InsertTaskImmediate(() =>
			{
				if (rtcSystem == null)
					rtcSystem = systemFactory();

				rtcSystem.Initialize(rtcCallback, e.SendMode, e.ReceiveMode, e.InitialAudioInputSource, e.InitialAudioOutputSink,
					e.InitialVideoInputSource, e.FMLicenseKey);
			}, nameof(Recv_CInitializeRtc));
        }
        
        /// <summary>
        /// Unlike Shutdown(), this keeps the reference and the poll chain. The next CInitializeRtc
        /// reuses the instance, and RequestPollStatus keeps reaching it in the meantime.
        /// </summary>
        private void Recv_CShutdownRtc(CShutdownRtc e, IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.Shutdown();
	        }, nameof(Recv_CShutdownRtc));
        }

        /// <summary>
        /// The closure captures e, and its fields are read only when the task runs.
        /// </summary>
        private void Recv_LocalUserEnter(CLocalUserEnter e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.LocalUserEnter(e.LocalConnectionId, e.LocalUserId, e.ClientId, e.RtcAccessInfo,
			        e.SendPermitted, e.RecvPermitted);
	        }, nameof(Recv_LocalUserEnter));
        }
        
        private void Recv_UpdatePermittedModes(CUpdatePermittedModes e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.UpdatePermittedModes(e.SendPermitted, e.RecvPermitted);
	        }, nameof(Recv_UpdatePermittedModes));
        }

        private void Recv_LocalUserExit(CLocalUserExit e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.LocalUserExit();
	        }, nameof(Recv_LocalUserExit));
        }

        /// <summary>
        /// The volume value is passed through with no range check here.
        /// </summary>
        private void Recv_CChangeRemoteVolume(CChangeRemoteVolume e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.SetOutputGain(e.ConnectionId, e.Volume);
	        }, nameof(Recv_CChangeRemoteVolume));
        }

        private void Recv_CChangeRemoteVideoQuality(CChangeRemoteVideoQuality e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.SetReceiveQuality(e.ConnectionId, e.Quality);
	        }, nameof(Recv_CChangeRemoteVideoQuality));
        }

        private void Recv_CRequestAudioSources(CRequestAudioSources e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.RequestAudioInputs();
	        }, nameof(Recv_CRequestAudioSources));
        }
        
        private void Recv_CRequestAudioSinks(CRequestAudioSinks e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.RequestAudioOutputs();
	        }, nameof(Recv_CRequestAudioSinks));
        }

        private void Recv_CRequestVideoSources(CRequestVideoSources e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.RequestVideoInputs();
	        }, nameof(Recv_CRequestVideoSources));
        }

        /// <summary>
        /// Gain is passed through unchanged; no validation happens in this proxy.
        /// </summary>
        private void Recv_CSetInputGain(CSetInputGain e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.SetInputGain(e.gain);
	        }, nameof(Recv_CSetInputGain));
        }

        /// <summary>
        /// JobId is forwarded as received alongside the source.
        /// </summary>
        private void Recv_CSetInputSource(CSetInputSource e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.ChangeAudioInput(e.InputSource, e.JobId);
	        }, nameof(Recv_CSetInputSource));
        }

        /// <summary>
        /// The handler name says AudioSink, but it handles CSetOutputSink and calls
        /// ChangeAudioOutput.
        /// </summary>
        private void Recv_CSetAudioSink(CSetOutputSink e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.ChangeAudioOutput(e.OutputSink, e.JobId);
	        }, nameof(Recv_CSetAudioSink));
        }
        
        private void Recv_CSetVideoInputSource(CSetVideoInputSource e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.ChangeVideoInput(e.InputSource, e.JobId);
	        }, nameof(Recv_CSetVideoInputSource));
        }

        /// <summary>
        /// A recording-activity message is mapped to SetSelfMuting, with e.muted passed as is.
        /// </summary>
        private void Recv_CSetRecordingActivity(CSetRecordingActivity e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.SetSelfMuting(e.muted);
	        }, nameof(Recv_CSetRecordingActivity));
        }

        /// <summary>
        /// The enabled flag and jobId are forwarded together in one call.
        /// </summary>
        private void Recv_CRequestEnableAudioSource(CRequestEnableAudioSource e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.ChangeAudioSourceEnabled(e.enabled, e.jobId);
	        }, nameof(Recv_CRequestEnableAudioSource));
        }
        
        /// <summary>
        /// The frame from the message is passed on together with the connection id it came from.
        /// </summary>
        private void Recv_CReportVideoStreamImageProcessed(CReportVideoStreamImageProcessed e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.NotifyVideoStreamImageProcessed(e.FromConnectionId, e.Frame);
	        }, nameof(Recv_CReportVideoStreamImageProcessed));
        }
		
        /// <summary>
        /// The image in the message goes directly to the system's image video source.
        /// </summary>
        private void Recv_CProvideImageToImageVideoSource(CProvideImageToImageVideoSource e,
			IPAddress sourceaddress, int sourceport)
        {
	        scheduler.InsertTaskImmediate(() =>
	        {
		        rtcSystem?.ProvideImageToImageVideoSource(e.Image);
	        }, nameof(Recv_CProvideImageToImageVideoSource));
        }
    }
}
