/*
 * Compares two deploy settings by turning each into XML and checking the two trees for structural
 * equality.
 */
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// デプロイ設定のユーティリティ
    /// </summary>
    public static class DeploySettingUtil
    {
        /// <summary>
        /// システム設定に保存したデプロイ設定が、プログラムのデプロイ設定(DeploySetting.xml)と同じなら
        /// true。プログラムにデプロイ設定が無ければ比べるものが無いので true。
        /// </summary>
        public static bool CheckDiffDeploy(DeploySetting stored, DeploySetting current)
        {
            if (current == null)
            {
                return true;
            }
            // If the program has a setting but none is stored, the result is false. Otherwise
            // XNode.DeepEquals compares the names, attributes and child nodes of both GetElement
            // trees.
            return stored != null && XNode.DeepEquals(stored.GetElement(), current.GetElement());
        }
    }
}
