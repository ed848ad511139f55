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

        /// <summary> 撮影ウェル </summary>
        public Well Well { get; set; }

        /// <summary> ウェル内のフィールドの通し番号(1 起点) </summary>
        public int FieldIndex { get; set; }

        /// <summary> ウェル内のフィールド数 </summary>
        public int FieldIndexCount { get; set; }

        /// <summary> ウェル内のエリア数 </summary>
        public int AreaIndexCount { get; set; }

        /// <summary> このフィールドに使う撮影条件(無ければ null: プロトコル全体の条件) </summary>
        public MeasurementSettingSubItem MeasurementSettingSubItem { get; set; }

        /// <summary> すべてのウェルが同じ設定(SameSettingUsingWell)を使うか </summary>
        public bool UsesSameSettingParWell { get; set; }

        /// <summary> 共通設定のウェル </summary>
        public Well SameSettingUsingWell { get; set; }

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
