using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 解析プロトコル(検出対象、対象の関係(リンク)、特徴量、解析する Z)を取り扱う。
    /// </summary>
    public class AnalysisProtocolProvider
    {
        /// <summary>既定の検出対象の名前</summary>
        public const string Default_Object_Name = "Object1";

        /// <summary>既定の特徴量(検出した対象の数)</summary>
        public const string Default_Feature_Type = "Count";

        /// <summary>今の解析プロトコル</summary>
        public AnalysisProtocol AnalysisProtocol { get; private set; }

        /// <summary>
        /// 測定プロトコルの解析プロトコルを今のものにする
        /// </summary>
        public void SetProtocol(MeasurementProtocol protocol)
        {
            this.AnalysisProtocol = protocol?.AnalysisProtocol;
        }

        /// <summary>
        /// 解析に使えるチャネル(撮像する、有効なチャネル)
        /// </summary>
        public static List<Channel> GetCanUseChannel(ImagingProtocol protocol)
        {
            return protocol.ChannelList.Where(ch => ch.IsEnabled).ToList();
        }

        /// <summary>
        /// チャネル channelNumber の対象を一つ検出し、その数を数える解析プロトコル(解析は行う設定)
        /// </summary>
        public static AnalysisProtocol GetDefaultAnalysisProtocol(int channelNumber)
        {
            var detect = new ObjectDetectSetting { Name = Default_Object_Name, Caption = Default_Object_Name, ReferenceChannel = channelNumber };
            var protocol = new AnalysisProtocol { DoAnalyze = true };
            protocol.ObjectDetectSettingList.Add(detect);
            string linkName = AnalysisProtocolNameManager.GetLinkTreeName(protocol);
            protocol.ObjectLinkSetting = GetDefaultObjectLinkSetting(linkName, AnalysisProtocolNameManager.GetLinkTreeCaption(protocol), detect);
            protocol.FeatureSetting = GetDefaultFeatureSetting(linkName, NodeType.Link);
            return protocol;
        }

        /// <summary>
        /// 検出対象 objectDetectSetting だけを結ぶリンク
        /// </summary>
        public static ObjectLinkSetting GetDefaultObjectLinkSetting(string linkName, string linkCaption, ObjectDetectSetting objectDetectSetting)
        {
            var link = new ObjectLinkSetting { Name = linkName, Caption = linkCaption };
            link.SubLinkSetting.Add(new SubLinkSetting { LinkNode = objectDetectSetting.Name, Relationship = RelationshipType.OneToOne });
            return link;
        }

        /// <summary>
        /// 対象 targetName(リンクまたは検出対象)の数を求める特徴量の設定
        /// </summary>
        public static FeatureSetting GetDefaultFeatureSetting(string targetName, NodeType nodeType)
        {
            var setting = new FeatureSetting();
            setting.FeatureTargetList.Add(new FeatureTarget { TargetNode = targetName, FeatureType = Default_Feature_Type, Caption = Default_Feature_Type });
            return setting;
        }

        /// <summary>
        /// 解析に使えないチャネルを指す検出対象・特徴量を、使える最初のチャネル(無ければ 1)に向け直す
        /// </summary>
        public static void UpdateRefChannel(ref MeasurementProtocol protocol)
        {
            var usable = GetCanUseChannel(protocol.ImagingProtocol).Select(ch => ch.Number).ToList();
            int first = usable.Count > 0 ? usable[0] : 1;
            foreach (var detect in protocol.AnalysisProtocol.ObjectDetectSettingList.Where(d => !usable.Contains(d.ReferenceChannel)))
            {
                detect.ReferenceChannel = first;
            }
            foreach (var target in protocol.AnalysisProtocol.FeatureSetting?.FeatureTargetList
                ?? Enumerable.Empty<FeatureTarget>())
            {
                if (target.TargetChannel.HasValue && !usable.Contains(target.TargetChannel.Value))
                {
                    target.TargetChannel = first;
                }
            }
        }

        /// <summary>
        /// 解析する Z スライスの系列が撮像するスライスの外を指すなら、すべてのスライスに戻す
        /// </summary>
        public static void UpdateSeriesSetting(ref MeasurementProtocol protocol)
        {
            SeriesSetting series = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries;
            int[] values = series.ItemValues;
            int slices = protocol.ImagingProtocol.ZSetting.Slices;
            if (values != null && values.Any(v => v < 1 || v > slices))
            {
                series.ResetItems();
            }
        }
    }

    /// <summary>
    /// 解析プロトコルの中の名前を決める
    /// </summary>
    public static class AnalysisProtocolNameManager
    {
        /// <summary>
        /// リンク(対象の関係の木)の名前(最初の検出対象の名前から作る。例: Object1 は Link_Object1)
        /// </summary>
        public static string GetLinkTreeName(AnalysisProtocol protocol)
        {
            return "Link_" + protocol.ObjectDetectSettingList.First().Name;
        }

        /// <summary>
        /// リンクの表示名(例: Object1 は "Object1 Link")
        /// </summary>
        public static string GetLinkTreeCaption(AnalysisProtocol protocol)
        {
            return protocol.ObjectDetectSettingList.First().Caption + " Link";
        }
    }

    /// <summary>
    /// 解析プロトコルの整合性を調べる
    /// </summary>
    public static class AnalysisProtocolValidator
    {
        /// <summary>
        /// 検出対象が解析に使えるチャネルを指し、リンクと特徴量が在る対象を指すなら true。
        /// そうでなければ false と理由(exception)を返す。解析しないプロトコルは調べない。
        /// </summary>
        public static bool ValidationOfProtocol(MeasurementProtocol protocol, out Exception exception)
        {
            exception = null;
            AnalysisProtocol analysis = protocol?.AnalysisProtocol;
            if (analysis == null || !analysis.DoAnalyze)
            {
                return true;
            }

            var usable = AnalysisProtocolProvider.GetCanUseChannel(protocol.ImagingProtocol).Select(ch => ch.Number).ToList();
            var objectNames = analysis.ObjectDetectSettingList.Select(d => d.Name).ToList();
            var badChannel = analysis.ObjectDetectSettingList.FirstOrDefault(d => !usable.Contains(d.ReferenceChannel));
            if (badChannel != null)
            {
                exception = new InvalidOperationException("Object [" + badChannel.Name + "] refers to channel " + badChannel.ReferenceChannel + ", which is not imaged.");
                return false;
            }

            var links = Flatten(analysis.ObjectLinkSetting?.SubLinkSetting).ToList();
            var badLink = links.FirstOrDefault(l => !objectNames.Contains(l.LinkNode));
            if (badLink != null)
            {
                exception = new InvalidOperationException("Link node [" + badLink.LinkNode + "] is not a detected object.");
                return false;
            }

            var nodes = objectNames.Concat(new[] { analysis.ObjectLinkSetting?.Name }).ToList();
            var badFeature = analysis.FeatureSetting?.FeatureTargetList.FirstOrDefault(f => !nodes.Contains(f.TargetNode));
            if (badFeature != null)
            {
                exception = new InvalidOperationException("Feature [" + badFeature.Caption + "] refers to [" + badFeature.TargetNode + "], which is neither an object nor the link.");
                return false;
            }
            return true;
        }

        private static IEnumerable<SubLinkSetting> Flatten(IEnumerable<SubLinkSetting> settings)
        {
            foreach (var setting in settings ?? Enumerable.Empty<SubLinkSetting>())
            {
                yield return setting;
                foreach (var child in Flatten(setting.SubLinkSettingList))
                {
                    yield return child;
                }
            }
        }
    }
}
