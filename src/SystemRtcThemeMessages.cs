using Velletra.Base.Core;
using Velletra.Base.Math;
using Velletra.Base.Net;

using Velletra.RtcCommon;
using Velletra.Comm.Comm.RestApi;
using Velletra.Base.Data;

namespace Velletra.SystemProxy
{
}
