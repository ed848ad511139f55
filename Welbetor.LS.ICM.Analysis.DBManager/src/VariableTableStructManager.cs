/*
 * Derives the variable part of the analysis database from protocol settings. GetTablesAndFeatures
 * turns each detection setting, and the optional link setting, into an object table entry with its
 * feature columns. The link setting also yields a link table entry and one LinkInfo per distinct
 * tree node. GetFeatures supplies the double-typed feature columns for one object name.
 * GetSTATimeFeatureColumns later takes tables and columns that already carry IDs and expands them
 * into aggregate columns, each tied back to its source table and column through CreateSTAColumn.
 * The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using BasicSQLite = Welbetor.LS.ICM.Analysis.DBManager.Basic.SQLite;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// 解析プロトコルから決まる可変のテーブル(オブジェクト、リンク、集計)の構成を作る
    /// </summary>
    internal class VariableTableStructManager
    {
        /// <summary>
        /// オブジェクトテーブル1つ分の追加情報
        /// </summary>
        internal class TableAddInfo
        {
            public string Caption { get; set; }
            public List<ColumnInfo> FeatureList { get; set; }
        }

        /// <summary>
        /// リンクテーブル1つ分の追加情報(LinkNodeInfoListはリンクカラム名と表示名)
        /// </summary>
        internal class ObjectLinkTableAddInfo
        {
            public string TableCaption { get; set; }
            public List<Tuple<string, string>> LinkNodeInfoList { get; set; }
        }

        /// <summary>
        /// 追加するテーブルの一覧(キーはオブジェクト名)
        /// </summary>
        internal class TablesAddInfo
        {
            public Dictionary<string, TableAddInfo> TableNameKeyTablesAddInfo { get; } = new Dictionary<string, TableAddInfo>();
            public Dictionary<string, ObjectLinkTableAddInfo> ObjectLinkTablesAddInfoList { get; } = new Dictionary<string, ObjectLinkTableAddInfo>();
            public List<LinkInfo> LinkInfoList { get; } = new List<LinkInfo>();
        }

        /// <summary>
        /// 検出オブジェクトごとのオブジェクトテーブルと、リンクオブジェクトのオブジェクトテーブル・リンクテーブルを求める。
        /// オブジェクトがなければnull。
        /// </summary>
        public TablesAddInfo GetTablesAndFeatures(FeatureSetting featureSetting, ObjectLinkSetting objectLinkSetting, List<ObjectDetectSetting> objectDetectSettingList)
        {
            // A null list is treated as empty, so a call with only a link setting still builds its
            // tables.
            var detects = objectDetectSettingList ?? new List<ObjectDetectSetting>();
            // Null comes back only when there is neither a detection nor a link setting; in every
            // other case the result holds at least one table.
            if (detects.Count == 0 && objectLinkSetting == null)
            {
                return null;
            }
            var tables = new TablesAddInfo();
            foreach (var detect in detects)
            {
                // Dictionary.Add throws ArgumentException when two detection settings share a
                // Name. The caption falls back to the name when none is set.
                tables.TableNameKeyTablesAddInfo.Add(detect.Name, new TableAddInfo() { Caption = detect.Caption ?? detect.Name, FeatureList = GetFeatures(featureSetting, detect.Name) });
            }
            if (objectLinkSetting != null)
            {
                string caption = objectLinkSetting.Caption ?? objectLinkSetting.Name;
                // The link object gets its own object table in the same dictionary, so its Name
                // must differ from every detection name or Add throws.
                tables.TableNameKeyTablesAddInfo.Add(objectLinkSetting.Name, new TableAddInfo() { Caption = caption, FeatureList = GetFeatures(featureSetting, objectLinkSetting.Name) });
                // 木のノードが表す検出対象(重複なし、木の順)
                var nodes = objectLinkSetting.GetNodes().Select(node => node.TrgetNode).Where(name => name != null).Distinct().ToList();
                var linkNodes = new List<Tuple<string, string>>();
                // Each node yields one link column, named by appending ObjectData.CID.Name to the
                // node name, and one LinkInfo tying the link table to that node's object table.
                foreach (var node in nodes)
                {
                    // One link column a linked object holds that object's ID, -1 when there is none.
                    string column = node + ObjectData.CID.Name;
                    // The display name comes from the detection setting with the same name; a node
                    // with no such setting keeps its own name as caption.
                    var detect = detects.FirstOrDefault(item => item.Name == node);
                    linkNodes.Add(Tuple.Create(column, detect?.Caption ?? node));
                    tables.LinkInfoList.Add(new LinkInfo()
                    {
                        ObjectLinkTableName = objectLinkSetting.Name + ObjectLinkData.Suffix_Table_Name,
                        TargetObjectTableName = node + ObjectData.Suffix_Table_Name,
                        LinkColumnName = column,
                    });
                }
                // Keyed and captioned like the link object's own object table, so both entries
                // share one name.
                tables.ObjectLinkTablesAddInfoList.Add(objectLinkSetting.Name, new ObjectLinkTableAddInfo() { TableCaption = caption, LinkNodeInfoList = linkNodes });
            }
            return tables;
        }

        /// <summary>
        /// オブジェクトの特徴量カラム(チャンネル指定のある特徴量はカラム名にチャンネルが付く)
        /// </summary>
        private static List<ColumnInfo> GetFeatures(FeatureSetting featureSetting, string objectName)
        {
            var list = new List<ColumnInfo>();
            // Missing settings or feature targets give an empty list rather than null, so every
            // table entry gets a usable FeatureList.
            if (featureSetting?.FeatureTargetList == null)
            {
                return list;
            }
            foreach (var target in featureSetting.FeatureTargetList.Where(item => item.TargetNode == objectName))
            {
                // Channel-bound features get a suffix so one feature type on several channels maps
                // to distinct columns. For example, type Area with channel 2 becomes Area_Ch2;
                // without a channel the type itself is the name.
                string name = target.TargetChannel.HasValue ? target.FeatureType + "_Ch" + target.TargetChannel.Value : target.FeatureType;
                // Every feature column is double-typed, and the caption falls back to the
                // generated name.
                list.Add(new ColumnInfo()
                {
                    Name = name,
                    Caption = target.Caption ?? name,
                    Type = typeof(double),
                    Unit = target.Unit,
                    FeatureType = target.FeatureType,
                    TargetChannel = target.TargetChannel,
                    SourceObject = objectName,
                    IsFeature = true,
                    DataFlags = EDataFlags.None,
                });
            }
            return list;
        }

        /// <summary>
        /// 解析の種別(AutoFocus, Classfication, SingleCell, Tracking)が求める特徴量の統計
        /// </summary>
        private static readonly GroupFunctionType[] StatisticFunctions =
        {
            GroupFunctionType.Average, GroupFunctionType.Median, GroupFunctionType.StandardDeviation,
            GroupFunctionType.Sum, GroupFunctionType.Min, GroupFunctionType.Max,
        };

        /// <summary>
        /// 集計テーブルのカラム: オブジェクトテーブルごとのオブジェクト数(IDのCOUNT)と、
        /// 特徴量ごとにfunctionListの集計関数(解析の種別は、その統計StatisticFunctionsすべて)。
        /// </summary>
        public List<ColumnInfo> GetSTATimeFeatureColumns(Dictionary<TableInfo, List<ColumnInfo>> tableColumns, List<GroupFunctionType> functionList)
        {
            var list = new List<ColumnInfo>();
            // A requested function with a SQL mapping is kept as is; any other entry expands to
            // all six StatisticFunctions. Count is then dropped because counting is emitted once
            // per table below. Distinct removes repeats and keeps first order, so if Median is
            // mapped, [Median, an unmapped type, Median] gives Median, Average, StandardDeviation,
            // Sum, Min, Max. A null functionList throws.
            var functions = functionList
                .SelectMany(item => BasicSQLite.GroupFunctionToSQLFunctionDictionary.ContainsKey(item) ? new[] { item } : StatisticFunctions)
                .Where(item => item != GroupFunctionType.Count).Distinct().ToList();
            foreach (var table in tableColumns)
            {
                // A count column is built only for tables that have a column named like
                // ObjectData.CID, and it aggregates that ID column.
                var id = table.Value.FirstOrDefault(item => item.Name == ObjectData.CID.Name);
                if (id != null)
                {
                    // Named SourceName_Count with an int type, e.g. Cell_Count for a table whose
                    // SourceName is Cell.
                    list.Add(CreateSTAColumn(table.Key, id, table.Key.SourceName + "_" + GroupFunctionType.Count, table.Key.Caption + " " + GroupFunctionType.Count, typeof(int), GroupFunctionType.Count));
                }
                // Only columns flagged IsFeature are aggregated. Per table the output order is the
                // count column, then, for each feature, all functions in list order, e.g.
                // Cell_Area_Median, Cell_Area_Average.
                foreach (var feature in table.Value.Where(item => item.IsFeature))
                {
                    foreach (var function in functions)
                    {
                        list.Add(CreateSTAColumn(table.Key, feature, table.Key.SourceName + "_" + feature.Name + "_" + function, feature.Caption + " " + function, typeof(double), function));
                    }
                }
            }
            return list;
        }

        private static ColumnInfo CreateSTAColumn(TableInfo table, ColumnInfo target, string name, string caption, Type type, GroupFunctionType function)
        {
            // Count columns carry no unit since they hold a number of objects. The table ID and
            // column ID record which source the aggregate reads.
            return new ColumnInfo()
            {
                Name = name,
                Caption = caption,
                Type = type,
                Unit = function == GroupFunctionType.Count ? null : target.Unit,
                IsPrimary = false,
                IsFeature = true,
                GroupFunction = function,
                SourceObject = table.SourceName,
                STATargetTableID = table.ID,
                STATargetColumnID = target.ID,
                DataFlags = EDataFlags.None,
            };
        }
    }
}
