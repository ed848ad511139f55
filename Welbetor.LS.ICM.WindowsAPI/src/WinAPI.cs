using System;

namespace Welbetor.LS.ICM.WindowsAPI
{
    /// <summary>
    /// OS のメモリ・プロセス操作
    /// </summary>
    public static partial class WinAPI
    {
        /// <summary>
        /// src から dest へ count バイトを複製する(領域が重なっていてもよい)
        /// </summary>
        public static unsafe void memmove(IntPtr dest, IntPtr src, uint count)
        {
            Buffer.MemoryCopy(src.ToPointer(), dest.ToPointer(), count, count);
        }
    }
}
