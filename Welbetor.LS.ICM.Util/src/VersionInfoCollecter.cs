using System;
using System.Diagnostics;
using System.Reflection;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// メインアセンブリのバージョン情報を集めるクラス
    /// </summary>
    public class VersionInfoCollecter
    {
        /// <summary>
        /// 情報を読むアセンブリ。既定は実行ファイルのアセンブリ。
        /// </summary>
        public static Assembly MainAssembly { get; set; } = Assembly.GetEntryAssembly() ?? typeof(VersionInfoCollecter).Assembly;

        /// <summary>
        /// 会社名
        /// </summary>
        public static string AssemblyCompany => GetAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;

        /// <summary>
        /// 製品名(属性の値そのまま)
        /// </summary>
        public static string AssemblyProductRaw => GetAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

        /// <summary>
        /// 製品名
        /// </summary>
        public static string AssemblyProduct => AssemblyProductRaw;

        /// <summary>
        /// アセンブリバージョン
        /// </summary>
        public static string AssemblyVersion => MainAssembly.GetName().Version.ToString();

        /// <summary>
        /// ファイルバージョン
        /// </summary>
        public static string AssemblyFileVersion => GetAssemblyFileVersion();

        /// <summary>
        /// ファイルバージョンを取得
        /// </summary>
        /// <returns>ファイルバージョン</returns>
        public static string GetAssemblyFileVersion()
        {
            return GetAttribute<AssemblyFileVersionAttribute>()?.Version ?? FileVersionInfo.GetVersionInfo(MainAssembly.Location).FileVersion;
        }

        /// <summary>
        /// 製品名(表示用)
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// ロゴ画像のパス
        /// </summary>
        public string ResourcePict { get; set; }

        /// <summary>
        /// オフラインビューアモード
        /// </summary>
        public bool IsOffLineViewerMode { get; set; }

        /// <summary>
        /// 高速タイムラプス(100fps)
        /// </summary>
        public bool IsFast100Timelapse { get; set; }

        /// <summary>
        /// 高速タイムラプス
        /// </summary>
        public bool IsFastTimelapse { get; set; }

        /// <summary>
        /// 高速タイムラプスのオプション表記
        /// </summary>
        public string StrFastTimelapseOption { get; set; }

        /// <summary>
        /// CE明視野
        /// </summary>
        public bool IsCEBrightField { get; set; }

        /// <summary>
        /// 撮影範囲探索
        /// </summary>
        public bool IsTargetSearch { get; set; }

        private static T GetAttribute<T>() where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute(MainAssembly, typeof(T));
        }
    }
}
