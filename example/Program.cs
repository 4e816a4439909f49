/*
 * Starts the helper process through SystemProxyClient, wraps the connection in the RTC, debug,
 * voice and thumbnail front ends, then makes a fixed series of requests and prints each reply.
 * Most steps send one request and then block in AwaitAnswer until a callback or socket handler
 * calls Answer, so the steps run strictly one after another. Two values cross from the reply side
 * to Main: the audio input list kept in PrintingCallback.AudioInputs and the capture options kept
 * in captureOptions. Each is read only after the AwaitAnswer that follows its request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Base.Scheduler;
using Velletra.Comm;
using Velletra.RtcCommon;

namespace Velletra.SystemProxy.Example
{
    /// <summary>
    /// The application's part, in short: starts the helper through the library, makes one call
    /// of each kind and prints what comes back. The first argument names a file to thumbnail.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Auto-reset: each Set releases a single WaitOne. A Set made before anyone waits stays
        /// signalled until the next wait, so a quick reply is not lost, but two Sets with no wait
        /// between them count as one.
        /// </summary>
        private static readonly AutoResetEvent answered = new AutoResetEvent(false);

        private static void Answer(string text)
        {
            Console.WriteLine(text);
            answered.Set();
        }

        private static void AwaitAnswer()
        {
            // WaitOne returns false when ten seconds pass with no Set, and the TimeoutException
            // then ends Main.
            if (!answered.WaitOne(TimeSpan.FromSeconds(10)))
                throw new TimeoutException("The helper did not answer.");
        }

        private class PrintingCallback : IRtcSystemCallback
        {
            /// <summary>
            /// Filled on the reply side by ResponseAvailableAudioInputs. Main reads it only after
            /// the AwaitAnswer that follows RequestAudioInputs, and that wait orders the write
            /// before the read.
            /// </summary>
            public RtcInputSource[] AudioInputs;

            public void DebugMessage(string category, string message)
            {
                Console.WriteLine($"Debug [{category}]: {message}");
            }

            public void Failure(string location, string message)
            {
                Console.WriteLine($"Failure in {location}: {message}");
            }

            public void RequestRtcAuthorization()
            {
                Console.WriteLine("Authorization requested");
            }

            /// <summary>
            /// Responses that only print, like this one, never signal answered, so Main does not
            /// wait on them.
            /// </summary>
            public void ResponseAudioSourceEnabled(bool changeSucceeded, int requestId, bool isEnabled, string errorMsg)
            {
                Console.WriteLine($"Audio source enabled: {isEnabled}");
            }

            public void ResponseChangeAudioInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
            {
                Answer(changeSucceeded ? $"Audio input is now {activeDevice?.Name ?? "off"}" : $"Audio input not changed: {errorMsg}");
            }

            public void ResponseChangeAudioOutputDevice(bool changeSucceeded, int requestId, RtcOutputSink activeDevice, string errorMsg)
            {
                Console.WriteLine($"Audio output is now {activeDevice?.Name ?? "off"}");
            }

            public void ResponseChangeVideoInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
            {
                Console.WriteLine($"Video input is now {activeDevice?.Name ?? "off"}");
            }

            public void ResponseAvailableAudioOutputs(RtcOutputSink[] sinks)
            {
                Console.WriteLine($"Audio outputs: {string.Join(", ", sinks.Select(d => d.Name))}");
            }

            public void ResponseAvailableVideoInputs(RtcInputSource[] sources)
            {
                Console.WriteLine($"Video inputs: {string.Join(", ", sources.Select(d => d.Name))}");
            }

            public void ReportRemoteUserEntry(string remoteConnectionId, RtcModeEnum mode)
            {
                Answer($"{remoteConnectionId} entered the call ({mode})");
            }

            public void ReportRemoteUserExit(string remoteConnectionId)
            {
                Answer($"{remoteConnectionId} left the call");
            }

            // Status reports come ten times a second, so they are not printed.
            public void ReportLocalStatus(LocalUserReportInfo localUserReport)
            {
            }

            public void ReportRemoteStatus(RemoteUserReportInfo remoteUserReport)
            {
            }

            public void ResponseAvailableAudioInputs(RtcInputSource[] sources)
            {
                AudioInputs = sources;
                Answer($"Audio inputs: {string.Join(", ", sources.Select(d => d.Name))}");
            }

            public void ReportVideoStreamImage(string ofConnectionId, int frameIndex, IImage2D image)
            {
                // With a null image the resolution parts print as nothing, giving for example
                // "Frame 3 from peer: x".
                Answer($"Frame {frameIndex} from {ofConnectionId}: {image?.Resolution.x}x{image?.Resolution.y}");
            }
        }

        public static void Main(string[] args)
        {
            var scheduler = new ThreadScheduler();
            var client = new SystemProxyClient(Path.Combine(AppContext.BaseDirectory, "SystemProxyHelper"), scheduler);
            client.SetLogPath(Path.Combine(Path.GetTempPath(), $"systemproxy-helper-{Environment.UserName}.log"));

            var callback = new PrintingCallback();
            var rtc = new RtcSystemViaProxy(client);
            var debug = new ClientDebugReceiver(client);
            debug.DebugMessageEvent += (type, msg) => Console.WriteLine($"Debug receiver [{type}]: {msg}");
            var voice = new ClientVoiceController(client);
            voice.responseAction += (result) => Console.WriteLine($"Heard ({result.Mode}): {result.Text}");
            var thumbnails = new FileThumbnailRequestor(client);

            // Set by the capture-options handler below, then read by the capture request after the
            // wait for that reply.
            List<SCapturerOptionsResponseSuccess.CaptureOptionData> captureOptions = null;
            // Runs for each socket the client connects and attaches both capturer reply handlers
            // to that socket.
            client.SocketConnectedEvent += (socket, isReconnect) =>
            {
                socket.GetReceiveEvent<SCapturerOptionsResponseSuccess>().Event += (e, address, port) =>
                {
                    captureOptions = e.CaptureOptions;
                    Answer($"Capture options: {string.Join(", ", e.CaptureOptions.Select(o => o.Id))}");
                };
                socket.GetReceiveEvent<SCapturerCaptureResponseSuccess>().Event += (e, address, port) =>
                    Answer($"Captured to {e.WrittenFilename}");
            };

            client.Initialize();
            // The combined send and receive flags, used for both mode arguments here and in
            // LocalUserEnter.
            var both = RtcModeEnum.SendMask | RtcModeEnum.ReceiveMask;
            rtc.Initialize(callback, both, both, null, null, null, null);

            rtc.RequestAudioInputs();
            AwaitAnswer();
            // Uses the first device from the list stored by ResponseAvailableAudioInputs, and tags
            // the request with a fresh id from NextUniqueRequestId.
            rtc.ChangeAudioInput(callback.AudioInputs[0], rtc.NextUniqueRequestId());
            AwaitAnswer();
            rtc.LocalUserEnter("local", "example-user", "example", new RtcAccessInfo { Channel = "example", Token = "example-token" }, both, both);
            AwaitAnswer();
            // The helper sends what it hears at once, so it is printed ahead of the answers below.
            voice.ChangeModes(VoiceMode.Dictation);
            // 320 × 240 pixels at 4 bytes each gives 307200 zeroed bytes, the length Image2D
            // expects for that resolution.
            rtc.ProvideImageToImageVideoSource(new Image2D(new Int2(320, 240), new byte[320 * 240 * 4]));
            AwaitAnswer();

            client.Send(new CCapturerRequestOptions { UniqueRequestIdentifier = "options" });
            AwaitAnswer();
            // Asks for a capture with the Id of the first option received in reply to the request
            // above.
            client.Send(new CCapturerRequestCapture { UniqueRequestIdentifier = "capture", Id = captureOptions[0].Id });
            AwaitAnswer();

            if (args.Length > 0)
            {
                // GetFullPath resolves the argument against this process's working directory
                // before the path is sent on.
                thumbnails.Request(Path.GetFullPath(args[0]), (image) =>
                    Answer(image == null ? "No thumbnail" : $"Thumbnail: {image.Resolution.x}x{image.Resolution.y}"));
                AwaitAnswer();
            }

            rtc.LocalUserExit();
            AwaitAnswer();
            // Shut down in reverse order of creation: the RTC front end first, then the client it
            // sends through, and last the scheduler the client was given.
            rtc.Shutdown();
            client.Shutdown();
            scheduler.Dispose();
        }
    }
}
