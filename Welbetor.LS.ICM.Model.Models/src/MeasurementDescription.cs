/*
 * Reads and writes a measurement's description entries as XML: a MeasurementDescription root with
 * one Description element per entry, carrying Date, User and Text as attributes. Load builds a new
 * instance from a file, and Save writes the entries in list order, so the last entry stays the
 * current one after a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 測定の説明(測定フォルダの MeasurementDescription.xml)。書いた日時と人ごとの記述の並び。
    /// </summary>
    public class MeasurementDescription
    {
        /// <summary>記述(最後が今の記述)</summary>
        public List<Description> DescriptionList { get; set; } = new List<Description>();

        /// <summary>
        /// ファイルから読む
        /// </summary>
        public static MeasurementDescription Load(string path)
        {
            // Elements other than Description are ignored. A missing Date attribute throws
            // ArgumentNullException from the explicit conversion, and a missing User or Text
            // attribute gives null.
            return new MeasurementDescription
            {
                DescriptionList = XElement.Load(path).Elements(nameof(Description)).Select(e => new Description
                {
                    Date = (DateTimeOffset)e.Attribute(nameof(Description.Date)),
                    User = (string)e.Attribute(nameof(Description.User)),
                    Text = (string)e.Attribute(nameof(Description.Text)),
                }).ToList(),
            };
        }

        /// <summary>
        /// ファイルに書く
        /// </summary>
        public void Save(string path)
        {
            // A null User or Text is written as "", so a reloaded entry has empty strings instead.
            // The date is written in XML form with its offset.
            new XElement(nameof(MeasurementDescription), DescriptionList.Select(d => new XElement(nameof(Description),
                new XAttribute(nameof(Description.Date), d.Date),
                new XAttribute(nameof(Description.User), d.User ?? ""),
                new XAttribute(nameof(Description.Text), d.Text ?? "")))).Save(path);
        }
    }

    /// <summary>
    /// 測定の説明の記述一つ
    /// </summary>
    public class Description
    {
        /// <summary>書いた日時</summary>
        public DateTimeOffset Date { get; set; }

        /// <summary>書いた人</summary>
        public string User { get; set; }

        /// <summary>記述</summary>
        public string Text { get; set; }
    }
}
