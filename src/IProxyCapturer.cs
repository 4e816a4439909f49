using System;
using System.Collections.Generic;
using Velletra.Comm.Comm.RestApi;

namespace Velletra.SystemProxy
{
    /// <summary>
    /// Captures the machine's screens and windows for CapturerFromProxy; each call answers
    /// through exactly one of its two actions.
    /// </summary>
    public interface IProxyCapturer
    {
        void GetCaptureOptions(Action<List<SCapturerOptionsResponseSuccess.CaptureOptionData>> onSuccess, Action<ErrorInfo> onError);
        void Capture(string id, Action<string> onSuccess, Action<ErrorInfo> onError);
    }
}
