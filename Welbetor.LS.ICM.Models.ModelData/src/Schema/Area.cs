/*
 * Holds one imaging area as a list of fields read as a row-by-row grid. It derives the grid shape
 * and its central fields from the X steps between neighbouring fields. CalcAreaRowColIndex feeds
 * GetAroundTheCenterAreaIndexes, which combines the middle row and column indexes from
 * CenterIndexes. GetAroundTheCenterField instead takes the midpoint of the fields' X and Y
 * extents. GetInstance and GetElement map the area to attributes and a Fields child element;
 * ZBottomOffset is not part of that mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影エリア。フィールドは行ごとに X の昇順で並ぶ格子として保持する。
    /// </summary>
    [Serializable]
    public class Area : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Area";

        /// <summary> フィールド一覧 </summary>
        public List<Field> Fields { get; set; } = new List<Field>();

        /// <summary> エリア固有の Z ボトム絶対位置[μm](null ならプロトコルの値を使う) </summary>
        public decimal? BottomAbs_um { get; set; }

        /// <summary> 撮影時に決まる Z のボトムオフセット(XML には保存しない) </summary>
        public ZPosition ZBottomOffset { get; set; }

        /// <summary> エリアの識別番号 </summary>
        public int UniqueID { get; set; }

        /// <summary> エリアの表示名(無ければ null) </summary>
        public string Label { get; set; }

        /// <summary>
        /// フィールドの格子の行数と列数を求める。
        /// 列数は先頭行で X が増え続ける間のフィールド数、行数はフィールド数を列数で割った値(切り捨て)。
        /// </summary>
        public void CalcAreaRowColIndex(ref int row, ref int col)
        {
            // The first X that does not increase, equal X included, ends the first row. Example: X
            // values 0, 100, 200, 0, 100, 200 stop at the fourth field, giving 3 columns and 6/3 =
            // 2 rows. With no fields, col is 1 and row is 0.
            int colindex = 1;
            for (int i = 0; i < this.Fields.Count - 1; i++)
            {
                if ((this.Fields[i + 1].X - this.Fields[i].X) <= decimal.Zero)
                {
                    break;
                }

                colindex += 1;
            }

            col = colindex;
            // Integer division, so a short last row is not counted: 7 fields in 3 columns give 2
            // rows.
            row = this.Fields.Count / col;
        }

        /// <summary>
        /// エリア中央を囲むフィールドのインデックス(0 起点)を返す。
        /// 行数・列数が奇数なら中央の 1 行(列)、偶数なら中央をはさむ 2 行(列)を取る。
        /// 例: 3x3 なら { 4 }、4x4 なら { 5, 6, 9, 10 }。
        /// </summary>
        public int[] GetAroundTheCenterAreaIndexes()
        {
            int row = 0;
            int col = 0;
            this.CalcAreaRowColIndex(ref row, ref col);
            // row is 0 only when there are no fields, so an empty area gives no indexes.
            if (row == 0)
            {
                return new int[0];
            }

            // Row-major index r*col+c. Example 4x4: rows {1,2} and columns {1,2} give 5, 6, 9 and
            // 10.
            return (from r in CenterIndexes(row)
                    from c in CenterIndexes(col)
                    select (r * col) + c).ToArray();
        }

        /// <summary>
        /// エリアの中央の位置のフィールド(フィールドの範囲の中心。フィールドが無ければ null)
        /// </summary>
        public Field GetAroundTheCenterField()
        {
            if (this.Fields.Count == 0)
            {
                return null;
            }
            // A new Field, not one from the list; only X and Y are set. Example: X from 0 to 200
            // gives 100.
            return new Field
            {
                X = (this.Fields.Min(f => f.X) + this.Fields.Max(f => f.X)) / 2,
                Y = (this.Fields.Min(f => f.Y) + this.Fields.Max(f => f.Y)) / 2,
            };
        }

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static Area GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // A missing UniqueID reads as 0, and a missing BottomAbs_um or Label reads as null.
            // Fields are read from inside the Fields wrapper element, and ZBottomOffset is not
            // read.
            return new Area
            {
                BottomAbs_um = (decimal?)element.Attribute(ns + "BottomAbs_um"),
                UniqueID = (int?)element.Attribute(ns + nameof(UniqueID)) ?? 0,
                Label = (string)element.Attribute(ns + nameof(Label)),
                Fields = element.Elements(ns + nameof(Fields)).Elements(ns + Field.Element_Name).Select(Field.GetInstance).ToList(),
            };
        }

        /// <summary>
        /// XElementを取得する(BottomAbs_um と Label は値があるときだけ書く)
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // XElement.SetAttributeValue with a null value writes no attribute, which is how null
            // BottomAbs_um and Label are left out.
            element.SetAttributeValue(ns + "BottomAbs_um", this.BottomAbs_um);
            element.SetAttributeValue(ns + nameof(UniqueID), this.UniqueID);
            element.SetAttributeValue(ns + nameof(Label), this.Label);
            element.Add(new XElement(ns + nameof(Fields), this.Fields.Select(f => f.GetElement())));
            return element;
        }

        /// <summary>
        /// フィールドも複製する
        /// </summary>
        public object Clone()
        {
            var clone = (Area)this.MemberwiseClone();
            // The field list and every field are cloned; other members are copied as
            // MemberwiseClone copies them.
            clone.Fields = this.Fields.Select(f => (Field)f.Clone()).ToList();
            return clone;
        }

        private static IEnumerable<int> CenterIndexes(int count)
        {
            // An odd count has one middle index (3 gives 1); an even count gives the two around
            // the middle (4 gives 1 and 2).
            if (count % 2 == 1)
            {
                return new[] { count / 2 };
            }

            return new[] { (count / 2) - 1, count / 2 };
        }
    }
}
