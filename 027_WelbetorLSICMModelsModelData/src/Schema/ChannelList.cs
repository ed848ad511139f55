using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネル一覧
    /// </summary>
    [Serializable]
    public class ChannelList : List<Channel>
    {
    }
}
