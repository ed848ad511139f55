using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ピンホールディスク
    /// </summary>
    [Serializable]
    public class PinholeDisk
    {
        /// <summary> 名前 </summary>
        public string Name { get; set; }

        /// <summary> ディスク切替機構での位置番号(1～) </summary>
        public int PositionNumber { get; set; }
    }
}
