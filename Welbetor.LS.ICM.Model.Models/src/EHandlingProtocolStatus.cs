/*
 * Three handling protocol kinds, numbered 0 to 2 in declaration order.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// ハンドリング(試料の出し入れ)のプロトコルの種類
    /// </summary>
    public enum EHandlingProtocolStatus
    {
        CQ,
        SS,
        Active,
    }
}
