/*
 * A list of MapRecord entries that can be saved as XML, with a MapDirectory root and one MapRecord
 * element per entry whose attributes hold the folder, well and invariant-culture magnification.
 * Because MapRecord defines equality by value, the list's Contains, IndexOf and Remove find
 * records by their contents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// マップ画像のフォルダの一覧(マップフォルダの MapDirectory.xml)
    /// </summary>
    public class MapDirectory : List<MapRecord>
    {
        /// <summary>
        /// ファイルに保存する。
        /// </summary>
        public void Save(string path)
        {
            // A null FolderPath is saved as an empty string.
            new XElement("MapDirectory", this.Select(r => new XElement("MapRecord",
                new XAttribute(nameof(MapRecord.FolderPath), r.FolderPath ?? ""),
                new XAttribute(nameof(MapRecord.Well), r.Well),
                new XAttribute(nameof(MapRecord.Magnification), r.Magnification.ToString(CultureInfo.InvariantCulture))))).Save(path);
        }
    }

    /// <summary>
    /// マップ画像のフォルダ一つ(ウェルと倍率ごと)
    /// </summary>
    public class MapRecord : IEquatable<MapRecord>
    {
        /// <summary>マップフォルダから見たフォルダ</summary>
        public string FolderPath { get; set; }

        /// <summary>ウェル番号</summary>
        public int Well { get; set; }

        /// <summary>校正した倍率</summary>
        public decimal Magnification { get; set; }

        /// <summary>フォルダ、ウェル、倍率が同じなら同じ記録</summary>
        public bool Equals(MapRecord other)
        {
            // FolderPath is compared ordinally and case-sensitively. Magnifications 2 and 2.0 are
            // equal because decimal compares values.
            return other != null && other.FolderPath == FolderPath && other.Well == Well && other.Magnification == Magnification;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MapRecord);
        }

        public override int GetHashCode()
        {
            // A null folder hashes as "". Equal records therefore get equal hashes, since decimal
            // values that compare equal hash alike.
            return (FolderPath ?? "").GetHashCode() ^ Well ^ Magnification.GetHashCode();
        }
    }
}
