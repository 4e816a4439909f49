// Namespaces of the larger application that the files name in their using lines; nothing of
// theirs is called here.
namespace Velletra.Base.Data
{
}

namespace Velletra.RtcCommon.Media.Video.Generation
{
}

namespace Velletra.RtcCommon.Media.Video.Processing
{
}
