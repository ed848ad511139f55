using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// 画像解析メソッドプレビューの実行時に発生するイベントのデータを格納するクラス
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "Welbetor.LS.RedDot.Models.ModelData.Data.FilteredImage[]")]
    public class MethodPreviewCallbackInfo
    {
        /// <summary>
        /// プレビュー用実行項目(ForMessage VerifyModWithPreview で使用する)
        /// </summary>
        public ImagingMethod Method { get; set; }

        /// <summary>
        /// 元画像一式
        /// </summary>
        public IEnumerable<FilteredImage> InputImage { get; set; }

        /// <summary>
        /// 処理後画像一式
        /// </summary>
        public IEnumerable<FilteredImage> OutputImage { get; set; }

        /// <summary>
        /// 実行時間
        /// </summary>
        public TimeSpan ElapsedTime { get; set; }
    }
}
