using System;
using System.IO;
using System.Linq;
using Velletra.Base.Graphics;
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
    private static readonly string Targets = Path.Combine(AppContext.BaseDirectory, "capture-targets");
    private readonly HelperSession session = new HelperSession();

    public void Dispose()
    {
        session.Dispose();
    }

    private void Connect()
    {
        session.Client.Initialize();
        session.Events.WaitFor("SocketConnected");
    }

    [Fact]
    public void CaptureAnswersOptionsAndCapturesPairedByRequest()
    {
        Connect();
        var socket = session.Client.Socket;
        socket.GetReceiveEvent<SCapturerOptionsResponseSuccess>().Event += (m, a, p) => session.Events.Add("Options", m);
        socket.GetReceiveEvent<SCapturerCaptureResponseSuccess>().Event += (m, a, p) => session.Events.Add("Captured", m);
        socket.GetReceiveEvent<SCapturerCaptureResponseFailure>().Event += (m, a, p) => session.Events.Add("Failed", m);

        session.Client.Send(new CCapturerRequestOptions { UniqueRequestIdentifier = "options-1" });
        var options = (SCapturerOptionsResponseSuccess)session.Events.WaitFor("Options")[0];
        Assert.Equal("options-1", options.UniqueRequestIdentifier);
        Assert.Equal(new[] { "desktop.png", "window.png" }, options.CaptureOptions.Select(o => o.Id));
        Assert.All(options.CaptureOptions, o => Assert.Equal(ECaptureAvailability.Available, o.Availability));
        Assert.Equal(64, options.CaptureOptions[0].Thumbnail.Resolution.x);

        session.Client.Send(new CCapturerRequestCapture { UniqueRequestIdentifier = "capture-1", Id = "window.png" });
        session.Client.Send(new CCapturerRequestCapture { UniqueRequestIdentifier = "capture-2", Id = "nothing.png" });
        var captured = (SCapturerCaptureResponseSuccess)session.Events.WaitFor("Captured")[0];
        Assert.Equal("capture-1", captured.UniqueRequestIdentifier);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Targets, "window.png")), File.ReadAllBytes(captured.WrittenFilename));
        File.Delete(captured.WrittenFilename);
        var failed = (SCapturerCaptureResponseFailure)session.Events.WaitFor("Failed")[0];
        Assert.Equal("capture-2", failed.UniqueRequestIdentifier);
        Assert.Contains("nothing.png", failed.Error.Message);
    }

    [Fact]
    public void ThumbnailsKeepProportionsAndConcurrentRequestsShareOneMessage()
    {
        var thumbnails = new FileThumbnailRequestor(session.Client);
        Connect();
        session.Client.Socket.GetReceiveEvent<SResponseFileThumbnail>().Event += (m, a, p) => session.Events.Add("Reply", m.AbsoluteFilename);
        var text = Path.GetTempFileName();
        File.WriteAllText(text, "no image here");

        var desktop = Path.Combine(Targets, "desktop.png");
        foreach (var file in new[] { desktop, desktop, Path.Combine(Targets, "window.png"), text, text + ".missing" })
            thumbnails.Request(file, image => session.Events.Add(file, image));

        var first = (Image2D)session.Events.WaitFor(desktop)[0];
        Assert.Same(first, session.Events.WaitFor(desktop)[0]);
        Assert.Equal((64, 32), (first.Resolution.x, first.Resolution.y));
        Assert.Equal(64 * 32 * 4, first.ImageData.Length);
        var window = (Image2D)session.Events.WaitFor(Path.Combine(Targets, "window.png"))[0];
        Assert.Equal((32, 64), (window.Resolution.x, window.Resolution.y));
        Assert.Null(session.Events.WaitFor(text)[0]);
        Assert.Null(session.Events.WaitFor(text + ".missing")[0]);

        session.Events.WaitFor("Reply", r => (string)r[0] == desktop);
        Assert.Throws<TimeoutException>(() => session.Events.WaitFor("Reply", r => (string)r[0] == desktop, 0.5));
        File.Delete(text);
    }

    [Fact]
    public void VoiceGivesKeywordsHeardOrEveryPhraseAndNothingWhenOff()
    {
        var phrases = Path.GetTempFileName();
        File.WriteAllLines(phrases, new[] { "please Open the door", "what a lovely day", "now close it" });
        Environment.SetEnvironmentVariable("VELLETRA_VOICE_PHRASES", phrases);
        var voice = new ClientVoiceController(session.Client);
        voice.responseAction += r => session.Events.Add("Voice", $"{r.Mode}: {r.Text}");
        Connect();

        voice.AddKeyword("open");
        voice.AddKeyword("close");
        voice.ChangeModes(VoiceMode.Keywords);
        voice.ChangeModes(VoiceMode.Off);
        voice.ChangeModes(VoiceMode.Dictation);

        var heard = Enumerable.Range(0, 5).Select(i => (string)session.Events.WaitFor("Voice")[0]);
        Assert.Equal(new[] { "Keywords: open", "Keywords: close", "Dictation: please Open the door",
            "Dictation: what a lovely day", "Dictation: now close it" }, heard);
        File.Delete(phrases);
    }
}
