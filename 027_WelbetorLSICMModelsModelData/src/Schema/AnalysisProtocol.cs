using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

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

        /// <summary> 要素を通して全体を複製する </summary>
        public AnalysisProtocol Clone()
        {
            return GetInstance(GetElement());
        }
    }

    /// <summary>
    /// 解析する画像の Z の対象と、解析する Z スライスの系列
    /// </summary>
    public class AnalysisSequenceSetting
    {
        public ZTargetType ZTarget { get; set; }

        public SeriesSetting ZSeries { get; set; } = new SeriesSetting();

        /// <summary> 解析するタイムポイントの系列 </summary>
        public SeriesSetting TSeries { get; set; } = new SeriesSetting();
    }

    /// <summary>
    /// 系列の指定("1,3,5-7" のような番号の並び。Reset_Value はすべて)
    /// </summary>
    public class SeriesSetting
    {
        /// <summary> すべてを指す値 </summary>
        public const string Reset_Value = "All";

        /// <summary> 指定の文字列 </summary>
        public string Items { get; set; } = Reset_Value;

        /// <summary>
        /// 指定した番号(すべての時は null)。例: "1,3,5-7" は 1, 3, 5, 6, 7。
        /// </summary>
        public int[] ItemValues
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Items) || Items == Reset_Value)
                {
                    return null;
                }
                return Items.Split(',').SelectMany(item =>
                {
                    string[] range = item.Split('-');
                    int first = int.Parse(range[0].Trim());
                    int last = range.Length > 1 ? int.Parse(range[1].Trim()) : first;
                    return Enumerable.Range(first, last - first + 1);
                }).ToArray();
            }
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
    public class ObjectDetectSetting
    {
        /// <summary>オブジェクト名</summary>
        public string Name { get; set; }

        /// <summary>表示名</summary>
        public string Caption { get; set; }

        /// <summary>検出に使うチャネルの番号</summary>
        public int ReferenceChannel { get; set; } = 1;
    }

    /// <summary>
    /// 検出したオブジェクトをまとめたリンクオブジェクトの設定
    /// </summary>
    public class ObjectLinkSetting
    {
        /// <summary>リンクオブジェクト名</summary>
        public string Name { get; set; }

        /// <summary>表示名</summary>
        public string Caption { get; set; }

        /// <summary>リンクするオブジェクト</summary>
        public List<SubLinkSetting> SubLinkSetting { get; set; } = new List<SubLinkSetting>();
    }

    /// <summary>
    /// リンクするオブジェクト(入れ子で下位のリンクを持つ)
    /// </summary>
    public class SubLinkSetting
    {
        /// <summary>リンクするオブジェクト名</summary>
        public string LinkNode { get; set; }

        /// <summary>上位のオブジェクトとの関係</summary>
        public RelationshipType Relationship { get; set; }

        /// <summary>下位のリンク</summary>
        public List<SubLinkSetting> SubLinkSettingList { get; set; } = new List<SubLinkSetting>();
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
