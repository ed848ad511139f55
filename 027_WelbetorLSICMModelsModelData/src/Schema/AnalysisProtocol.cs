using System.Collections.Generic;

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
