using System.Collections.Generic;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// チャネルごとの Z スタック画像(キーはチャネル番号)
    /// </summary>
    public class ChannelImageStack<T> : Dictionary<int, ImageStack<T>>
    {
    }
}
