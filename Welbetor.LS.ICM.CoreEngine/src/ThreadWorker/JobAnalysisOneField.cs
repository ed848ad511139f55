/*
 * Plain data holders for one single-field analysis job and for the list of method results it
 * produces.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Data;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// 1 視野の解析(メソッドプレビュー)のジョブ: どの視野を、どのオブジェクトの解析で処理するか
    /// </summary>
    public class JobAnalysisOneField
    {
        /// <summary>ジョブ番号(1 始まり)</summary>
        public int JobNumber { get; set; }

        /// <summary>解析するオブジェクトの名前</summary>
        public string objName { get; set; }

        public int TIndex { get; set; }

        /// <summary>ウェルの位置(1 始まり)</summary>
        public int WellIndex { get; set; }

        public int WellNumber { get; set; }

        public int FieldIndex { get; set; }
    }

    /// <summary>
    /// 1 視野の解析の結果: 実行した解析メソッドごとの入力と出力の画像
    /// </summary>
    public class OneFieldCompleted
    {
        /// <summary>
        /// Starts empty so callers can add results without checking for null.
        /// </summary>
        public List<MethodPreviewCallbackInfo> MethodPreviewCallbackInfoList { get; set; } = new List<MethodPreviewCallbackInfo>();
    }
}
