/*
 * Keeps the ImageJ executable path and the last macro folder as named PathData values, which the
 * two setters fill in.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 外部アプリケーション(ImageJ)への画像送信の設定
    /// </summary>
    [Serializable]
    public class SendToParameter
    {
        /// <summary>拡張マクロを選ぶときに最初に開くフォルダ(マイ ドキュメント)</summary>
        public static string MacroExecutionDefaultFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>ImageJ の実行ファイルのパス</summary>
        public PathData ApplicationInstalledPath { get; set; } = new PathData { Name = "ApplicationInstalledPath" };

        /// <summary>前に拡張マクロを選んだフォルダ</summary>
        public PathData MacroExecutionFolderPath { get; set; } = new PathData { Name = "MacroExecutionFolderPath" };

        /// <summary>
        /// Writes into the existing PathData, so the Name it was created with is kept.
        /// </summary>
        public void SetApplicationInstalledPath(string exeFilePath)
        {
            ApplicationInstalledPath.Value = exeFilePath;
        }

        /// <summary>
        /// Like SetApplicationInstalledPath, this changes only Value and keeps the name
        /// "MacroExecutionFolderPath".
        /// </summary>
        public void SetMacroExecutionPath(string folderPath)
        {
            MacroExecutionFolderPath.Value = folderPath;
        }
    }
}
