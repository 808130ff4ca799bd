// Stands in for the Battlehub runtime editor: namespaces the app names only in using lines.
namespace RTSL
{
    internal static class NamespaceMarker
    {
    }
}

namespace PrecisionGizmos
{
    internal static class NamespaceMarker
    {
    }
}

namespace Battlehub.RTEditor.ViewModel
{
    internal static class NamespaceMarker
    {
    }
}

namespace Battlehub.UIControls.MenuControl
{
    internal static class NamespaceMarker
    {
    }
}
