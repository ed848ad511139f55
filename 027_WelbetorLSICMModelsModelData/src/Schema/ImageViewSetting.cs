using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 測定の画像表示設定(測定フォルダの ImageViewSetting.xml、チャネルごと)
    /// </summary>
    [Serializable]
    public class ImageViewSetting
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ImageViewSetting";

        /// <summary> チャネルの表示設定(Ch がチャネル番号) </summary>
        public List<ViewSetting> ChannelViewSettingList { get; set; } = new List<ViewSetting>();

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static ImageViewSetting Load(string path)
        {
            return (ImageViewSetting)SchemaObjectIO.FromElement(ICMSchemaUtil.Load(path), typeof(ImageViewSetting));
        }
    }

    /// <summary>
    /// 解析結果の表示設定(解析フォルダの AnalysisViewSetting.xml)
    /// </summary>
    [Serializable]
    public class AnalysisViewSetting
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AnalysisViewSetting";

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static AnalysisViewSetting Load(string path)
        {
            return (AnalysisViewSetting)SchemaObjectIO.FromElement(ICMSchemaUtil.Load(path), typeof(AnalysisViewSetting));
        }
    }
}
