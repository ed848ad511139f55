/*
 * Holds one shutter flag and supports member-wise cloning.
 */
using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 光源シャッター設定
    /// </summary>
    [Serializable]
    public class Shutter : ICloneable
    {
        /// <summary> 撮影の合間にシャッターを閉じるかどうか </summary>
        public bool DoShutterManagement { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
