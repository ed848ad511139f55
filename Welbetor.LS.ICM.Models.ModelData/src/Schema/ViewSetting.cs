using System;
using System.Windows.Media;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネル画像の表示設定(表示色とコントラスト)
    /// </summary>
    [Serializable]
    public class ViewSetting : ICloneable
    {
        /// <summary> 表示色 </summary>
        public Color Color { get; set; }

        /// <summary> チャネル番号(ImageViewSetting に保存する時) </summary>
        public int Ch { get; set; }

        /// <summary> 表示するか </summary>
        public bool IsVisible { get; set; } = true;

        /// <summary> コントラストを自動で決めるかどうか </summary>
        public bool IsAuto { get; set; }

        /// <summary> コントラストの下限(画素値) </summary>
        public int MinContrast { get; set; }

        /// <summary> コントラストの上限(画素値) </summary>
        public int MaxContrast { get; set; }

        /// <summary> 画像のビット深度 </summary>
        public int BitDepth { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
