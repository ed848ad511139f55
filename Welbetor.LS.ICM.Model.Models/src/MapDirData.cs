/*
 * Keeps the image folders recorded by map imaging and stores them as XML. The file has a MapDir
 * root with a MeasurementFolderName attribute and one MapDirIndex element per entry, and each
 * element's attributes are named after the properties. AddMapDir skips an entry equal in all four
 * fields to one already held. SaveMapDirIndex sets the folder name before it saves, and
 * ReadMapDirXML replaces the list with the file's contents. Magnification is written and parsed in
 * the invariant culture, so a file reads back the same whatever the locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// マップ撮影で Preview に記録した画像フォルダの一覧。測定フォルダの MapDir.xml に書く。
    /// </summary>
    public class MapDirData
    {
        /// <summary>ファイル名</summary>
        public const string File_Name = "MapDir.xml";

        /// <summary>記録した画像フォルダ</summary>
        public List<MapDirIndex> ListMapIndex { get; } = new List<MapDirIndex>();

        /// <summary>
        /// 画像フォルダを加える(同じものは一度だけ)
        /// </summary>
        public void AddMapDir(int wellNumber, bool isMip, decimal magnification, string dirPath)
        {
            var index = new MapDirIndex { WellNumber = wellNumber, IsMip = isMip, Magnification = magnification, DirPath = dirPath };
            // DirPath is compared ordinally and case-sensitively, so paths differing only in
            // letter case are both kept. Decimal equality goes by value, so magnifications 10 and
            // 10.0 count as the same.
            if (!ListMapIndex.Any(i => i.WellNumber == wellNumber && i.IsMip == isMip && i.Magnification == magnification && i.DirPath == dirPath))
            {
                ListMapIndex.Add(index);
            }
        }

        /// <summary>
        /// 一覧を folder の MapDir.xml に書く(測定フォルダ名を添える)
        /// </summary>
        public void SaveMapDirIndex(string measurementFolderName, string folder)
        {
            // Save writes this property, so it has to be set first.
            this.MeasurementFolderName = measurementFolderName;
            Save(Path.Combine(folder, File_Name));
        }

        /// <summary>測定フォルダ名(書いた、または読んだ MapDir.xml のもの)</summary>
        public string MeasurementFolderName { get; set; }

        /// <summary>
        /// MapDir.xml を読み、一覧をその内容にする
        /// </summary>
        public void ReadMapDirXML(string path)
        {
            // The list is cleared before the elements are read. An element without WellNumber,
            // IsMip or Magnification throws during AddRange and leaves the list with only the
            // entries read before it. A missing MeasurementFolderName attribute gives null.
            XElement root = XElement.Load(path);
            this.MeasurementFolderName = (string)root.Attribute("MeasurementFolderName");
            ListMapIndex.Clear();
            ListMapIndex.AddRange(root.Elements(nameof(MapDirIndex)).Select(e => new MapDirIndex
            {
                WellNumber = (int)e.Attribute(nameof(MapDirIndex.WellNumber)),
                IsMip = (bool)e.Attribute(nameof(MapDirIndex.IsMip)),
                Magnification = decimal.Parse((string)e.Attribute(nameof(MapDirIndex.Magnification)), CultureInfo.InvariantCulture),
                DirPath = (string)e.Attribute(nameof(MapDirIndex.DirPath)),
            }));
        }

        /// <summary>
        /// 一覧を path に書く
        /// </summary>
        public void Save(string path)
        {
            // A null folder name or DirPath is written as an empty string, so reading the file
            // back gives "" rather than null. IsMip is written as true or false, and Magnification
            // always uses '.' as the decimal separator.
            new XElement("MapDir",
                new XAttribute("MeasurementFolderName", this.MeasurementFolderName ?? ""),
                ListMapIndex.Select(i => new XElement(nameof(MapDirIndex),
                    new XAttribute(nameof(MapDirIndex.WellNumber), i.WellNumber),
                    new XAttribute(nameof(MapDirIndex.IsMip), i.IsMip),
                    new XAttribute(nameof(MapDirIndex.Magnification), i.Magnification.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute(nameof(MapDirIndex.DirPath), i.DirPath ?? "")))).Save(path);
        }
    }

    /// <summary>
    /// マップ撮影の画像フォルダ一つ(実験フォルダから見たパス)
    /// </summary>
    public class MapDirIndex
    {
        public int WellNumber { get; set; }

        public bool IsMip { get; set; }

        public decimal Magnification { get; set; }

        public string DirPath { get; set; }
    }

    /// <summary>
    /// マップ用の画像情報
    /// </summary>
    public class MapDataBase
    {
    }
}
