/*
 * Reads and writes an imaging result (channel image info, dark offsets, camera results, machine
 * and run info) as XML through SchemaObjectIO, with one element handled by hand. On load, the
 * StitchParameter child of the CameraApertureResults element is parsed with
 * StitchParameter.GetInstance. On save, that whole element is replaced with
 * CameraApertureResults.GetElement(). The list accessors and Clone all go through GetElement, so
 * they see exactly what Save would write.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影結果(チャンネルごとの画像情報とカメラの結果)
    /// </summary>
    [Serializable]
    public class ImagingResult : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ImagingResult";

        /// <summary>
        /// Default for StructVersion on newly created results, written as a root attribute.
        /// </summary>
        private const string Struct_Version = "1.0";

        /// <summary> 構造のバージョン(ルートの属性) </summary>
        public string StructVersion { get; set; } = Struct_Version;

        /// <summary> ファイルの基本情報(古い結果には無い) </summary>
        public FileInformation FileInformation { get; set; }

        /// <summary> チャンネルごとの画像情報 </summary>
        public List<ChannelInfo> ChannelInfoList { get; set; } = new List<ChannelInfo>();

        /// <summary> チャンネルごとの暗時オフセットとカメラ </summary>
        public List<CalibrationInfo> CalibrationInfoList { get; set; } = new List<CalibrationInfo>();

        /// <summary> カメラの結果 </summary>
        public CameraApertureResults CameraApertureResults { get; set; } = new CameraApertureResults();

        /// <summary> 画像データの情報 </summary>
        public ImageDataInfo ImageDataInfo { get; set; } = new ImageDataInfo();

        /// <summary> 測定した装置の情報 </summary>
        public MachineInfo MachineInfo { get; set; } = new MachineInfo();

        /// <summary> 測定の結果(開始・終了時刻と終わり方) </summary>
        public ResultInfo ResultInfo { get; set; } = new ResultInfo();

        /// <summary> マップの表示設定(古い結果には無い) </summary>
        public MapParameter MapParameter { get; set; }

        /// <summary> 保存した画像の種類 </summary>
        public SaveImageFileInfo ImageFileInfo { get; set; } = new SaveImageFileInfo();

        /// <summary> セルサーチの解析結果のフォルダ(測定の記録フォルダからの相対パス。セルサーチでなければ null) </summary>
        public string CellSearchAnalysisPath { get; set; }

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static ImagingResult Load(string path)
        {
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        /// <summary>
        /// ファイルに保存します。
        /// </summary>
        public void Save(string path)
        {
            ICMSchemaUtil.Save(path, this.GetElement());
        }

        /// <summary>
        /// インスタンスを取得します(カメラの結果のトリミング設定はカメラの結果の要素の中)。
        /// </summary>
        public static ImagingResult GetInstance(XElement element)
        {
            var result = (ImagingResult)SchemaObjectIO.FromElement(element, typeof(ImagingResult));
            // The null-conditional lets a missing CameraApertureResults element or a missing
            // stitch child fall through as null instead of throwing.
            XElement stitch = element.Element(ICMSchemaUtil.NS + nameof(CameraApertureResults))?.Element(ICMSchemaUtil.NS + StitchParameter.Element_Name);
            if (stitch != null)
            {
                // Replaces whatever the generic reader produced for the stitch parameter with the
                // dedicated parser's result.
                result.CameraApertureResults.StitchParameter = StitchParameter.GetInstance(stitch);
            }
            return result;
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XElement element = SchemaObjectIO.ToElement(this, Element_Name, typeof(ImagingResult));
            // If the generic writer produced no CameraApertureResults element, nothing is added.
            // Otherwise it is swapped for the class's own element, so the stitch parameter is
            // written in the form GetInstance reads back.
            element.Element(ICMSchemaUtil.NS + nameof(CameraApertureResults))?.ReplaceWith(this.CameraApertureResults.GetElement());
            return element;
        }

        /// <summary>
        /// チャンネルごとの画像情報の要素(ImagingResult.xml と同じ形)
        /// </summary>
        public XElement GetElementChannelInfoList()
        {
            // Serializes the whole result on every call just to take one child; it returns null if
            // that child is absent.
            return this.GetElement().Element(ICMSchemaUtil.NS + nameof(ChannelInfoList));
        }

        /// <summary>
        /// チャンネルごとの暗時オフセットの要素(ImagingResult.xml と同じ形)
        /// </summary>
        public XElement GetElementCalibrationInfoList()
        {
            // Same approach as the channel list: a full GetElement, then one child, or null if
            // there is none.
            return this.GetElement().Element(ICMSchemaUtil.NS + nameof(CalibrationInfoList));
        }

        /// <summary>
        /// XML を通した複製
        /// </summary>
        public object Clone()
        {
            // Deep copy by XML round trip, so any value that GetElement does not write is not
            // carried into the clone.
            return GetInstance(this.GetElement());
        }
    }

    /// <summary>
    /// チャンネルの暗時オフセット(カメラの黒レベル[ADU])と、撮ったカメラのキー
    /// </summary>
    [Serializable]
    public class CalibrationInfo
    {
        /// <summary> チャンネル番号 </summary>
        public int Ch { get; set; }

        /// <summary> 画像に乗る暗時オフセット[ADU](無ければ null) </summary>
        public int? BaseIntensityOffset { get; set; }

        /// <summary> 撮ったカメラのキー(EquipmentConfiguration.CameraPortInfos の CameraParameterKey) </summary>
        public string CameraPrameterKey { get; set; }
    }
}
