using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 測定で使ったカメラごとの開口(撮像に使った画素数)と、トリミングの設定
    /// </summary>
    [Serializable]
    public class CameraApertureResults : List<CameraApertureResult>
    {
        /// <summary> トリミング(スティッチ)の設定 </summary>
        public StitchParameter StitchParameter { get; set; } = new StitchParameter();

        /// <summary>
        /// XElement を取得します(トリミング設定が先、続いてカメラごとの開口)。
        /// </summary>
        public XElement GetElement()
        {
            return new XElement(ICMSchemaUtil.NS + nameof(CameraApertureResults), this.StitchParameter.GetElement(),
                this.Select(result => SchemaObjectIO.ToElement(result, nameof(CameraApertureResult), typeof(CameraApertureResult))));
        }
    }

    /// <summary>
    /// 一つのカメラの開口
    /// </summary>
    [Serializable]
    public class CameraApertureResult
    {
        /// <summary> カメラ番号 </summary>
        public int CameraNumber { get; set; }

        /// <summary> 撮像に使った水平画素数 </summary>
        public int ApertureHorizontalPixels { get; set; }

        /// <summary> 撮像に使った垂直画素数 </summary>
        public int ApertureVerticalPixels { get; set; }

        /// <summary> カメラの水平画素数 </summary>
        public int HorizontalPixels { get; set; }

        /// <summary> カメラの垂直画素数 </summary>
        public int VerticalPixels { get; set; }
    }
}
