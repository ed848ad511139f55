using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary> 蛍光横ズレ(アフィン)補正の算出パラメータ </summary>
        public AffineCalculateParameter AffineCalculateParameter { get; set; } = AffineCalculateParameter.GenDefault();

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
            XElement affine = element.Element(ICMSchemaUtil.NS + AffineCalculateParameter.Element_Name);
            return new FlatFieldCalibrationParameter
            {
                FileInformation = FileInformation.GetInstance(element.Element(ICMSchemaUtil.NS + "FileInformation")),
                AffineCalculateParameter = affine != null ? AffineCalculateParameter.GetInstance(affine) : AffineCalculateParameter.GenDefault(),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            var element = new XElement(ICMSchemaUtil.NS + Element_Name);
            element.Add(this.FileInformation.GetElement("FileInformation"));
            element.Add(this.AffineCalculateParameter.GetElement());
            return element;
        }

        /// <summary>
        /// 搭載している蛍光フィルタに合わせる: 基準のエミッションが無くなっていれば、波長の最も短いフィルタにする。
        /// </summary>
        /// <param name="parameter">更新する設定</param>
        /// <param name="emissionFilters">搭載している蛍光フィルタ(波長順)</param>
        /// <returns>変更したとき true</returns>
        public static bool Update(FlatFieldCalibrationParameter parameter, List<EmissionFilter> emissionFilters)
        {
            var affine = parameter.AffineCalculateParameter;
            if (emissionFilters.Count == 0 || emissionFilters.Any(filter => filter.Name == affine.BaseEmissionName))
            {
                return false;
            }
            affine.BaseEmissionName = emissionFilters[0].Name;
            return true;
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
