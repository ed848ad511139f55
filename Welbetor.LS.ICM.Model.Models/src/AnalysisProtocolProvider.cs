/*
 * Keeps the analysis part of the current measurement protocol and edits it, raising one event per
 * kind of change so listeners can refresh. Static helpers build a default protocol: one
 * threshold-and-labeling detection on a channel, one link tree rooted at it, and one count feature
 * on the tree. Other helpers check relations in the link tree, find the objects and channels a
 * setting refers to, and move references back into range after imaging settings change.
 * AnalysisProtocolNameManager picks free numbered names and checks captions.
 * AnalysisProtocolValidator checks that channels, link nodes and features point at things that
 * exist. The instance methods need SetProtocol to have been called with a protocol whose
 * AnalysisProtocol is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Data;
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

        /// <summary>既定の検出の手順(しきい値で検出する)のメソッド名</summary>
        public const string Default_Detect_Method = "Threshold";

        /// <summary>既定のリンク(包含)のメソッド名</summary>
        public const string Default_Link_Method = "Include";

        /// <summary>検出対象の一覧が変わった</summary>
        public event Action UpdateObjectDetectSettingListEvent = () => { };

        /// <summary>リンクの木が変わった</summary>
        public event Action UpdateObjectLinkSettingEvent = () => { };

        /// <summary>解析を行うかが変わった</summary>
        public event Action UpdateExcuteAnalysisFlagEvent = () => { };

        /// <summary>解析する Z・タイムポイントが変わった(引数: 系列だけが変わったか)</summary>
        public event Action<bool> UpdateAnalysisSequenceSettingEvent = isChangedOnlySeries => { };

        /// <summary>今の測定プロトコル</summary>
        public MeasurementProtocol Source { get; private set; }

        /// <summary>今の解析プロトコル</summary>
        public AnalysisProtocol AnalysisProtocol => this.Source?.AnalysisProtocol;

        /// <summary>
        /// 測定プロトコルの解析プロトコルを今のものにする
        /// </summary>
        public void SetProtocol(MeasurementProtocol protocol)
        {
            // Only the reference is stored and no event fires. Later edits change this protocol
            // object in place.
            this.Source = protocol;
        }

        /// <summary>検出対象の一覧を差し替える</summary>
        public void UpdateObjectDetectSettingList(List<ObjectDetectSetting> settings)
        {
            // Throws when no protocol has been set, because AnalysisProtocol is then null.
            this.AnalysisProtocol.ObjectDetectSettingList = settings;
            // Each event starts with an empty handler, so it can be raised without a null check.
            this.UpdateObjectDetectSettingListEvent();
        }

        /// <summary>リンクの木を差し替える</summary>
        public void UpdateObjectLinkSetting(ObjectLinkSetting setting)
        {
            this.AnalysisProtocol.ObjectLinkSetting = setting;
            this.UpdateObjectLinkSettingEvent();
        }

        /// <summary>解析を行うかを設定する</summary>
        public void UpdateExcuteAnalysis(bool doAnalyze)
        {
            this.AnalysisProtocol.DoAnalyze = doAnalyze;
            this.UpdateExcuteAnalysisFlagEvent();
        }

        /// <summary>
        /// 解析する Z(対象と系列)とタイムポイントの系列を設定する。系列は "1,3,5" の形(番号をカンマで区切る。空はすべて)。
        /// </summary>
        public void UpdateUpdateAnalysisSequenceSetting(bool filedAnalysis, ZTargetType zTarget, string zSeriesItems, string tSeriesItems, bool isChangedOnlySeries)
        {
            // The existing setting object is edited in place rather than replaced, so anyone
            // holding it sees the new values.
            var setting = this.AnalysisProtocol.AnalysisSequenceSetting;
            setting.FiledAnalysis = filedAnalysis;
            setting.ZTarget = zTarget;
            setting.ZSeries.Items = zSeriesItems;
            setting.TSeries.Items = tSeriesItems;
            // The flag is only passed on to listeners; the same fields are written either way.
            this.UpdateAnalysisSequenceSettingEvent(isChangedOnlySeries);
        }

        /// <summary>
        /// リンクの木のノードが表す検出対象の名前(重複なし、木の順)
        /// </summary>
        public List<string> GetLinkedObjectDetectList()
        {
            // The ?. lets this run before a protocol is set, and then it returns an empty list.
            var link = this.AnalysisProtocol?.ObjectLinkSetting;
            if (link == null)
            {
                return new List<string>();
            }
            // Nodes with no target are skipped. Distinct keeps the first occurrence, so the order
            // is that of GetNodes.
            return link.GetNodes().Select(node => node.TrgetNode).Where(name => name != null).Distinct().ToList();
        }

        /// <summary>
        /// 検出オブジェクトごとの輪郭の表示設定。表示設定のないオブジェクトには既定の設定を作って解析プロトコルに加える。
        /// </summary>
        public List<RegionViewSetting> GetRegionViewSettingList()
        {
            // The view setting is created on first use. This step and the additions below change
            // the protocol as a side effect of reading it.
            if (this.AnalysisProtocol.ViewSetting == null)
            {
                this.AnalysisProtocol.ViewSetting = new AnalysisViewSetting();
            }
            var settings = this.AnalysisProtocol.ViewSetting.RegionViewSettingList;
            var result = new List<RegionViewSetting>();
            // The result follows the order of the detection list. Stored entries for objects that
            // are no longer detected stay in the list but are not returned.
            foreach (var detect in this.AnalysisProtocol.ObjectDetectSettingList)
            {
                // Matched by Name, so after a Name change a new default setting is added and the
                // old one is kept.
                var setting = settings.FirstOrDefault(item => item.Name == detect.Name);
                if (setting == null)
                {
                    setting = new RegionViewSetting { Name = detect.Name, Caption = detect.Caption };
                    settings.Add(setting);
                }
                result.Add(setting);
            }
            return result;
        }

        /// <summary>
        /// 解析に使えるチャネル(撮像する、有効なチャネル)
        /// </summary>
        public static List<Channel> GetCanUseChannel(ImagingProtocol protocol)
        {
            // A channel is usable only if it is enabled. The order is that of ChannelList, which
            // UpdateRefChannel uses to pick its first channel.
            return protocol.ChannelList.Where(ch => ch.IsEnabled).ToList();
        }

        /// <summary>
        /// チャネル channelNumber の対象を一つ検出し、その数を数える解析プロトコル(解析は行う設定)
        /// </summary>
        public static AnalysisProtocol GetDefaultAnalysisProtocol(int channelNumber)
        {
            // Name and caption are both Object1.
            var detect = GetDefaultObjectDetectSetting(Default_Object_Name, Default_Object_Name, channelNumber);
            var protocol = new AnalysisProtocol { DoAnalyze = true };
            protocol.ObjectDetectSettingList.Add(detect);
            // GetLinkTreeName reads the first detection, so it must already be in the list; here
            // it gives Link_Object1.
            string linkName = AnalysisProtocolNameManager.GetLinkTreeName(protocol);
            protocol.ObjectLinkSetting = GetDefaultObjectLinkSetting(linkName, AnalysisProtocolNameManager.GetLinkTreeCaption(protocol), detect);
            // The count feature targets the link tree, not the object.
            protocol.FeatureSetting = GetDefaultFeatureSetting(linkName, NodeType.Link);
            return protocol;
        }

        /// <summary>
        /// 検出対象 objectDetectSetting だけを結ぶリンク(根のノードはリンクの編集画面と同じく GetLinkName で名付ける: Link1)
        /// </summary>
        public static ObjectLinkSetting GetDefaultObjectLinkSetting(string linkName, string linkCaption, ObjectDetectSetting objectDetectSetting)
        {
            var link = new ObjectLinkSetting { Name = linkName, Caption = linkCaption };
            // A temporary protocol holding only this link lets GetLinkName pick a Link number that
            // the tree's own name does not already use.
            link.Root = new RootLinkSetting { Name = AnalysisProtocolNameManager.GetLinkName(new AnalysisProtocol { ObjectLinkSetting = link }), Caption = objectDetectSetting.Caption, TrgetNode = objectDetectSetting.Name };
            return link;
        }

        /// <summary>
        /// チャネル refChannel の画像でしきい値以上の画素を物体として検出し、領域として読む検出対象
        /// </summary>
        public static ObjectDetectSetting GetDefaultObjectDetectSetting(string name, string caption, int refChannel)
        {
            var setting = new ObjectDetectSetting { Name = name, Caption = caption, ReferenceChannel = refChannel };
            // Two steps in order: threshold, then labeling.
            string[] methodNames = { Default_Detect_Method, "Labeling" };
            for (int i = 0; i < methodNames.Length; i++)
            {
                // 出力は手順の途中の出力の名前の形(対象名[番号]メソッド名)にする。
                var method = Analysis.ImagingMethodInfoProvider.GetImagingMethodInfo(methodNames[i]).ToImagingMethod();
                // Example: name Object1 gives Object1[1]Threshold and Object1[2]Labeling.
                // GetReferanceObjectList finds such outputs by their "name[" prefix.
                method.OutputObjectName = name + "[" + (i + 1) + "]" + methodNames[i];
                setting.ImagingAlgorithm.Add(method);
            }
            return setting;
        }

        /// <summary>
        /// 検出対象 detectSetting を親に包含(1:1)で結ぶ、名前 linkName のノード(親は呼ぶ側が決める)
        /// </summary>
        public static SubLinkSetting GetDefaultSubLinkSetting(string linkName, ObjectDetectSetting detectSetting)
        {
            // The relationship and the link method are fixed, and the caller attaches the node to
            // a parent.
            return new SubLinkSetting
            {
                Name = linkName,
                Caption = detectSetting.Caption,
                TrgetNode = detectSetting.Name,
                Relationship = RelationshipType.OneToOne,
                ImagingMethod = Analysis.ImagingMethodInfoProvider.GetImagingMethodInfo(Default_Link_Method).ToImagingMethod(),
            };
        }

        /// <summary>
        /// リンクの木の各ノードについて、そのノードの検出対象の結ばれ方が正しいか:
        /// Item1 は 1:1 と 1:多 の両方で結ばれていないこと、Item2 は 1:1 で二度以上結ばれていないこと(根は 1:1 に数える)。
        /// </summary>
        public static Dictionary<ITargetNode, Tuple<bool, bool>> CheckRelationOfTargetNode(ObjectLinkSetting linkSetting)
        {
            // Nodes are listed once so that each can be compared with all the others, which takes
            // time growing with the square of the node count.
            var nodes = linkSetting.GetNodes().ToList();
            var result = new Dictionary<ITargetNode, Tuple<bool, bool>>();
            foreach (var node in nodes)
            {
                // The nodes that share a target include the node itself.
                var same = nodes.Where(n => n.TrgetNode == node.TrgetNode).ToList();
                // Every relationship other than OneToMany counts here. Example: two OneToOne nodes
                // on A give 2, so Item2 is false for both; one OneToOne and one OneToMany on A
                // make Item1 false for both.
                int oneToOne = same.Count(n => n.Relationship != RelationshipType.OneToMany);
                bool mixed = oneToOne > 0 && same.Any(n => n.Relationship == RelationshipType.OneToMany);
                // Nodes that share a target always get the same pair.
                result[node] = Tuple.Create(!mixed, oneToOne <= 1);
            }
            return result;
        }

        /// <summary>
        /// 検出対象 objectName のラベル label の領域が属するリンクの木: 見つかれば true と、その木のユニーク番号(関連付け番号)
        /// uniqueId と、そのオブジェクトの特徴量テーブルの ID objectId。見つからなければ false(値は変えない)。
        /// </summary>
        public static bool GetTargetTableID(LinkTrees linkTrees, string objectName, int label, ref int uniqueId, ref int objectId)
        {
            if (linkTrees == null)
            {
                return false;
            }
            // A tree can be found through both dictionaries, so Distinct searches the same tree
            // object only once.
            var trees = linkTrees.TreeFromLinkUIDDic.Values.Concat(linkTrees.TreeFromLinkOIDDic.Values).Distinct();
            // The paths are those of link nodes whose detected object is objectName and that have
            // a path. If there are none, the loops below find nothing.
            var paths = linkTrees.LinkNameToDetectNameDic.Where(p => p.Value == objectName && linkTrees.NodePath.ContainsKey(p.Key)).Select(p => linkTrees.NodePath[p.Key]).ToList();
            foreach (var tree in trees)
            {
                foreach (var path in paths)
                {
                    LinkTreeNode node;
                    try
                    {
                        // A branch missing from this tree shows up as ArgumentOutOfRangeException,
                        // which is caught below to move to the next path.
                        node = tree.GetNode(path);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // この木にはそのノードまでの枝が無い
                        continue;
                    }
                    // The label's position in ObjectIndices selects the same position in
                    // UniqueIndices. The upper bound covers lists of different lengths.
                    int index = node.ObjectIndices.IndexOf(label);
                    if (index >= 0 && index < node.UniqueIndices.Count)
                    {
                        uniqueId = tree.UniqueID;
                        objectId = node.UniqueIndices[index];
                        // The first match wins, in tree order and then path order. uniqueId and
                        // objectId are written only here.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 検出対象が参照するチャネル(撮像プロトコルに無ければ null)
        /// </summary>
        public static Channel GetRefChannel(ObjectDetectSetting setting, ImagingProtocol protocol)
        {
            // A null protocol gives null; setting must not be null.
            return protocol?.ChannelList.FirstOrDefault(ch => ch.Number == setting.ReferenceChannel);
        }

        /// <summary>
        /// 各検出対象の手順が入力に使う、他の検出対象(その結果か、"対象名[番号]メソッド名" の途中の出力)。値は(参照先の一覧での位置, 参照先)の組。
        /// </summary>
        public static Dictionary<ObjectDetectSetting, HashSet<Tuple<int, ObjectDetectSetting>>> GetReferanceObjectList(List<ObjectDetectSetting> settings)
        {
            var result = new Dictionary<ObjectDetectSetting, HashSet<Tuple<int, ObjectDetectSetting>>>();
            foreach (var setting in settings)
            {
                var refs = new HashSet<Tuple<int, ObjectDetectSetting>>();
                // Each input name is tested against every other setting: the exact name, or a
                // "name[" prefix, counts. So Object1[2]Labeling refers to Object1, while Object10
                // does not match Object1.
                foreach (string input in GetInputNames(setting))
                {
                    for (int i = 0; i < settings.Count; i++)
                    {
                        var other = settings[i];
                        // A setting never refers to itself. Tuple compares by value, so the
                        // HashSet drops repeats.
                        if (other != setting && (input == other.Name || input.StartsWith(other.Name + "[", StringComparison.Ordinal)))
                        {
                            // i is the index in settings, so the pairs follow that list's order.
                            refs.Add(Tuple.Create(i, other));
                        }
                    }
                }
                result[setting] = refs;
            }
            return result;
        }

        /// <summary>
        /// 検出対象の手順の入力パラメータが指す名前(空でないもの)
        /// </summary>
        private static IEnumerable<string> GetInputNames(ObjectDetectSetting setting)
        {
            foreach (var method in setting.ImagingAlgorithm)
            {
                Welbetor.LS.ICM.Models.ModelData.Primitive.ImagingMethodInfo info;
                // A method with no registered info adds no inputs instead of failing.
                if (!Analysis.ImagingMethodInfoProvider.MethodInfoDic.TryGetValue(method.MethodName, out info))
                {
                    continue;
                }
                // Only parameters declared as analysis-object values count as inputs; parameters
                // of other value types are ignored.
                var inputNames = info.ParamValueAndInfos.Where(p => p.ValueInfo is Welbetor.LS.ICM.Models.ModelData.Primitive.AnalysisObjectValueInfo).Select(p => p.ParametaName).ToList();
                foreach (var param in method.ParameterList.Where(p => inputNames.Contains(p.Name)))
                {
                    // Values that are not strings, and empty strings, are skipped.
                    if (param.ValueObj is string name && name.Length > 0)
                    {
                        yield return name;
                    }
                }
            }
        }

        /// <summary>
        /// 対象 targetName(リンクまたは検出対象)の数を求める特徴量の設定
        /// </summary>
        public static FeatureSetting GetDefaultFeatureSetting(string targetName, NodeType nodeType)
        {
            // nodeType is not read.
            var setting = new FeatureSetting();
            setting.FeatureTargetList.Add(new FeatureTarget { TargetNode = targetName, FeatureType = Default_Feature_Type, Caption = Default_Feature_Type });
            return setting;
        }

        /// <summary>
        /// 解析に使えないチャネルを指す検出対象・特徴量を、使える最初のチャネル(無ければ 1)に向け直す
        /// </summary>
        public static void UpdateRefChannel(ref MeasurementProtocol protocol)
        {
            // Numbers of the enabled channels, in list order.
            var usable = GetCanUseChannel(protocol.ImagingProtocol).Select(ch => ch.Number).ToList();
            // With no enabled channel, references go to channel 1, which is then not in the usable
            // list.
            int first = usable.Count > 0 ? usable[0] : 1;
            foreach (var detect in protocol.AnalysisProtocol.ObjectDetectSettingList.Where(d => !usable.Contains(d.ReferenceChannel)))
            {
                detect.ReferenceChannel = first;
            }
            // A missing FeatureSetting is treated as empty, and feature targets with no channel
            // are left alone.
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
            // Example: with 5 slices, the series 1,3,7 is reset to all slices. A null list is left
            // as it is.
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
        /// <summary>チャネルの元画像の名前の頭(後にチャネル番号が付く。例: SrcCh1)</summary>
        public const string SRCCH = "SrcCh";

        /// <summary>一つ前の処理の出力の名前</summary>
        public const string PREVIOUSOUTPUT = "PreviousOutput";

        /// <summary>
        /// リンク(対象の関係の木)の名前(最初の検出対象の名前から作る。例: Object1 は Link_Object1)
        /// </summary>
        public static string GetLinkTreeName(AnalysisProtocol protocol)
        {
            // First() throws on an empty detection list, so at least one object must exist.
            return "Link_" + protocol.ObjectDetectSettingList.First().Name;
        }

        /// <summary>
        /// リンクの表示名(例: Object1 は "Object1 Link")
        /// </summary>
        public static string GetLinkTreeCaption(AnalysisProtocol protocol)
        {
            return protocol.ObjectDetectSettingList.First().Caption + " Link";
        }

        /// <summary>使われている名前と同じ名前を付けた時の説明</summary>
        public const string Error_SameName_Message = "The name is already used.";

        /// <summary>名前が空の時の説明</summary>
        public const string Error_Empty_Message = "Enter a name.";

        /// <summary>名前が長すぎる時の説明(書式: 最大の文字数)</summary>
        public const string Error_TooLong_Message = "Enter a name of {0} characters or fewer.";

        /// <summary>
        /// 新しい検出対象の名前: 解析プロトコルにも usedNames(編集を始めた時にあった名前)にも無い、最小の番号の "Object番号"
        /// </summary>
        public static string GetDetectObjectName(AnalysisProtocol protocol, List<string> usedNames)
        {
            // usedNames keeps names from the start of editing taken even after their objects are
            // deleted, and null counts as none. Example: Object1 and Object3 taken gives Object2.
            var names = new HashSet<string>(protocol.ObjectDetectSettingList.Select(setting => setting.Name).Concat(usedNames ?? new List<string>()));
            return GetNumberedName("Object", names);
        }

        /// <summary>
        /// 新しい検出対象の表示名: 解析プロトコルの検出対象の表示名に無い、最小の番号の "Object番号"
        /// </summary>
        public static string GetDetectObjectCaption(AnalysisProtocol protocol)
        {
            // Only captions are compared here, so a caption can equal another object's Name.
            return GetNumberedName("Object", new HashSet<string>(protocol.ObjectDetectSettingList.Select(setting => setting.Caption)));
        }

        /// <summary>
        /// リンクの木に加えるノードの名前: 木の名前にもノードの名前にも無い、最小の番号の "Link番号"
        /// </summary>
        public static string GetLinkName(AnalysisProtocol protocol)
        {
            var link = protocol.ObjectLinkSetting;
            // The tree's own name is included so that no node gets it. With no link tree, the
            // answer is Link1.
            var names = new HashSet<string>(link == null ? Enumerable.Empty<string>() : link.GetNodes().Select(node => node.Name).Concat(new[] { link.Name }));
            return GetNumberedName("Link", names);
        }

        /// <summary>
        /// 表示名に使えない名前。ICM の解析プロトコルにはリンクの木が一つだけあり、分類・後処理の手順は無いので、
        /// 使われている名前になるのはリンクの木の表示名だけ: containingObjectLinkSetting と includingSelf(木の表示名そのものを編集していない)の時に入る。
        /// </summary>
        public static HashSet<string> GetCaptionList(AnalysisProtocol protocol, bool includingSelf, bool containingClassification, bool containingObjectLinkSetting, bool containingPostActionList)
        {
            var list = new HashSet<string>();
            // The classification and post-action flags are not read. The set is empty unless all
            // three conditions hold.
            if (containingObjectLinkSetting && includingSelf && protocol?.ObjectLinkSetting?.Caption != null)
            {
                list.Add(protocol.ObjectLinkSetting.Caption);
            }
            return list;
        }

        /// <summary>
        /// 表示名が空でなく、usedNames(大文字小文字を区別しない)に無ければ true。そうでなければ false と説明。
        /// </summary>
        public static bool CheckCaption(string caption, HashSet<string> usedNames, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(caption))
            {
                message = Error_Empty_Message;
            }
            else if (usedNames != null && usedNames.Any(name => string.Equals(name, caption, StringComparison.CurrentCultureIgnoreCase)))
            {
                // Any uses CurrentCultureIgnoreCase rather than the set's own comparer, so
                // "object1" clashes with "Object1".
                message = Error_SameName_Message;
            }
            // The empty check comes first, so a blank caption reports only that problem.
            return message == null;
        }

        /// <summary>検出対象の表示名の検査(maxLength 文字まで)</summary>
        public static bool CheckCaptionOfObjectDetect(string caption, HashSet<string> usedNames, out string message, int maxLength)
        {
            // Both public checks share the private overload, which tests in order: empty,
            // duplicate, then length.
            return CheckCaption(caption, usedNames, maxLength, out message);
        }

        /// <summary>リンクの木の表示名の検査(maxLength 文字まで)</summary>
        public static bool CheckCaptionOfLinkTree(string caption, HashSet<string> usedNames, out string message, int maxLength)
        {
            return CheckCaption(caption, usedNames, maxLength, out message);
        }

        private static bool CheckCaption(string caption, HashSet<string> usedNames, int maxLength, out string message)
        {
            if (!CheckCaption(caption, usedNames, out message))
            {
                return false;
            }
            // This runs after the empty test, so caption is not null here. Example: maxLength 10
            // and a 12-character caption fail with the formatted message.
            if (caption.Length > maxLength)
            {
                message = string.Format(Error_TooLong_Message, maxLength);
                return false;
            }
            return true;
        }

        private static string GetNumberedName(string head, HashSet<string> usedNames)
        {
            int number = 1;
            // Counts up from 1. The HashSet's default comparer is case-sensitive here, unlike
            // CheckCaption.
            while (usedNames.Contains(head + number))
            {
                number++;
            }
            return head + number;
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
            // No protocol, or analysis turned off, counts as valid.
            if (analysis == null || !analysis.DoAnalyze)
            {
                return true;
            }

            var usable = AnalysisProtocolProvider.GetCanUseChannel(protocol.ImagingProtocol).Select(ch => ch.Number).ToList();
            var objectNames = analysis.ObjectDetectSettingList.Select(d => d.Name).ToList();
            // The checks stop at the first problem, in the order channel, link node, feature, and
            // only that problem is reported.
            var badChannel = analysis.ObjectDetectSettingList.FirstOrDefault(d => !usable.Contains(d.ReferenceChannel));
            if (badChannel != null)
            {
                exception = new InvalidOperationException("Object [" + badChannel.Name + "] refers to channel " + badChannel.ReferenceChannel + ", which is not imaged.");
                return false;
            }

            // No link tree counts as no nodes.
            var links = analysis.ObjectLinkSetting?.GetNodes() ?? Enumerable.Empty<ITargetNode>();
            var badLink = links.FirstOrDefault(l => !objectNames.Contains(l.TrgetNode));
            if (badLink != null)
            {
                exception = new InvalidOperationException("Link node [" + badLink.TrgetNode + "] is not a detected object.");
                return false;
            }

            // A feature may target a detected object or the link tree itself.
            var nodes = objectNames.Concat(new[] { analysis.ObjectLinkSetting?.Name }).ToList();
            // A missing FeatureSetting gives null here, and the protocol passes.
            var badFeature = analysis.FeatureSetting?.FeatureTargetList.FirstOrDefault(f => !nodes.Contains(f.TargetNode));
            if (badFeature != null)
            {
                exception = new InvalidOperationException("Feature [" + badFeature.Caption + "] refers to [" + badFeature.TargetNode + "], which is neither an object nor the link.");
                return false;
            }
            return true;
        }
    }
}
