/*
 * Holds the distances used when autofocus is retried and the tolerances for comparing a focus
 * result with an earlier time point and with nearby fields. It also holds per-lens tolerances,
 * which GetNeighborDifference finds by lens name. GetInstance reads these from an element's
 * namespaced attributes and its AutoFocusNeighborDifference children, and GetElement writes the
 * same shape back. GenDefault supplies the values that GetInstance and UpdateAFRetryParameter fall
 * back on, so changing a default changes how older settings load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// オートフォーカス失敗時のリトライ設定[mm]
    /// </summary>
    [Serializable]
    public class AutoFocusRetryParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AutoFocusRetryParameter";

        /// <summary> リトライ時にフィールドを動かす距離[mm] </summary>
        public decimal RetryDistance { get; set; }

        /// <summary> ウェル端から外側に許す距離[mm] </summary>
        public decimal OverDistance { get; set; }

        /// <summary> ウェル外に出たときに内側へ戻す距離[mm] </summary>
        public decimal MoveInnerDistance { get; set; }

        /// <summary> 前の時点の AF 結果との差の許容値[um] </summary>
        public double BeforeTimeAutoFocusDifference { get; set; }

        /// <summary> 近くのフィールドの AF 結果との差の許容値(遠い方)[um] </summary>
        public double MaxAutoFocusNeighborDifference { get; set; }

        /// <summary> 近くのフィールドの AF 結果との差の許容値(近い方)[um] </summary>
        public double MinAutoFocusNeighborDifference { get; set; }

        /// <summary> 近くのフィールドとみなす距離[mm] </summary>
        public decimal MaxNeighborDistance { get; set; }

        /// <summary> この距離[mm]以内は近い方の許容値を使う </summary>
        public decimal MinNeighborDistance { get; set; }

        /// <summary> 対物レンズごとの許容値(上の許容値より優先) </summary>
        public List<AutoFocusNeighborDifference> NeighborDifferences { get; set; } = new List<AutoFocusNeighborDifference>();

        /// <summary>
        /// 対物レンズ lensName の許容値を返す(無ければ null)。
        /// </summary>
        public AutoFocusNeighborDifference GetNeighborDifference(string lensName)
        {
            // Exact, case-sensitive match on LensName. With duplicates, the first in list order
            // wins, and no match gives null.
            return this.NeighborDifferences.FirstOrDefault(item => item.LensName == lensName);
        }

        /// <summary>
        /// インスタンスを取得します(リトライ距離の属性は必須、近くのフィールドの許容値は省略可で、無ければ既定値)。
        /// </summary>
        public static AutoFocusRetryParameter GetInstance(XElement element)
        {
            // Attribute names are qualified with ns, matching what GetElement writes, so
            // unqualified attributes are not found.
            XNamespace ns = ICMSchemaUtil.NS;
            // Built once per call, only to supply fallbacks for the five optional attributes.
            AutoFocusRetryParameter def = GenDefault();
            // The three plain decimal casts throw ArgumentNullException when their attribute is
            // missing and FormatException when it is not a number. The five nullable casts give
            // null instead, and ?? supplies the default, so an element with only the three
            // distances loads tolerances of 10, 20 and 10 um and neighbour distances of 5 and 1
            // mm. Each neighbour child needs a Difference attribute, while a missing LensName
            // becomes null.
            return new AutoFocusRetryParameter
            {
                RetryDistance = (decimal)element.Attribute(ns + nameof(RetryDistance)),
                OverDistance = (decimal)element.Attribute(ns + nameof(OverDistance)),
                MoveInnerDistance = (decimal)element.Attribute(ns + nameof(MoveInnerDistance)),
                BeforeTimeAutoFocusDifference = (double?)element.Attribute(ns + nameof(BeforeTimeAutoFocusDifference)) ?? def.BeforeTimeAutoFocusDifference,
                MaxAutoFocusNeighborDifference = (double?)element.Attribute(ns + nameof(MaxAutoFocusNeighborDifference)) ?? def.MaxAutoFocusNeighborDifference,
                MinAutoFocusNeighborDifference = (double?)element.Attribute(ns + nameof(MinAutoFocusNeighborDifference)) ?? def.MinAutoFocusNeighborDifference,
                MaxNeighborDistance = (decimal?)element.Attribute(ns + nameof(MaxNeighborDistance)) ?? def.MaxNeighborDistance,
                MinNeighborDistance = (decimal?)element.Attribute(ns + nameof(MinNeighborDistance)) ?? def.MinNeighborDistance,
                NeighborDifferences = element.Elements(ns + AutoFocusNeighborDifference.Element_Name).Select(item => new AutoFocusNeighborDifference
                {
                    LensName = (string)item.Attribute(ns + nameof(AutoFocusNeighborDifference.LensName)),
                    Difference = (decimal)item.Attribute(ns + nameof(AutoFocusNeighborDifference.Difference)),
                }).ToList(),
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // All eight values are always written, so an element produced here reloads through
            // GetInstance without falling back on any default.
            element.SetAttributeValue(ns + nameof(RetryDistance), this.RetryDistance);
            element.SetAttributeValue(ns + nameof(OverDistance), this.OverDistance);
            element.SetAttributeValue(ns + nameof(MoveInnerDistance), this.MoveInnerDistance);
            element.SetAttributeValue(ns + nameof(BeforeTimeAutoFocusDifference), this.BeforeTimeAutoFocusDifference);
            element.SetAttributeValue(ns + nameof(MaxAutoFocusNeighborDifference), this.MaxAutoFocusNeighborDifference);
            element.SetAttributeValue(ns + nameof(MinAutoFocusNeighborDifference), this.MinAutoFocusNeighborDifference);
            element.SetAttributeValue(ns + nameof(MaxNeighborDistance), this.MaxNeighborDistance);
            element.SetAttributeValue(ns + nameof(MinNeighborDistance), this.MinNeighborDistance);
            // Each per-lens entry becomes its own child element; a null LensName makes the
            // XAttribute constructor throw.
            foreach (AutoFocusNeighborDifference item in this.NeighborDifferences)
            {
                element.Add(new XElement(ns + AutoFocusNeighborDifference.Element_Name,
                    new XAttribute(ns + nameof(item.LensName), item.LensName),
                    new XAttribute(ns + nameof(item.Difference), item.Difference)));
            }
            return element;
        }

        /// <summary>
        /// 近くのフィールドとの差の許容値を持たない古いシステム設定(7.0 より前)のとき、それらを既定値にする。
        /// </summary>
        /// <param name="version">更新前のシステム設定のバージョン</param>
        /// <param name="parameter">更新するリトライ設定</param>
        public static void UpdateAFRetryParameter(string version, AutoFocusRetryParameter parameter)
        {
            // Leaves parameter unchanged when it is null, when version does not parse as a number
            // under invariant culture (null, empty or other text), or when the version is 7.0 or
            // above. For example, "6.5" resets the values below, while "7.0" and "10" do not.
            if (parameter == null || !decimal.TryParse(version, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal number) || number >= 7.0m)
            {
                return;
            }
            // Only the four neighbour values are reset. RetryDistance, OverDistance,
            // MoveInnerDistance, BeforeTimeAutoFocusDifference and the per-lens list keep what was
            // loaded.
            AutoFocusRetryParameter def = GenDefault();
            parameter.MaxAutoFocusNeighborDifference = def.MaxAutoFocusNeighborDifference;
            parameter.MinAutoFocusNeighborDifference = def.MinAutoFocusNeighborDifference;
            parameter.MaxNeighborDistance = def.MaxNeighborDistance;
            parameter.MinNeighborDistance = def.MinNeighborDistance;
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static AutoFocusRetryParameter GenDefault()
        {
            // GetInstance has no fallback for the three 0.1 mm retry distances, so those values
            // reach only objects built directly by this method; the other five also serve as
            // fallbacks when loading and updating.
            return new AutoFocusRetryParameter
            {
                RetryDistance = 0.1M,
                OverDistance = 0.1M,
                MoveInnerDistance = 0.1M,
                BeforeTimeAutoFocusDifference = 10,
                MaxAutoFocusNeighborDifference = 20,
                MinAutoFocusNeighborDifference = 10,
                MaxNeighborDistance = 5M,
                MinNeighborDistance = 1M,
            };
        }
    }

    /// <summary>
    /// 対物レンズごとの近くのフィールドの AF 結果との差の許容値
    /// </summary>
    [Serializable]
    public class AutoFocusNeighborDifference
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AutoFocusNeighborDifference";

        /// <summary> 対物レンズの製品名 </summary>
        public string LensName { get; set; }

        /// <summary> 許容値[um] </summary>
        public decimal Difference { get; set; }
    }
}
