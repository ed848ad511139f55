/*
 * Resolves a value through a replaceable provider when it is read, and falls back to the type's
 * default when no provider is set.
 */
namespace Welbetor.LS.ICM.Model.Primitive
{
    /// <summary>
    /// 対象を保持せず、読むたびに TargetObjectProvider から取り出す別名。
    /// 提供元が対象を差し替えても、別名は常に今の対象を指す。
    /// </summary>
    public class AliasObject<T>
    {
        /// <summary>対象の提供元</summary>
        public ITargetObjectProvider<T> TargetObjectProvider { get; set; }

        /// <summary>今の対象(提供元が無ければ既定値)</summary>
        public T Target
        {
            // Nothing is cached: each read calls GetObject again, passing default(T) and null.
            get { return TargetObjectProvider == null ? default(T) : TargetObjectProvider.GetObject(default(T), null); }
        }
    }
}
