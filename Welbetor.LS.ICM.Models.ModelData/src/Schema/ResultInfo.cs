/*
 * Groups the record types for measurement and analysis results: start and end times with outcome,
 * information on stored image data, the instrument used, and two file-backed documents for
 * analysis results and output-image settings. These types have no hand-written attribute code.
 * SchemaObjectIO's ToElement and FromElement convert them to and from XML, and ICMSchemaUtil reads
 * and writes the files.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 測定・解析の開始と終了の時刻、終わり方
    /// </summary>
    [Serializable]
    public class ResultInfo
    {
        /// <summary>
        /// The times are DateTimeOffset, so they keep their UTC offset.
        /// </summary>
        public DateTimeOffset BeginTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public EMeasurementResult Result { get; set; }

        /// <summary> 測定したプレートの ID </summary>
        public string PlateID { get; set; }
    }

    /// <summary>
    /// 記録した画像データの情報
    /// </summary>
    [Serializable]
    public class ImageDataInfo
    {
        /// <summary> フラットフィールド校正の測定か </summary>
        public bool IsFlatFieldCalibration { get; set; }

        /// <summary> 予定したタイムポイント数 </summary>
        public int? TotalTimePoint { get; set; }

        /// <summary> 最後に撮ったタイムポイント </summary>
        public int? LastTimePoint { get; set; }

        /// <summary> スティッチで重ねる画像の端の幅(X, Y の片側[pixel]、無ければ null) </summary>
        public Primitive.Coord<int> EnableArea { get; set; }

        /// <summary> 記録した画像の次元ごとの番号の範囲 </summary>
        public DimensionsInfo DimensionsInfo { get; set; } = new DimensionsInfo();

        /// <summary> 画像を分けたフォルダの作り方 </summary>
        public EFolderDividingMethod FolderDividingMethod { get; set; }

        /// <summary> 画像の圧縮(古い結果には無い: 圧縮なし) </summary>
        public ImageCompressParameter ImageCompressParameter { get; set; } = ImageCompressParameter.GenDefault(false);

        /// <summary>
        /// XElement を取得します。excludesTimePoints ならタイムポイント(予定数、最後、次元の T)を書きません。
        /// </summary>
        public XElement GetElement(bool excludesTimePoints)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The whole object is turned into an element first and then trimmed. Each removal uses
            // ?., so a part that is not present is skipped instead of throwing.
            XElement element = SchemaObjectIO.ToElement(this, nameof(ImageDataInfo), typeof(ImageDataInfo));
            if (excludesTimePoints)
            {
                element.Attribute(ns + nameof(TotalTimePoint))?.Remove();
                element.Attribute(ns + nameof(LastTimePoint))?.Remove();
                // Only the T child of DimensionsInfo is removed; the other dimensions stay. The
                // lookups use ICMSchemaUtil.NS, so they find only names that ToElement wrote in
                // that namespace.
                element.Element(ns + nameof(DimensionsInfo))?.Element(ns + nameof(DimensionsInfo.T))?.Remove();
            }
            return element;
        }
    }

    /// <summary>
    /// 測定した装置の情報
    /// </summary>
    [Serializable]
    public class MachineInfo
    {
        public string ProductID { get; set; }

        public string SerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        public int AutoFocusRevision { get; set; }

        /// <summary> XElement を取得します。 </summary>
        public XElement GetElement()
        {
            return SchemaObjectIO.ToElement(this, nameof(MachineInfo), typeof(MachineInfo));
        }
    }

    /// <summary>
    /// 解析の結果(解析フォルダの AnalysisResult.xml)
    /// </summary>
    [Serializable]
    public class AnalysisResult
    {
        /// <summary>
        /// Initialized so that a new result always has a ResultInfo to fill in.
        /// </summary>
        public ResultInfo ResultInfo { get; set; } = new ResultInfo();

        /// <summary> ファイルから読み込みます。 </summary>
        public static AnalysisResult Load(string path)
        {
            // The result of FromElement is cast to AnalysisResult. This method itself does not
            // check the name of the file's root element.
            return (AnalysisResult)SchemaObjectIO.FromElement(ICMSchemaUtil.Load(path), typeof(AnalysisResult));
        }

        /// <summary> ファイルに保存します。 </summary>
        public void Save(string path)
        {
            ICMSchemaUtil.Save(path, SchemaObjectIO.ToElement(this, nameof(AnalysisResult), typeof(AnalysisResult)));
        }
    }

    /// <summary>
    /// 画像解析の出力画像の設定(測定フォルダの OutputImageInfo.xml)
    /// </summary>
    [Serializable]
    public class OutputImageInfo
    {
        /// <summary> ファイルの基本情報(古いファイルには無い) </summary>
        public FileInformation FileInformation { get; set; }

        /// <summary> 保存した画像の種類 </summary>
        public SaveImageFileInfo ImageFileInfo { get; set; } = new SaveImageFileInfo();

        /// <summary> ファイルから読み込みます。 </summary>
        public static OutputImageInfo Load(string path)
        {
            return (OutputImageInfo)SchemaObjectIO.FromElement(ICMSchemaUtil.Load(path), typeof(OutputImageInfo));
        }

        /// <summary> ファイルに保存します。 </summary>
        public void Save(string path)
        {
            // The root is named OutputImageInfo, and Load reads it with the same type, so a saved
            // file loads back into this class.
            ICMSchemaUtil.Save(path, SchemaObjectIO.ToElement(this, nameof(OutputImageInfo), typeof(OutputImageInfo)));
        }
    }
}
