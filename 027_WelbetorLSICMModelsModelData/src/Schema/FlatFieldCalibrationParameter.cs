using System;
using System.IO;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// フラットフィールド校正の設定ファイル(校正設定フォルダの FlatFieldCalibrationParameter.xml)
    /// </summary>
    [Serializable]
    public class FlatFieldCalibrationParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "FlatFieldCalibrationParameter";

        /// <summary> 現在のファイルバージョン </summary>
        public const string Current_Version = "1.0";

        /// <summary> ファイル情報 </summary>
        public FileInformation FileInformation { get; set; }

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static FlatFieldCalibrationParameter Load(string path)
        {
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        /// <summary>
        /// ファイルに保存します(作成者・作成日時は新しいファイルのときだけ記録)。
        /// </summary>
        public void Save(string path)
        {
            if (!File.Exists(path))
            {
                this.FileInformation.CreateTime = DateTimeOffset.Now;
                this.FileInformation.CreateUser = Environment.UserName;
            }

            this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
            this.FileInformation.LastUpdateUser = Environment.UserName;
            ICMSchemaUtil.Save(path, this.GetElement());
        }

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static FlatFieldCalibrationParameter GetInstance(XElement element)
        {
            return new FlatFieldCalibrationParameter
            {
                FileInformation = FileInformation.GetInstance(element.Element(ICMSchemaUtil.NS + "FileInformation")),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            var element = new XElement(ICMSchemaUtil.NS + Element_Name);
            element.Add(this.FileInformation.GetElement("FileInformation"));
            return element;
        }

        public static FlatFieldCalibrationParameter GenDefault()
        {
            return new FlatFieldCalibrationParameter
            {
                FileInformation = new FileInformation
                {
                    Name = Element_Name,
                    Version = Current_Version,
                    CreateTime = DateTimeOffset.Now,
                    CreateUser = "Welbetor",
                },
            };
        }
    }
}
