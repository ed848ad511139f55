/*
 * Stores link trees between detected objects. Each tree starts from one object and nests child
 * nodes holding object labels and table IDs. Three dictionaries reach a tree by object number, by
 * unique number, or by link name and node object number. ToXML flattens this into one string and
 * FromXML rebuilds it. Because the same tree can be reached from several dictionaries, it is
 * written once and referenced by its position in the list of Tree elements. NodePath says where
 * each link name's node sits in a tree, and LinkTree.GetNode follows such a path.
 */
using System;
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
                // The root's link name has an empty path. When it has no detect-name entry, the
                // link name itself is returned.
                if (path.Value.Count == 0)
                {
                    string detectName;
                    return this.LinkNameToDetectNameDic.TryGetValue(path.Key, out detectName) ? detectName : path.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// リンク先オブジェクトの番号(視野内の番号 = 領域ラベル、ObjectData.ObjectNumber)から、そのオブジェクトを起点とする木
        /// </summary>
        public Dictionary<int, LinkTree> TreeFromLinkOIDDic { get; set; } = new Dictionary<int, LinkTree>();

        /// <summary>
        /// リンクのユニーク番号から、その木
        /// </summary>
        public Dictionary<int, LinkTree> TreeFromLinkUIDDic { get; set; } = new Dictionary<int, LinkTree>();

        /// <summary>
        /// リンク名ごとの、そのノードのオブジェクトの領域ラベルから、そのオブジェクトが属する木
        /// </summary>
        public Dictionary<string, Dictionary<int, LinkTree>> TreeFromNodeOIDDic { get; set; } = new Dictionary<string, Dictionary<int, LinkTree>>();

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
            // Distinct collapses a tree reached from several dictionaries by reference, since
            // LinkTree does not override equality. Each tree is therefore written once, and its
            // list index becomes the shared reference.
            var trees = this.TreeFromLinkOIDDic.Values.Concat(this.TreeFromLinkUIDDic.Values).Concat(this.TreeFromNodeOIDDic.Values.SelectMany(d => d.Values)).Distinct().ToList();
            // Tree elements are written in list order, which FromXML relies on to resolve the
            // index references. A null Name is written as an empty string and so reads back empty.
            root.Add(trees.Select(t => new XElement("Tree", new XAttribute("UniqueID", t.UniqueID), new XAttribute("Name", t.Name ?? ""), new XAttribute("ObjectID", t.ObjectID), t.Root.ToElement())));
            root.Add(this.TreeFromLinkOIDDic.Select(p => new XElement("LinkOID", new XAttribute("Key", p.Key), new XAttribute("Tree", trees.IndexOf(p.Value)))));
            root.Add(this.TreeFromLinkUIDDic.Select(p => new XElement("LinkUID", new XAttribute("Key", p.Key), new XAttribute("Tree", trees.IndexOf(p.Value)))));
            // Each inner dictionary entry becomes a flat NodeOID element carrying its outer link
            // name. For example, name "A" with keys 5 and 7 gives two NodeOID elements named "A".
            root.Add(this.TreeFromNodeOIDDic.SelectMany(n => n.Value.Select(p => new XElement("NodeOID", new XAttribute("Name", n.Key), new XAttribute("Key", p.Key), new XAttribute("Tree", trees.IndexOf(p.Value))))));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// <see cref="ToXML"/> で作った XML 文字列から復元する。
        /// </summary>
        public static LinkTrees FromXML(string xml)
        {
            // Throws if the string is not well-formed XML.
            XElement root = XElement.Parse(xml);
            var trees = new LinkTrees();
            foreach (XElement path in root.Elements("NodePath"))
            {
                // Dictionary.Add throws on a repeated name, as do the other Add calls below on
                // repeated keys.
                trees.NodePath.Add((string)path.Attribute("Name"), path.Elements("Index").Select(e => (int)e).ToList());
            }

            foreach (XElement link in root.Elements("Link"))
            {
                trees.LinkNameToDetectNameDic.Add((string)link.Attribute("Name"), (string)link.Attribute("DetectName"));
            }

            // Built before the reference elements so that their Tree attributes can index into it;
            // an index past the list's end throws.
            var treeList = root.Elements("Tree").Select(e => new LinkTree { UniqueID = (int)e.Attribute("UniqueID"), Name = (string)e.Attribute("Name"), ObjectID = (int)e.Attribute("ObjectID"), Root = LinkTreeNode.FromElement(e.Element("Node")) }).ToList();
            foreach (XElement link in root.Elements("LinkOID"))
            {
                trees.TreeFromLinkOIDDic.Add((int)link.Attribute("Key"), treeList[(int)link.Attribute("Tree")]);
            }

            foreach (XElement link in root.Elements("LinkUID"))
            {
                trees.TreeFromLinkUIDDic.Add((int)link.Attribute("Key"), treeList[(int)link.Attribute("Tree")]);
            }

            foreach (XElement link in root.Elements("NodeOID"))
            {
                string name = (string)link.Attribute("Name");
                // An inner dictionary is created on the first use of a link name, regrouping the
                // flat NodeOID elements by name.
                if (!trees.TreeFromNodeOIDDic.ContainsKey(name))
                {
                    trees.TreeFromNodeOIDDic.Add(name, new Dictionary<int, LinkTree>());
                }
                trees.TreeFromNodeOIDDic[name].Add((int)link.Attribute("Key"), treeList[(int)link.Attribute("Tree")]);
            }

            return trees;
        }
    }

    /// <summary>
    /// 起点オブジェクトからリンクを辿った木。ノードは根からの子インデックスの並び(<see cref="LinkTrees.NodePath"/>)で指す。
    /// </summary>
    public class LinkTree
    {
        /// <summary>木のユニーク番号(関連付け番号)</summary>
        public int UniqueID { get; set; }

        /// <summary>起点木名</summary>
        public string Name { get; set; }

        /// <summary>起点オブジェクトの番号</summary>
        public int ObjectID { get; set; }

        /// <summary>根(起点オブジェクト)</summary>
        public LinkTreeNode Root { get; set; } = new LinkTreeNode();

        /// <summary>
        /// 根から子インデックスを順に辿ったノード
        /// </summary>
        public LinkTreeNode GetNode(List<int> path)
        {
            // An empty path returns the root. For example, path [1, 0] gives the first child of
            // the root's second child. An index beyond a node's children throws.
            LinkTreeNode node = this.Root;
            foreach (int index in path)
            {
                node = node.Children[index];
            }
            return node;
        }
    }

    /// <summary>
    /// 木の 1 ノード: そこに属するオブジェクトの領域ラベルと特徴量テーブルの ID。
    /// </summary>
    public class LinkTreeNode
    {
        public List<int> ObjectIndices { get; set; } = new List<int>();

        public List<int> UniqueIndices { get; set; } = new List<int>();

        public List<LinkTreeNode> Children { get; set; } = new List<LinkTreeNode>();

        /// <summary>
        /// Label lists go into space-separated attributes and children into nested Node elements,
        /// so the whole subtree is one element.
        /// </summary>
        internal XElement ToElement()
        {
            return new XElement("Node",
                new XAttribute("Objects", string.Join(" ", this.ObjectIndices)),
                new XAttribute("Uniques", string.Join(" ", this.UniqueIndices)),
                this.Children.Select(c => c.ToElement()));
        }

        internal static LinkTreeNode FromElement(XElement element)
        {
            // Splitting on spaces with empty entries removed means an empty list, written as an
            // empty attribute, reads back as an empty list.
            Func<string, List<int>> ints = name => ((string)element.Attribute(name)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            return new LinkTreeNode
            {
                ObjectIndices = ints("Objects"),
                UniqueIndices = ints("Uniques"),
                Children = element.Elements("Node").Select(FromElement).ToList(),
            };
        }
    }
}
