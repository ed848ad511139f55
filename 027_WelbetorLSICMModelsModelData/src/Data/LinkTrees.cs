using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// 領域間のリンク(親子関係)の木の情報。<see cref="YRegions"/> に XML 文字列として保存する。
    /// </summary>
    public class LinkTrees
    {
        /// <summary>
        /// リンク名ごとの、木の根から該当ノードまでの子インデックスの並び
        /// </summary>
        public Dictionary<string, List<int>> NodePath { get; set; } = new Dictionary<string, List<int>>();

        /// <summary>
        /// リンク名から、リンク先の検出(オブジェクト)名への対応
        /// </summary>
        public Dictionary<string, string> LinkNameToDetectNameDic { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// 木の根(子インデックスの並びが空のノード)のリンク先の検出名。根が無ければ null。
        /// </summary>
        public string GetRootNodeName()
        {
            foreach (var path in this.NodePath)
            {
                if (path.Value.Count == 0)
                {
                    string detectName;
                    return this.LinkNameToDetectNameDic.TryGetValue(path.Key, out detectName) ? detectName : path.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// XML 文字列に変換する。
        /// </summary>
        public string ToXML()
        {
            var root = new XElement("LinkTrees",
                this.NodePath.Select(p => new XElement("NodePath",
                    new XAttribute("Name", p.Key),
                    p.Value.Select(i => new XElement("Index", i)))),
                this.LinkNameToDetectNameDic.Select(p => new XElement("Link",
                    new XAttribute("Name", p.Key),
                    new XAttribute("DetectName", p.Value))));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// <see cref="ToXML"/> で作った XML 文字列から復元する。
        /// </summary>
        public static LinkTrees FromXML(string xml)
        {
            XElement root = XElement.Parse(xml);
            var trees = new LinkTrees();
            foreach (XElement path in root.Elements("NodePath"))
            {
                trees.NodePath.Add((string)path.Attribute("Name"), path.Elements("Index").Select(e => (int)e).ToList());
            }

            foreach (XElement link in root.Elements("Link"))
            {
                trees.LinkNameToDetectNameDic.Add((string)link.Attribute("Name"), (string)link.Attribute("DetectName"));
            }

            return trees;
        }
    }
}
