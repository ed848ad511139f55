/*
 * Holds an analysis protocol: the objects to detect, how they link into a tree, the features to
 * measure, which Z slices and time points to analyse, and how results are shown. It moves to and
 * from XML through SchemaObjectIO, using the type passed in. Deep copies go through an element
 * round trip, while ReferClone and RootLinkSetting.Clone copy only the top level, so nested
 * objects stay shared. SeriesSetting stores a selection as text and parses it into numbers on
 * demand. ToViewSetting merges this protocol's view settings into a view setting the caller passes
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 解析プロトコル(検出するオブジェクト、オブジェクト間のリンク、求める特徴量)
    /// </summary>
    public class AnalysisProtocol
    {
        /// <summary> 解析プロトコル名 </summary>
        public string Name { get; set; }

        /// <summary>
        /// 検出するオブジェクトの設定
        /// </summary>
        public List<ObjectDetectSetting> ObjectDetectSettingList { get; set; } = new List<ObjectDetectSetting>();

        /// <summary>
        /// オブジェクト間のリンク設定(リンクしない場合はnull)
        /// </summary>
        public ObjectLinkSetting ObjectLinkSetting { get; set; }

        /// <summary>
        /// 特徴量の設定
        /// </summary>
        public FeatureSetting FeatureSetting { get; set; }

        /// <summary> 解析を行うか </summary>
        public bool DoAnalyze { get; set; }

        /// <summary> 解析する画像の順序(Z の対象と系列) </summary>
        public AnalysisSequenceSetting AnalysisSequenceSetting { get; set; } = new AnalysisSequenceSetting();

        /// <summary> 解析結果の表示設定 </summary>
        public AnalysisViewSetting ViewSetting { get; set; }

        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AnalysisProtocol";

        public static AnalysisProtocol GetInstance(XElement element)
        {
            return (AnalysisProtocol)SchemaObjectIO.FromElement(element, typeof(AnalysisProtocol));
        }

        public XElement GetElement()
        {
            return SchemaObjectIO.ToElement(this, Element_Name, typeof(AnalysisProtocol));
        }

        /// <summary>
        /// 中身を共有する複製(設定の一つを差し替えて調べるときに使う)
        /// </summary>
        public object ReferClone()
        {
            // Lists and settings objects are shared with the original. Assigning a property on the
            // copy leaves the original alone, but editing a shared list changes both.
            return this.MemberwiseClone();
        }

        /// <summary> 要素を通して全体を複製する </summary>
        public AnalysisProtocol Clone()
        {
            // Every member the element carries is copied; nothing is shared with the original.
            return GetInstance(GetElement());
        }

        /// <summary>
        /// 解析結果の表示設定(このプロトコルの表示設定の複製、無ければ既定の設定)
        /// </summary>
        public AnalysisViewSetting GetAnalysisViewSetting()
        {
            // Starts from a new default view setting. When ViewSetting is null, ToViewSetting
            // leaves it as it is and that default is returned.
            var viewSetting = new AnalysisViewSetting();
            this.ToViewSetting(ref viewSetting);
            return viewSetting;
        }

        /// <summary>
        /// 表示設定のうち、このプロトコルの持つ部分(共通設定と、このプロトコルのオブジェクトの輪郭の設定)を置き換える
        /// </summary>
        public void ToViewSetting(ref AnalysisViewSetting viewSetting)
        {
            // With no view setting of its own, the caller's setting is left untouched.
            if (this.ViewSetting == null)
            {
                return;
            }
            // The element round trip copies the view setting, so the caller never holds objects
            // that belong to this protocol.
            AnalysisViewSetting own = (AnalysisViewSetting)SchemaObjectIO.FromElement(
                SchemaObjectIO.ToElement(this.ViewSetting, AnalysisViewSetting.Element_Name, typeof(AnalysisViewSetting)), typeof(AnalysisViewSetting));
            // The common part is replaced whole.
            viewSetting.CommonSetting = own.CommonSetting;
            foreach (RegionViewSetting region in own.RegionViewSettingList)
            {
                // Regions are merged by name: an existing entry with the same name is removed and
                // this protocol's entry is appended, while other entries stay. Example: A and B
                // merged with B' give A, B'.
                viewSetting.RegionViewSettingList.RemoveAll(r => r.Name == region.Name);
                viewSetting.RegionViewSettingList.Add(region);
            }
        }
    }

    /// <summary>
    /// 解析する画像の Z の対象と、解析する Z スライスの系列
    /// </summary>
    public class AnalysisSequenceSetting
    {
        public ZTargetType ZTarget { get; set; }

        /// <summary>
        /// Kept out of the file under its own name; it is written through SeriesSettingList
        /// instead.
        /// </summary>
        [XmlIgnore]
        public SeriesSetting ZSeries { get; set; } = new SeriesSetting { Name = SeriesSetting.Z_Name };

        /// <summary> 解析するタイムポイントの系列 </summary>
        [XmlIgnore]
        public SeriesSetting TSeries { get; set; } = new SeriesSetting { Name = SeriesSetting.T_Name };

        /// <summary> ファイルでの Z と T の系列(名前 Z、T の SeriesSetting 要素を包む要素なしで並べる) </summary>
        [XmlElement]
        public SeriesSetting[] SeriesSettingList
        {
            // A new array is built on each read, Z first and then T, so changing the array's items
            // does not swap the series.
            get { return new[] { ZSeries, TSeries }; }
            set
            {
                // An entry named T goes to TSeries; every other entry, unnamed ones included, goes
                // to ZSeries. A later entry of the same kind overwrites an earlier one, and a
                // series missing from the value keeps its current object.
                foreach (SeriesSetting series in value)
                {
                    if (series.Name == SeriesSetting.T_Name) TSeries = series; else ZSeries = series;
                }
            }
        }

        /// <summary> 視野ごとに解析するか(false: 測定の終わりにまとめて解析する) </summary>
        public bool FiledAnalysis { get; set; }
    }

    /// <summary>
    /// 系列の指定("1,3,5" のような番号の並び。Reset_Value(空)はすべて)
    /// </summary>
    public class SeriesSetting
    {
        /// <summary> すべてを指す値 </summary>
        public const string Reset_Value = "";

        /// <summary> Z の系列の名前 </summary>
        public const string Z_Name = "Z";

        /// <summary> T の系列の名前 </summary>
        public const string T_Name = "T";

        /// <summary> 系列の名前(Z_Name または T_Name) </summary>
        public string Name { get; set; }

        /// <summary> 指定の文字列 </summary>
        public string Items { get; set; } = Reset_Value;

        /// <summary>
        /// 指定した番号(すべての時は null)。例: "1,3,5-7" は 1, 3, 5, 6, 7。
        /// </summary>
        public int[] ItemValues
        {
            get
            {
                // Blank text means every item and gives null.
                if (string.IsNullOrWhiteSpace(Items) || Items == Reset_Value)
                {
                    return null;
                }
                // Each comma-separated piece is a single number or a range "a-b", with spaces
                // around the numbers trimmed. Duplicates and text order are kept: "3,1,3" gives 3,
                // 1, 3.
                return Items.Split(',').SelectMany(item =>
                {
                    // Example: "5-7" splits into 5 and 7, and Range(5, 3) gives 5, 6, 7. If the
                    // end is one below the start, the range is empty; a lower end makes
                    // Enumerable.Range throw. int.Parse throws on anything that is not a number.
                    string[] range = item.Split('-');
                    int first = int.Parse(range[0].Trim());
                    int last = range.Length > 1 ? int.Parse(range[1].Trim()) : first;
                    return Enumerable.Range(first, last - first + 1);
                }).ToArray();
            }
        }

        /// <summary>
        /// 番号の並びを指定の文字列にする(昇順にカンマで区切る。ICE の出力 ICMReader が一つずつ整数として読む。例: 5, 1, 3 は "1,3,5")。空なら空文字列(すべて)。
        /// </summary>
        public static string ConvertToSting(int[] values)
        {
            // Null becomes an empty array and thus an empty string. Duplicates are removed and
            // ranges are never written: 5, 1, 3, 3 gives "1,3,5".
            return string.Join(",", (values ?? new int[0]).Distinct().OrderBy(v => v));
        }

        /// <summary>
        /// すべてを指す指定に戻す
        /// </summary>
        public void ResetItems()
        {
            Items = Reset_Value;
        }
    }

    /// <summary>
    /// 検出するオブジェクトの設定
    /// </summary>
    public class ObjectDetectSetting : ICloneable
    {
        /// <summary>オブジェクト名</summary>
        public string Name { get; set; }

        /// <summary>表示名</summary>
        public string Caption { get; set; }

        /// <summary>検出に使うチャネルの番号</summary>
        public int ReferenceChannel { get; set; } = 1;

        /// <summary>検出の手順(画像解析メソッドを順に実行する)</summary>
        public ImagingAlgorithm ImagingAlgorithm { get; set; } = new ImagingAlgorithm();

        /// <summary> 要素を通して全体を複製する </summary>
        public object Clone()
        {
            // A deep copy through an element named after the type.
            return SchemaObjectIO.FromElement(SchemaObjectIO.ToElement(this, nameof(ObjectDetectSetting), typeof(ObjectDetectSetting)), typeof(ObjectDetectSetting));
        }
    }

    /// <summary>
    /// 検出の手順: 順に実行する画像解析メソッドの並び
    /// </summary>
    public class ImagingAlgorithm : List<ImagingMethod>
    {
    }

    /// <summary>
    /// 検出したオブジェクトをまとめたリンクオブジェクトの設定(根のノードと、親の名前で木につながる下位のノード)
    /// </summary>
    public class ObjectLinkSetting : ICloneable
    {
        /// <summary>リンクオブジェクト名</summary>
        public string Name { get; set; }

        /// <summary>表示名</summary>
        public string Caption { get; set; }

        /// <summary>木の根のノード</summary>
        public RootLinkSetting Root { get; set; }

        /// <summary>根の下のノード(親が先に並ぶ。各ノードは ParentNode で親のノード名を指す。ファイルでは包む要素なしの SubLinkSetting 要素)</summary>
        [XmlElement]
        public List<SubLinkSetting> SubLinkList { get; set; } = new List<SubLinkSetting>();

        /// <summary>木のノード(根、下位のノードの順)</summary>
        public IEnumerable<ITargetNode> GetNodes()
        {
            // Lazy iteration: the root comes first when present and is skipped when null. Changes
            // made before enumeration are seen.
            if (this.Root != null)
            {
                yield return this.Root;
            }
            foreach (var link in this.SubLinkList)
            {
                yield return link;
            }
        }

        /// <summary> 要素を通して全体を複製する </summary>
        public object Clone()
        {
            // A deep copy through an element named after the type, so the sub nodes and their
            // methods are not shared.
            return SchemaObjectIO.FromElement(SchemaObjectIO.ToElement(this, nameof(ObjectLinkSetting), typeof(ObjectLinkSetting)), typeof(ObjectLinkSetting));
        }
    }

    /// <summary>
    /// リンクの木の根のノード(検出オブジェクトそのもの: 関係は常に 1:1)
    /// </summary>
    public class RootLinkSetting : ITargetNode
    {
        /// <summary>ノード名</summary>
        public string Name { get; set; }

        /// <summary>表示名</summary>
        public string Caption { get; set; }

        /// <summary>ノードが表す検出オブジェクトの名前</summary>
        public string TrgetNode { get; set; }

        /// <summary>根は検出オブジェクトそのもの</summary>
        public RelationshipType Relationship => RelationshipType.OneToOne;

        /// <summary> 複製 </summary>
        public object Clone()
        {
            // Every stored member is a string and Relationship is computed, so a shallow copy
            // leaves nothing shared to edit.
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// リンクの木の下位のノード: 親のノードのオブジェクトに、リンクのメソッドで結び付けた検出オブジェクト
    /// </summary>
    public class SubLinkSetting : ITargetNode
    {
        /// <summary>ノード名</summary>
        public string Name { get; set; }

        /// <summary>表示名</summary>
        public string Caption { get; set; }

        /// <summary>ノードが表す検出オブジェクトの名前</summary>
        public string TrgetNode { get; set; }

        /// <summary>CellPathfinder のリンクの木から写したノードの、そのリンク先のノード(ICM の編集では使わない)</summary>
        public string LinkNode { get; set; }

        /// <summary>親のノード名</summary>
        public string ParentNode { get; set; }

        /// <summary>親のノードのオブジェクトとの関係</summary>
        public RelationshipType Relationship { get; set; }

        /// <summary>親と結び付けるメソッド(包含、近傍など)</summary>
        public ImagingMethod ImagingMethod { get; set; }

        /// <summary> 複製(メソッドも複製する) </summary>
        public object Clone()
        {
            var clone = (SubLinkSetting)this.MemberwiseClone();
            // The method is copied so that editing the clone's method leaves this node's method
            // unchanged. A null method stays null.
            clone.ImagingMethod = this.ImagingMethod?.Clone() as ImagingMethod;
            return clone;
        }
    }

    /// <summary>
    /// 特徴量の設定
    /// </summary>
    public class FeatureSetting
    {
        /// <summary>求める特徴量</summary>
        public List<FeatureTarget> FeatureTargetList { get; set; } = new List<FeatureTarget>();
    }

    /// <summary>
    /// オブジェクトごとに求める特徴量
    /// </summary>
    public class FeatureTarget
    {
        /// <summary>特徴量を求めるオブジェクト名(検出オブジェクトまたはリンクオブジェクト)</summary>
        public string TargetNode { get; set; }

        /// <summary>特徴量の種類(カラム名になる)</summary>
        public string FeatureType { get; set; }

        /// <summary>表示名</summary>
        public string Caption { get; set; }

        /// <summary>対象チャンネル(チャンネルによらない場合はnull)</summary>
        public int? TargetChannel { get; set; }

        /// <summary>単位</summary>
        public string Unit { get; set; }
    }
}
