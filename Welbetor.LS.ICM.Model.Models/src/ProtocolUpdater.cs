using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 読み込んだ測定プロトコルを現在の構造に合わせて更新する
    /// </summary>
    public static class ProtocolUpdater
    {
        /// <summary>
        /// Brings a loaded protocol up to the current structure and returns it; passed to
        /// MeasurementProtocol.Load. StructVersion is left as read, so callers can still tell an
        /// old file. An older analysis protocol was made of its detection objects alone: it gets the
        /// default link over its first detection object and the link's feature setting, as
        /// ProtocolProvider expects of every protocol it is handed.
        /// </summary>
        public static MeasurementProtocol Execution(MeasurementProtocol protocol)
        {
            var analysis = protocol?.AnalysisProtocol;
            if (analysis != null && analysis.ObjectLinkSetting == null && analysis.ObjectDetectSettingList.Count > 0)
            {
                string linkName = AnalysisProtocolNameManager.GetLinkTreeName(analysis);
                analysis.ObjectLinkSetting = AnalysisProtocolProvider.GetDefaultObjectLinkSetting(linkName, AnalysisProtocolNameManager.GetLinkTreeCaption(analysis), analysis.ObjectDetectSettingList.First());
                analysis.FeatureSetting = AnalysisProtocolProvider.GetDefaultFeatureSetting(linkName, NodeType.Link);
            }
            return protocol;
        }
    }
}
