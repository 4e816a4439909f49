// Stand-in for the desktop capturer (the machine's screens and windows), which can't be had
// here: its capture targets are the image files in a folder, capture-targets/ beside it or the
// one the VELLETRA_CAPTURE_FOLDER setting names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velletra.Comm.Comm.RestApi;

namespace Velletra.SystemProxy.Stubs
{
    public class FolderCapturer : IProxyCapturer
    {
        private readonly string folder = Environment.GetEnvironmentVariable("VELLETRA_CAPTURE_FOLDER")
            ?? Path.Combine(AppContext.BaseDirectory, "capture-targets");

        /// <summary>
        /// A file that is no image is listed as unavailable.
        /// </summary>
        public void GetCaptureOptions(Action<List<SCapturerOptionsResponseSuccess.CaptureOptionData>> onSuccess, Action<ErrorInfo> onError)
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(folder);
            }
            catch (IOException e)
            {
                onError(new ErrorInfo { Message = e.Message });
                return;
            }
            onSuccess(files.OrderBy(f => f).Select(f =>
            {
                var thumbnail = ShellThumbnails.Make(f);
                return new SCapturerOptionsResponseSuccess.CaptureOptionData
                {
                    Id = Path.GetFileName(f),
                    Thumbnail = thumbnail,
                    Availability = thumbnail != null ? ECaptureAvailability.Available : ECaptureAvailability.Unavailable
                };
            }).ToList());
        }

        /// <summary>
        /// Writes the target's image to a new file in the temp folder.
        /// </summary>
        public void Capture(string id, Action<string> onSuccess, Action<ErrorInfo> onError)
        {
            var source = Path.Combine(folder, id);
            if (!File.Exists(source))
            {
                onError(new ErrorInfo { Message = $"No capture target has the id '{id}'." });
                return;
            }
            var written = Path.Combine(Path.GetTempPath(), $"capture-{Guid.NewGuid()}{Path.GetExtension(source)}");
            File.Copy(source, written);
            onSuccess(written);
        }
    }
}
