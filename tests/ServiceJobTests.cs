/*
 * Sends capture, thumbnail and voice requests from the client to the helper through HelperSession
 * and records the replies in session.Events. Each test sets any helper setting in a HelperSetting
 * scope around Connect, so the setting is in place while the client initializes and waits for the
 * socket. Replies are matched to requests by UniqueRequestIdentifier or by file name. One test
 * stops and kills the helper to check that a pending thumbnail request is answered after the
 * client reconnects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Velletra.Comm;
using Velletra.Comm.Comm.RestApi;
using Velletra.SystemProxy;
using Xunit;

/// <summary>
/// Capture, file thumbnails and voice, from the client through the helper process and its
/// stand-ins.
/// </summary>
public sealed class ServiceJobTests : IDisposable
{
    private readonly HelperSession session = new HelperSession();

    public void Dispose()
    {
        session.Dispose();
    }

    /// <summary>
    /// Later Sends rely on the socket being connected, so this waits for the SocketConnected event
    /// and not just for Initialize to return.
    /// </summary>
    private void Connect()
    {
        session.Client.Initialize();
        session.Events.WaitFor("SocketConnected");
    }

    [Fact]
    public void CaptureAnswersOptionsAndCapturesPairedByRequest()
    {
        // The helper lists the folder's files as capture options, and their ids are sorted before
        // the compare because no order is assumed.
        var targets = Directory.CreateTempSubdirectory("capture-targets").FullName;
        File.WriteAllBytes(Path.Combine(targets, "screen.png"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(targets, "window.png"), new byte[] { 4, 5, 6 });
        using (new HelperSetting("VELLETRA_CAPTURE_FOLDER", targets))
        {
            Connect();
        }
        var socket = session.Client.Socket;
        socket.GetReceiveEvent<SCapturerOptionsResponseSuccess>().Event += (m, a, p) => session.Events.Add("Options", m);
        socket.GetReceiveEvent<SCapturerCaptureResponseSuccess>().Event += (m, a, p) => session.Events.Add("Captured", m);
        socket.GetReceiveEvent<SCapturerCaptureResponseFailure>().Event += (m, a, p) => session.Events.Add("Failed", m);

        session.Client.Send(new CCapturerRequestOptions { UniqueRequestIdentifier = "options-1" });
        var options = (SCapturerOptionsResponseSuccess)session.Events.WaitFor("Options")[0];
        Assert.Equal("options-1", options.UniqueRequestIdentifier);
        Assert.Equal(new[] { "screen.png", "window.png" }, options.CaptureOptions.Select(o => o.Id).OrderBy(id => id));

        // The two captures go out back to back, and the success and the failure each carry their
        // own request identifier.
        session.Client.Send(new CCapturerRequestCapture { UniqueRequestIdentifier = "capture-1", Id = "window.png" });
        session.Client.Send(new CCapturerRequestCapture { UniqueRequestIdentifier = "capture-2", Id = "nothing.png" });
        var captured = (SCapturerCaptureResponseSuccess)session.Events.WaitFor("Captured")[0];
        Assert.Equal("capture-1", captured.UniqueRequestIdentifier);
        Assert.True(File.Exists(captured.WrittenFilename));
        // The helper writes the captured file outside the temp folder, so the test deletes it
        // itself.
        File.Delete(captured.WrittenFilename);
        var failed = (SCapturerCaptureResponseFailure)session.Events.WaitFor("Failed")[0];
        Assert.Equal("capture-2", failed.UniqueRequestIdentifier);
        Assert.Contains("nothing.png", failed.Error.Message);
        Directory.Delete(targets, true);
    }

    [Fact]
    public void ThumbnailsComeBackAndConcurrentRequestsShareOneMessage()
    {
        var thumbnails = new FileThumbnailRequestor(session.Client);
        Connect();
        session.Client.Socket.GetReceiveEvent<SResponseFileThumbnail>().Event += (m, a, p) => session.Events.Add("Reply", m.AbsoluteFilename);

        var image = Path.Combine(AppContext.BaseDirectory, "capture-targets", "desktop.png");
        var missing = image + ".missing";
        // The same image is requested twice and a missing path once, all before any reply arrives.
        foreach (var file in new[] { image, image, missing })
            thumbnails.Request(file, thumbnail => session.Events.Add(file, thumbnail));

        var first = session.Events.WaitFor(image)[0];
        Assert.NotNull(first);
        // Both callbacks for the image get the very same thumbnail object, and the missing file
        // gets null.
        Assert.Same(first, session.Events.WaitFor(image)[0]);
        Assert.Null(session.Events.WaitFor(missing)[0]);

        session.Events.WaitFor("Reply", r => (string)r[0] == image);
        // Only one SResponseFileThumbnail for the image reaches the socket within 0.5 seconds, so
        // the two requests shared one message.
        Assert.Throws<TimeoutException>(() => session.Events.WaitFor("Reply", r => (string)r[0] == image, 0.5));
    }

    [Fact]
    public void ThumbnailAwaitedWhenTheHelperDiesIsAnsweredByTheRestartedHelper()
    {
        var thumbnails = new FileThumbnailRequestor(session.Client);
        Connect();
        var image = Path.Combine(AppContext.BaseDirectory, "capture-targets", "desktop.png");
        // Exactly one helper process is serving this session's port.
        var helper = Assert.Single(HelperSession.HelperProcesses(session.HelperPort));

        // A stopped helper takes the request in but never answers it.
        Process.Start("kill", $"-STOP {helper.Id}").WaitForExit();
        thumbnails.Request(image, thumbnail => session.Events.Add("Thumbnail", thumbnail));
        helper.Kill();
        // After the kill the client reconnects, and the event's first argument is true.
        Assert.True((bool)session.Events.WaitFor("SocketConnected")[0]);
        thumbnails.Request(image, thumbnail => session.Events.Add("Thumbnail", thumbnail));

        // Both requests are answered: the one made before the kill and the one made after the
        // restart.
        Assert.NotNull(session.Events.WaitFor("Thumbnail")[0]);
        Assert.NotNull(session.Events.WaitFor("Thumbnail")[0]);
    }

    [Fact]
    public void VoiceGivesTheKeywordsAddedAndDictationTaggedWithTheirMode()
    {
        var phrases = Path.GetTempFileName();
        File.WriteAllText(phrases, "please open the door\n");
        var voice = new ClientVoiceController(session.Client);
        voice.responseAction += r => session.Events.Add("Voice", $"{r.Mode}: {r.Text}");
        using (new HelperSetting("VELLETRA_VOICE_PHRASES", phrases))
        {
            Connect();
        }

        // The keyword is added before the modes change, and the phrases file holds one line for
        // dictation.
        voice.AddKeyword("open");
        voice.ChangeModes(VoiceMode.Keywords);
        voice.ChangeModes(VoiceMode.Dictation);

        var heard = Enumerable.Range(0, 2).Select(i => (string)session.Events.WaitFor("Voice")[0]);
        // The keyword result arrives before the dictation result, and each is prefixed with its
        // mode.
        Assert.Equal(new[] { "Keywords: open", "Dictation: please open the door" }, heard);
        File.Delete(phrases);
    }
}
