// Stand-in for the Jotunn.Extensions and Jotunn.Configs namespaces: the plug-in names them in `using` lines
// but calls nothing in them, so each holds one empty internal class only to make the namespace exist.
namespace Jotunn.Extensions
{
    internal static class NamespaceMarker { }
}

namespace Jotunn.Configs
{
    internal static class NamespaceMarker { }
}
