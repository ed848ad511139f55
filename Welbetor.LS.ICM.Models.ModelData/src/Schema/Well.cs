/*
 * Describes one well of a sample container: its 1-based number and grid position, flags for
 * imaging and analysis, an optional center coordinate and the imaging areas with their fields.
 * Fields are numbered through the whole well in area order starting at 1, and
 * GetAreaFromFieldIndexOnWell and GetSerialFieldIndexesOnArea convert between that serial number
 * and an area. GetElement and GetInstance round-trip the well through XML. Clone and
 * CopyCommonItem give the copy its own area list of cloned areas and its own cloned center.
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
    /// 試料容器のウェル(番号、行・列の位置と撮影エリア)
    /// </summary>
    [Serializable]
    public class Well : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Well";

        /// <summary> ウェル番号(1 起点) </summary>
        public int Number { get; set; }

        /// <summary> 行(1 起点) </summary>
        public int Row { get; set; }

        /// <summary> 列(1 起点) </summary>
        public int Column { get; set; }

        /// <summary> 撮影対象かどうか </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary> 試料容器上で使えない(無視する)ウェルかどうか </summary>
        public bool IsIgnore { get; set; }

        /// <summary> 撮影エリア一覧 </summary>
        public List<Area> Areas { get; set; } = new List<Area>();

        /// <summary> ウェル中心の座標[mm](決まっていなければ null) </summary>
        public Coord CenterCoord { get; set; }

        /// <summary> ウェルの識別番号 </summary>
        public int UniqueID { get; set; }

        /// <summary> 解析するか </summary>
        public bool IsAnalysis { get; set; }

        /// <summary> ウェルの一覧の中の位置(0 始まり、番号 - 1) </summary>
        public int ArrayIndex => this.Number - 1;

        /// <summary> 全エリアのフィールド数の合計 </summary>
        public int GetFieldsTotalCount()
        {
            return this.Areas.Sum(area => area.Fields.Count);
        }

        /// <summary>
        /// ウェルの中の通しのフィールド番号(1 始まり、エリアの順に数える)のあるエリア(無ければ null)。
        /// 例: フィールドが 2 つと 3 つのエリアなら、フィールド 4 は 2 つ目のエリア。
        /// </summary>
        public Area GetAreaFromFieldIndexOnWell(int fieldIndex)
        {
            int first = 1;
            foreach (Area area in this.Areas)
            {
                // Each area covers serial numbers from first to first + count - 1, and an area
                // with no fields covers none and is skipped. Index 0 or below fails the check
                // against the first non-empty area and returns null. An index past the last field
                // leaves the loop and also returns null; for example, areas of 2 and 3 fields give
                // null for 6.
                if (fieldIndex < first + area.Fields.Count)
                {
                    return fieldIndex >= first ? area : null;
                }
                first += area.Fields.Count;
            }
            return null;
        }

        /// <summary>
        /// area のフィールドのウェルの中の通しのフィールド番号(1 始まり、エリアの順に数える)。
        /// 例: フィールドが 2 つと 3 つのエリアなら、2 つ目のエリアは 3, 4, 5。
        /// </summary>
        public List<int> GetSerialFieldIndexesOnArea(Area area)
        {
            // Sums the field counts of the areas before area. If area is not in the list,
            // TakeWhile runs over all of them, so the numbers start after the last field of the
            // well.
            int first = 1 + this.Areas.TakeWhile(a => a != area).Sum(a => a.Fields.Count);
            return Enumerable.Range(first, area.Fields.Count).ToList();
        }

        /// <summary>
        /// ウェルによらない項目(エリア、中心座標、解析するか)を target に写す(エリアと座標は複製)
        /// </summary>
        public void CopyCommonItem(Well target)
        {
            // Number, Row, Column, UniqueID, IsEnabled and IsIgnore of target are left as they
            // are.
            target.Areas = this.Areas.Select(a => (Area)a.Clone()).ToList();
            // A null center stays null.
            target.CenterCoord = (Coord)this.CenterCoord?.Clone();
            target.IsAnalysis = this.IsAnalysis;
        }

        /// <summary>
        /// xmlからインスタンスを生成する(Number, Row, Column は必須)
        /// </summary>
        public static Well GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Number, Row and Column use the throwing explicit conversions. When other attributes
            // are missing, IsEnabled falls back to true and the rest to false or 0, and a missing
            // Areas element gives an empty list. The center is read only when CenterX exists, and
            // then CenterY must exist too or the decimal conversion throws; GetElement writes the
            // two together.
            return new Well
            {
                Number = (int)element.Attribute(ns + nameof(Number)),
                Row = (int)element.Attribute(ns + nameof(Row)),
                Column = (int)element.Attribute(ns + nameof(Column)),
                IsEnabled = (bool?)element.Attribute(ns + nameof(IsEnabled)) ?? true,
                IsIgnore = (bool?)element.Attribute(ns + nameof(IsIgnore)) ?? false,
                Areas = element.Elements(ns + nameof(Areas)).Elements(ns + Area.Element_Name).Select(Area.GetInstance).ToList(),
                UniqueID = (int?)element.Attribute(ns + nameof(UniqueID)) ?? 0,
                IsAnalysis = (bool?)element.Attribute(ns + nameof(IsAnalysis)) ?? false,
                CenterCoord = element.Attribute(ns + "CenterX") == null ? null
                    : new Coord { X = (decimal)element.Attribute(ns + "CenterX"), Y = (decimal)element.Attribute(ns + "CenterY") },
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(Number), this.Number);
            element.SetAttributeValue(ns + nameof(Row), this.Row);
            element.SetAttributeValue(ns + nameof(Column), this.Column);
            element.SetAttributeValue(ns + nameof(IsEnabled), this.IsEnabled);
            element.SetAttributeValue(ns + nameof(IsIgnore), this.IsIgnore);
            element.SetAttributeValue(ns + nameof(UniqueID), this.UniqueID);
            element.SetAttributeValue(ns + nameof(IsAnalysis), this.IsAnalysis);
            // Without a center neither coordinate is written, which GetInstance reads back as a
            // null CenterCoord.
            if (this.CenterCoord != null)
            {
                element.SetAttributeValue(ns + "CenterX", this.CenterCoord.X);
                element.SetAttributeValue(ns + "CenterY", this.CenterCoord.Y);
            }
            // The Areas wrapper is written even when there are no areas.
            element.Add(new XElement(ns + nameof(Areas), this.Areas.Select(a => a.GetElement())));
            return element;
        }

        /// <summary>
        /// エリアも複製する
        /// </summary>
        public object Clone()
        {
            // The shallow copy shares the area list and the center with this well, so both are
            // replaced with copies.
            var clone = (Well)this.MemberwiseClone();
            clone.Areas = this.Areas.Select(a => (Area)a.Clone()).ToList();
            clone.CenterCoord = (Coord)this.CenterCoord?.Clone();
            return clone;
        }
    }
}
