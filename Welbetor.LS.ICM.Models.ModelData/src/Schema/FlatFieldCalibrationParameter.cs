/*
 * Holds the flat-field calibration settings file, made of file metadata plus a correction
 * parameter block and an affine calculation parameter block, and both blocks start from their
 * GenDefault values. Load reads XML through ICMSchemaUtil and passes it to GetInstance. Save
 * stamps the metadata and writes the tree from GetElement, so GetInstance and GetElement must
 * agree on element names. Update keeps the affine base emission name pointing at a mounted filter,
 * and IsCalibrationExecutable decides for each channel whether calibration can run.
 */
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

        /// <summary> フラットフィールド補正のパラメータ </summary>
        public FlatFieldCorrectionParameter FlatFieldCorrectionParameter { get; set; } = FlatFieldCorrectionParameter.GenDefault();

        /// <summary> アフィン(位置合わせ)パラメータの算出のパラメータ </summary>
        public AffineCalculateParameter AffineCalculateParameter { get; set; } = AffineCalculateParameter.GenDefault();

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static FlatFieldCalibrationParameter Load(string path)
        {
            // Only the two parameter children fall back to defaults when absent; the
            // FileInformation child is handed on as found.
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        /// <summary>
        /// ファイルに保存します(作成者・作成日時は新しいファイルのときだけ記録)。
        /// </summary>
        public void Save(string path)
        {
            // Creation time and user are written only when nothing exists yet at the path, so
            // overwriting keeps the original creator while the update fields below change on every
            // save.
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
        /// xmlからインスタンスを生成する(補正と算出のパラメータは省略可: 既定値)
        /// </summary>
        public static FlatFieldCalibrationParameter GetInstance(XElement element)
        {
            // Children are looked up in the shared schema namespace, so a child in any other
            // namespace counts as missing and yields the default.
            XNamespace ns = ICMSchemaUtil.NS;
            XElement flatField = element.Element(ns + FlatFieldCorrectionParameter.Element_Name);
            XElement affine = element.Element(ns + AffineCalculateParameter.Element_Name);
            return new FlatFieldCalibrationParameter
            {
                FileInformation = FileInformation.GetInstance(element.Element(ns + "FileInformation")),
                FlatFieldCorrectionParameter = flatField == null ? FlatFieldCorrectionParameter.GenDefault() : FlatFieldCorrectionParameter.GetInstance(flatField),
                AffineCalculateParameter = affine == null ? AffineCalculateParameter.GenDefault() : AffineCalculateParameter.GetInstance(affine),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            // GetInstance finds children by name, so it does not depend on this order of file
            // information, correction, then affine.
            var element = new XElement(ICMSchemaUtil.NS + Element_Name);
            element.Add(this.FileInformation.GetElement("FileInformation"));
            element.Add(this.FlatFieldCorrectionParameter.GetElement());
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
            // Nothing changes when no filters are given (there is no first entry to fall back to)
            // or when a filter's name equals the base name exactly, since string == compares
            // ordinally.
            if (emissionFilters.Count == 0 || emissionFilters.Any(filter => filter.Name == affine.BaseEmissionName))
            {
                return false;
            }
            // The first list entry is taken, so it is the shortest wavelength only if the caller
            // passes the list sorted that way; e.g. base "X" with filters ["A", "B"] becomes "A"
            // and true is returned.
            affine.BaseEmissionName = emissionFilters[0].Name;
            return true;
        }

        /// <summary>
        /// 校正(フラットフィールド、アフィン)できるチャンネルか: 有効で、蛍光のビーズを光源で照らして撮る
        /// 観察法(透過光の明視野、位相差、DPC は除く)
        /// </summary>
        public static bool IsCalibrationExecutable(Channel channel)
        {
            switch (channel.Method)
            {
                case MethodType.ConfocalFluorescence:
                case MethodType.EpiFluorescence:
                case MethodType.SD:
                case MethodType.Widefield:
                    // Only these four methods qualify, and only when the channel is enabled and
                    // has a light source assigned.
                    return channel.IsEnabled && channel.LightSource != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both parameter blocks come from the property initializers; only the file information is
        /// set here, with this element name, the current version and the present time.
        /// </summary>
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
