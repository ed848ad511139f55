// MessageDialogVM (028) imports Welbetor.LS.ICM.LocalizeResource.Resources; this keeps that
// namespace present. It holds nothing the program reads.
namespace Welbetor.LS.ICM.LocalizeResource.Resources
{
    internal static class ResourcesNamespace
    {
    }
}
