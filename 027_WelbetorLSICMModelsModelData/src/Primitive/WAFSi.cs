using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 撮影 1 フィールド分の実施情報(Well, Area, Field と、それぞれの 1 起点の通し番号)
    /// </summary>
    public class WAFSi : ICloneable
    {
        /// <summary> 撮影エリア </summary>
        public Area Area { get; set; }

        /// <summary> 撮影フィールド </summary>
        public Field Field { get; set; }

        /// <summary> ウェルの通し番号(1 起点) </summary>
        public int WellIndex { get; set; }

        /// <summary> ウェル内のエリアの通し番号(1 起点) </summary>
        public int AreaIndex { get; set; }

        /// <summary> エリア内のフィールドの通し番号(1 起点) </summary>
        public int EachFieldIndex { get; set; }

        /// <summary>
        /// 複製する。Field は複製し、Area は共有する。
        /// </summary>
        public object Clone()
        {
            var clone = (WAFSi)this.MemberwiseClone();
            clone.Field = this.Field == null ? null : (Field)this.Field.Clone();
            return clone;
        }
    }
}
