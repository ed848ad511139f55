using System;
using System.Collections.Generic;
using System.Windows.Media;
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

        /// <summary>
        /// ファイルに保存します。
        /// </summary>
        public void Save(string path)
        {
            ICMSchemaUtil.Save(path, SchemaObjectIO.ToElement(this, Element_Name, typeof(ImageViewSetting)));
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

        /// <summary> 全オブジェクト共通の表示設定 </summary>
        public RegionViewCommonSetting CommonSetting { get; set; } = new RegionViewCommonSetting();

        /// <summary> オブジェクトごとの輪郭の表示設定 </summary>
        public List<RegionViewSetting> RegionViewSettingList { get; set; } = new List<RegionViewSetting>();

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static AnalysisViewSetting Load(string path)
        {
            return (AnalysisViewSetting)SchemaObjectIO.FromElement(ICMSchemaUtil.Load(path), typeof(AnalysisViewSetting));
        }

        /// <summary>
        /// ファイルに保存します。
        /// </summary>
        public void Save(string path)
        {
            ICMSchemaUtil.Save(path, SchemaObjectIO.ToElement(this, Element_Name, typeof(AnalysisViewSetting)));
        }
    }

    /// <summary>
    /// 検出オブジェクトの輪郭を画像に重ねる時の表示設定(オブジェクト名ごと)
    /// </summary>
    [Serializable]
    public class RegionViewSetting
    {
        /// <summary> オブジェクト名 </summary>
        public string Name { get; set; }

        /// <summary> オブジェクトの表示名 </summary>
        public string Caption { get; set; }

        /// <summary> 表示するか </summary>
        public bool IsVisible { get; set; } = true;

        /// <summary> 輪郭の内側を塗るか </summary>
        public bool IsFill { get; set; }

        /// <summary> 単色表示の色 </summary>
        public Color SingleColor { get; set; } = Color.FromRgb(0, 0, 255);

        /// <summary> 単色か、オブジェクトごとに色を変えるか </summary>
        public RegionViewModeType ViewMode { get; set; } = RegionViewModeType.SingleColor;

        /// <summary> 輪郭線の太さ(pixel) </summary>
        public int StrokeThickness { get; set; } = 1;

        /// <summary> 不透明度(0～1) </summary>
        public double Opacity { get; set; } = 1d;
    }

    /// <summary>
    /// 全オブジェクト共通の輪郭表示設定
    /// </summary>
    [Serializable]
    public class RegionViewCommonSetting
    {
        /// <summary> オブジェクトIDを表示するか </summary>
        public bool ShowText { get; set; }

        /// <summary> IDを表示するオブジェクトの最大数 </summary>
        public int MaxShowTextCount { get; set; } = 100;
    }
}
