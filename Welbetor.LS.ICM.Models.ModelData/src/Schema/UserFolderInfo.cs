/*
 * Keeps the data root folder and a most-recent-first list of roots used before, serializes both to
 * an XML element, and builds default root and experiment folder paths from FolderUtil. Adding or
 * removing a history entry edits the list in place and then raises ChangeRootPathHistory, so
 * listeners see the list already changed. Assigning RootPathHistory directly raises nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ユーザー定義フォルダ情報(データ保存先のルートとその履歴)
    /// </summary>
    [Serializable]
    public class UserFolderInfo
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "UserFolderInfo";

        /// <summary> 履歴の要素名 </summary>
        public const string RootPathHistory_Element_Name = "RootPathHistory";

        /// <summary> データ保存先のルート </summary>
        public string RootPath { get; set; }

        /// <summary> これまでに使ったルートの履歴 </summary>
        public List<string> RootPathHistory { get; set; } = new List<string>();

        /// <summary>
        /// path を履歴の先頭に置く(同じパスが履歴にあれば、そこから先頭へ移す)
        /// </summary>
        public void AddRootPathHistory(string path)
        {
            // List.Remove drops only the first equal entry, so moving a path to the front keeps
            // the list free of repeats only if it had none before. For example, history [A, B]
            // with B added becomes [B, A].
            this.RootPathHistory.Remove(path);
            this.RootPathHistory.Insert(0, path);
            this.ChangeRootPathHistory();
        }

        /// <summary>履歴が変わった</summary>
        public event Action ChangeRootPathHistory = delegate { };

        /// <summary>
        /// 履歴からパスを除き、変更を通知する。
        /// </summary>
        public void RemoveRootPathHistory(string path)
        {
            // Removing a path that is not in the list still raises the event.
            this.RootPathHistory.Remove(path);
            this.ChangeRootPathHistory();
        }

        /// <summary>
        /// インスタンスを取得します。RootPath は必須、履歴は省略可。
        /// </summary>
        public static UserFolderInfo GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The (string) conversion gives null rather than throwing when RootPath is missing.
            var info = new UserFolderInfo { RootPath = (string)element.Attribute(ns + "RootPath") };
            XElement history = element.Element(ns + RootPathHistory_Element_Name);
            // Without a history element, the empty list from the property initializer is kept.
            if (history != null)
            {
                info.RootPathHistory = history.Elements(ns + "Value").Select(e => (string)e).ToList();
            }

            return info;
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "RootPath", this.RootPath);
            // The history element is written even when it is empty, so reading it back gives an
            // empty list. A null RootPath leaves the attribute out, which GetInstance reads back
            // as null.
            element.Add(new XElement(ns + RootPathHistory_Element_Name, this.RootPathHistory.Select(p => new XElement(ns + "Value", p))));
            return element;
        }

        /// <summary>
        /// 既定のルート(D:\YRoot)を持つインスタンスを生成します。
        /// </summary>
        /// <summary>
        /// 既定の実験フォルダ(既定のルートフォルダの Experiment)
        /// </summary>
        public static string GetDefaultExperimentFolder()
        {
            return Path.Combine(FolderUtil.Root_Folder_Drive, FolderUtil.Root_Folder, Experiment_Folder);
        }

        /// <summary>
        /// drive(ドライブのルート)の上の既定の実験フォルダ
        /// </summary>
        public static string GetDefaultExperimentFolder(string drive)
        {
            return Path.Combine(drive, FolderUtil.Root_Folder, Experiment_Folder);
        }

        private const string Experiment_Folder = "Experiment";

        public static UserFolderInfo GenDefault()
        {
            // The root itself seeds the history, so the default root is listed from the start.
            string root = Path.Combine(FolderUtil.Root_Folder_Drive, FolderUtil.Root_Folder);
            return new UserFolderInfo
            {
                RootPath = root,
                RootPathHistory = new List<string> { root },
            };
        }
    }
}
