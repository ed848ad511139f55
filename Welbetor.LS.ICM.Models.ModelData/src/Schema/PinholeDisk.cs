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

        /// <summary> ディスクの最低回転数[rpm](構成ファイルに無ければ 1500) </summary>
        public int? MinDiskSpeed { get; set; } = 1500;

        /// <summary> ディスクの最高回転数[rpm](構成ファイルに無ければ 5100) </summary>
        public int? MaxDiskSpeed { get; set; } = 5100;
    }
}
