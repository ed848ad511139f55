/*
 * Keeps per-lens AF parameters as a list, together with file information, the names of lenses with
 * AF turned off, and a gain range. It reads and writes all of them as one XML element in
 * ICMSchemaUtil's namespace. Load treats each section as optional and keeps the property default
 * for any section that is missing. Save always writes every section, so a saved file loads back
 * with all of them. UpdateParameterList merges an older list into a newer one, with the old values
 * taking precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 対物レンズごとの AF パラメータの一覧(システム条件フォルダの AutoFocusParameterList.xml)
    /// </summary>
    [Serializable]
    public class AutoFocusParameterList : List<AutoFocusParameter>
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AutoFocusParameterList";

        /// <summary>
        /// Name of each per-lens child element; Load and Save both use it, so saved parameters are
        /// found again on reading.
        /// </summary>
        private const string Item_Element_Name = "AutoFocusParameter";

        /// <summary> 現在のファイルバージョン </summary>
        public const string Current_Version = "5.0";

        /// <summary> ファイル情報(古いファイルで無ければバージョン無し) </summary>
        public FileInformation FileInformation { get; set; } = new FileInformation { Name = Element_Name };

        /// <summary>
        /// AF を使わない対物レンズの製品名
        /// </summary>
        public string[] AFDisableLensNameList { get; set; } = new string[0];

        /// <summary>
        /// AF パラメータの上下限(ファイルに無ければ既定値)
        /// </summary>
        public AutoFocusParameterLimit Limit { get; set; } = new AutoFocusParameterLimit();

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static AutoFocusParameterList Load(string path)
        {
            // Only direct children of the root are read, each looked up by name in ns; children
            // outside that namespace are ignored.
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = ICMSchemaUtil.Load(path);
            var list = new AutoFocusParameterList();
            XElement info = element.Element(ns + "FileInformation");
            // Without a FileInformation element, the list keeps its initializer value, which has a
            // Name but no version.
            if (info != null)
            {
                list.FileInformation = FileInformation.GetInstance(info);
            }
            XElement disabled = element.Element(ns + nameof(AFDisableLensNameList));
            // A missing section keeps the empty array; otherwise each Name child adds its text in
            // file order, duplicates included.
            if (disabled != null)
            {
                list.AFDisableLensNameList = disabled.Elements(ns + "Name").Select(e => e.Value).ToArray();
            }
            XElement limit = element.Element(ns + nameof(Limit));
            // A Limit element replaces the whole default object, so the 0 to 3 gain range applies
            // only when the element is absent.
            if (limit != null)
            {
                list.Limit = (AutoFocusParameterLimit)SchemaObjectIO.FromElement(limit, typeof(AutoFocusParameterLimit));
            }
            // Every AutoFocusParameter child is appended in file order. None present gives an
            // empty list, and entries with the same ProductName are all kept.
            list.AddRange(element.Elements(ns + Item_Element_Name)
                .Select(e => (AutoFocusParameter)SchemaObjectIO.FromElement(e, typeof(AutoFocusParameter))));
            return list;
        }

        /// <summary>
        /// ファイルに保存します。
        /// </summary>
        public void Save(string path)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // GetElement is called on FileInformation, so FileInformation must be non-null here. A
            // null AFDisableLensNameList is written as an empty element, which Load reads back as
            // an empty array.
            var element = new XElement(ns + Element_Name,
                this.FileInformation.GetElement("FileInformation"),
                new XElement(ns + nameof(AFDisableLensNameList), (AFDisableLensNameList ?? new string[0]).Select(n => new XElement(ns + "Name", n))),
                SchemaObjectIO.ToElement(this.Limit, nameof(Limit), typeof(AutoFocusParameterLimit)),
                this.Select(p => SchemaObjectIO.ToElement(p, Item_Element_Name, typeof(AutoFocusParameter))));
            ICMSchemaUtil.Save(path, element);
        }

        /// <summary>
        /// パラメータの無い一覧(対物レンズごとの値は装置で設定する)
        /// </summary>
        public static AutoFocusParameterList GenDefault()
        {
            // The only default here with a version set; the creation time is taken at the moment
            // of the call.
            return new AutoFocusParameterList { FileInformation = new FileInformation { Name = Element_Name, Version = Current_Version, CreateTime = DateTimeOffset.Now, CreateUser = "Welbetor" } };
        }

        /// <summary>
        /// CV1000 用(ICM と同じく対物レンズごとの値は装置で設定する)
        /// </summary>
        public static AutoFocusParameterList GenDefault_CV1000()
        {
            // Returns a fresh instance from GenDefault, so the two defaults never share a list.
            return GenDefault();
        }

        /// <summary>
        /// 古い一覧の値を新しい一覧に移す(同じ製品名のレンズは置き換え、無いものは加える)
        /// </summary>
        public static void UpdateParameterList(AutoFocusParameterList newParam, AutoFocusParameterList oldParam)
        {
            // oldParam must be non-null. For each old entry, every new entry with the same
            // ProductName is removed and the old one is appended, so old values win and replaced
            // lenses move to the end: new [A, B] and old [B', C] become [A, B', C]. If oldParam
            // holds one lens twice, the last one is kept.
            foreach (AutoFocusParameter item in oldParam)
            {
                newParam.RemoveAll(p => p.ProductName == item.ProductName);
                newParam.Add(item);
            }
            // Union keeps newParam's names first, then adds old names not yet present, dropping
            // duplicates: ["X"] with ["X", "Y"] gives ["X", "Y"]. A null old list counts as empty,
            // but newParam's own list must be non-null.
            newParam.AFDisableLensNameList = newParam.AFDisableLensNameList.Union(oldParam.AFDisableLensNameList ?? new string[0]).ToArray();
        }
    }

    /// <summary>
    /// AF パラメータの上下限
    /// </summary>
    [Serializable]
    public class AutoFocusParameterLimit
    {
        /// <summary> AF のゲイン(既定 0 から 3) </summary>
        public AutoFocusParameterRange GAINLimit { get; set; } = new AutoFocusParameterRange { Min = 0, Max = 3 };
    }

    /// <summary>
    /// AF パラメータの範囲
    /// </summary>
    [Serializable]
    public class AutoFocusParameterRange
    {
        public int Min { get; set; }

        public int Max { get; set; }
    }

    /// <summary>
    /// 一つの対物レンズの AF パラメータ(検出するピークと液浸・レンジの組み合わせごと)
    /// </summary>
    [Serializable]
    public class AutoFocusParameter
    {
        /// <summary> 対物レンズの製品名 </summary>
        public string ProductName { get; set; }

        /// <summary> 第1ピーク(全試料、短レンジ) </summary>
        public AutoFocusPeakParameter Peak1AnyShortParameter { get; set; }

        /// <summary> 第2ピーク(液体、短レンジ) </summary>
        public AutoFocusPeakParameter Peak2LiqShortParameter { get; set; }

        /// <summary> 第2ピーク(空気、長レンジ) </summary>
        public AutoFocusPeakParameter Peak2AirLongParameter { get; set; }

        /// <summary> 第2ピーク(液体、長レンジ) </summary>
        public AutoFocusPeakParameter Peak2LiqLongParameter { get; set; }
    }

    /// <summary>
    /// AF ユニットに送るピーク検出のパラメータ
    /// </summary>
    [Serializable]
    public class AutoFocusPeakParameter
    {
        /// <summary> ゲイン </summary>
        public int GAIN { get; set; }

        /// <summary> 記録しきい値 </summary>
        public int RECTHRESH { get; set; }

        /// <summary> 平均回数1 </summary>
        public int AVRGNUM1 { get; set; }

        /// <summary> 平均回数2 </summary>
        public int AVRGNUM2 { get; set; }

        /// <summary> カバーガラス範囲 </summary>
        public int CGRANGE { get; set; }

        /// <summary> 観察オフセット </summary>
        public int OBSOFFSET { get; set; }

        /// <summary> 記録長 </summary>
        public int RECLEN { get; set; }

        /// <summary> 記録間隔(null なら装置の値のまま) </summary>
        public int? RECINTERVAL { get; set; }
    }
}
