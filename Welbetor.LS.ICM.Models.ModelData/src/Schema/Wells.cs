/*
 * Holds the wells of a container as a list, plus a SameSetting well and stitch settings; when
 * UsesSameSettingParWell is set, the areas of SameSetting replace each well's own. GetSettingWell
 * picks which well supplies the areas, and field counts and field-to-area lookups go through it,
 * while the choice of which wells are imaged comes from the list itself. The XML form nests the
 * shared well under its own element name beside the stitch settings and the wells. Clone copies
 * the shared well and every well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影するウェルの一覧。全ウェル共通の設定(SameSetting)を使うこともできる。
    /// </summary>
    [Serializable]
    public class Wells : List<Well>, ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Wells";

        /// <summary> 共通設定の要素名 </summary>
        public const string SameSetting_Element_Name = "SameSettingWell";

        /// <summary> 全ウェルで同じエリア設定(SameSetting)を使うかどうか </summary>
        public bool UsesSameSettingParWell { get; set; }

        /// <summary> 全ウェル共通のエリア設定 </summary>
        public Well SameSetting { get; set; } = new Well();

        /// <summary> トリミング(スティッチ)の設定 </summary>
        public StitchParameter StitchParameter { get; set; } = new StitchParameter();

        /// <summary>
        /// 撮影するウェル(無視するウェルと撮影対象外のウェルを除く)。
        /// </summary>
        public IEnumerable<Well> GetTargetWells()
        {
            // Evaluated lazily, so later changes to the list or to the flags show up when the
            // result is enumerated.
            return this.Where(well => !well.IsIgnore && well.IsEnabled);
        }

        /// <summary>
        /// ウェルの撮影に使うエリア設定を持つウェル(共通設定を使うときは SameSetting)。
        /// </summary>
        public Well GetSettingWell(Well well)
        {
            return this.UsesSameSettingParWell ? this.SameSetting : well;
        }

        /// <summary>
        /// 全エリア(共通設定を含む)の測った底面の Z を消す(次の測定で測り直す)
        /// </summary>
        public void ResetZBottomInArea()
        {
            // The shared well is appended so its areas are cleared too, whether or not it is in
            // use.
            foreach (Area area in this.Append(this.SameSetting).SelectMany(well => well.Areas))
            {
                area.BottomAbs_um = null;
            }
        }

        /// <summary>
        /// other と、ウェルごとのエリアとフィールドの数と位置が同じか
        /// </summary>
        public bool IsSameFiled(Wells other)
        {
            // Each field becomes a key made of well position, area position and X and Y, such as
            // 0/1/5/2, with the shared well last. A well with no fields still gives a key like 2/,
            // so wells are matched by order and a well without fields shifts the comparison. Well
            // numbers and flags are not compared.
            Func<Wells, IEnumerable<string>> fields = wells => wells.Append(wells.SameSetting).SelectMany(
                (well, w) => well.Areas.SelectMany((area, a) => area.Fields.Select(field => w + "/" + a + "/" + field.X + "/" + field.Y)).DefaultIfEmpty(w + "/"));
            return other != null && fields(this).SequenceEqual(fields(other));
        }

        /// <summary> ウェルの最大の行番号(ウェルが無ければ 0) </summary>
        public int GetRowMax()
        {
            return this.Count == 0 ? 0 : this.Max(well => well.Row);
        }

        /// <summary> ウェルの最大の列番号(ウェルが無ければ 0) </summary>
        public int GetColumnMax()
        {
            return this.Count == 0 ? 0 : this.Max(well => well.Column);
        }

        /// <summary>
        /// 撮影するウェルのうち最も多いフィールド数(撮影するウェルが無ければ 0)
        /// </summary>
        public int GetFieldMaxCount()
        {
            // DefaultIfEmpty(0) keeps Max from throwing when no well is targeted.
            return this.GetTargetWells().Select(well => this.GetSettingWell(well).GetFieldsTotalCount()).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// 番号のウェル(無ければ null)
        /// </summary>
        public Well GetWell(int wellNumber)
        {
            // With repeated numbers, the first match in list order is returned.
            return this.FirstOrDefault(well => well.Number == wellNumber);
        }

        /// <summary>
        /// ウェルの通しのフィールド番号(1 始まり)のあるエリア。共通設定を使うときは共通設定のエリア。
        /// </summary>
        public Area GetAreaFromFieldIndex(Well well, int fieldIndex)
        {
            return this.GetSettingWell(well).GetAreaFromFieldIndexOnWell(fieldIndex);
        }

        /// <summary>
        /// xmlからインスタンスを生成する(共通設定は省略可)
        /// </summary>
        public static Wells GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // UsesSameSettingParWell is required, because the explicit bool conversion throws when
            // it is missing. Missing stitch or shared elements keep the defaults from the property
            // initializers.
            var wells = new Wells { UsesSameSettingParWell = (bool)element.Attribute(ns + nameof(UsesSameSettingParWell)) };
            XElement stitch = element.Element(ns + StitchParameter.Element_Name);
            if (stitch != null)
            {
                wells.StitchParameter = StitchParameter.GetInstance(stitch);
            }

            XElement same = element.Element(ns + SameSetting_Element_Name);
            if (same != null)
            {
                wells.SameSetting = Well.GetInstance(same);
            }

            // Only direct Well children are read, so the shared well, stored under its own element
            // name, is not taken as a well.
            wells.AddRange(element.Elements(ns + Well.Element_Name).Select(Well.GetInstance));
            return wells;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(UsesSameSettingParWell), this.UsesSameSettingParWell);
            XElement same = this.SameSetting.GetElement();
            // Renaming the element keeps the shared well from being read back as an ordinary well.
            same.Name = ns + SameSetting_Element_Name;
            element.Add(same);
            element.Add(this.StitchParameter.GetElement());
            element.Add(this.Select(w => w.GetElement()));
            return element;
        }

        /// <summary>
        /// XElementを取得する。excludesZBottom ならエリアの Z ボトム(BottomAbs_um)を書かない。
        /// </summary>
        public XElement GetElement(bool excludesZBottom)
        {
            XElement element = this.GetElement();
            if (excludesZBottom)
            {
                // This works on the freshly built element, so the Area objects keep their
                // BottomAbs_um, and the shared well's areas lose it from the XML too.
                element.Descendants(ICMSchemaUtil.NS + Area.Element_Name).Attributes(ICMSchemaUtil.NS + nameof(Area.BottomAbs_um)).Remove();
            }
            return element;
        }

        /// <summary>
        /// 各ウェルも複製する
        /// </summary>
        public object Clone()
        {
            // SameSetting is cloned only when it is not null.
            var clone = new Wells { UsesSameSettingParWell = this.UsesSameSettingParWell, SameSetting = (Well)this.SameSetting?.Clone(), StitchParameter = (StitchParameter)this.StitchParameter.Clone() };
            clone.AddRange(this.Select(w => (Well)w.Clone()));
            return clone;
        }
    }
}
