/*
 * How a sample is treated for AF; Undefined, value 0, is the unset default.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// AF時にサンプルをどの種別として扱うか。
    /// </summary>
    public enum ESampleKindAs
    {
        Undefined,
        ThickGlass,
    }
}
