/*
 * Returns a TergetType object, chosen from a given one and an untyped indicator.
 */
namespace Welbetor.LS.ICM.Model.Primitive
{
    public interface ITargetObjectProvider<TergetType>
    {
        TergetType GetObject(TergetType type, object indicator);
    }
}
