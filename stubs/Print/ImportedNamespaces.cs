// Stand-in for namespaces of the label engine that the print files import but use nothing from.
// Each holds one internal marker type so that the using directives resolve.
namespace Seagull.Data.BarTenderAsync
{
    internal static class NamespaceMarker { }
}
