/*
 * Merges a XAML ResourceDictionary file from the executable's folder into the running
 * application's resources. It does nothing when there is no WPF Application object or no such
 * file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Markup;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// WPF アプリケーションの見た目の設定
    /// </summary>
    public static class WPFStyleUtil
    {
        /// <summary>
        /// 既定のテーマのファイル名(実行ファイルのフォルダに置く ResourceDictionary)
        /// </summary>
        public const string ThemeFileName = "CQ1Themes.xaml";

        /// <summary>
        /// 既定のテーマを現在のアプリケーションのリソースに加える。テーマのファイルが無ければ
        /// WPF の標準の見た目のままにする。
        /// </summary>
        public static void SetDefaultCQ1Themes()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ThemeFileName);
            if (Application.Current == null || !File.Exists(path))
            {
                return;
            }
            using (var stream = File.OpenRead(path))
            {
                // XamlReader.Load throws on malformed XAML, and the cast throws if the file's root
                // is not a ResourceDictionary; the using block closes the stream in both cases.
                Application.Current.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
            }
        }
    }
}
