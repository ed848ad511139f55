/*
 * Builds ImageJ macro text from acquisition and display settings and moves it between disk and an
 * ImageJ process. The function libraries turn values into one-line macro functions of the form
 * function name() { return value; } through ImageJMacroText. That helper quotes strings, swaps
 * backslashes for slashes and writes decimals in the invariant culture. ImageJMacroWriter saves
 * the lines as UTF-8 without a byte order mark and ImageJMacroLoader reads them back.
 * ImageJMacroMaker starts ImageJ from the executable path in the application settings with a
 * -macro argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// ImageJ マクロファイルの書き込み
    /// </summary>
    public class ImageJMacroWriter
    {
        /// <summary>
        /// マクロの行を UTF-8 (BOM なし)で書く。フォルダがなければ作る。
        /// </summary>
        public void Write(List<string> macroLines, string folderPath, string filePath)
        {
            // Nothing happens when the folder already exists; filePath is used as given and is not
            // checked to lie inside folderPath.
            Directory.CreateDirectory(folderPath);
            // Passing false leaves out the byte order mark; an existing file is overwritten.
            File.WriteAllLines(filePath, macroLines, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// ImageJ マクロの読み込み
    /// </summary>
    public class ImageJMacroLoader
    {
        public List<string> ReadMacroLinesFromStream(Stream stream)
        {
            var lines = new List<string>();
            // Encoding.UTF8 with the default byte order mark detection reads files with or without
            // a mark; disposing the reader also closes the stream passed in.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                // Line breaks are dropped, and an empty stream gives an empty list.
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }
    }

    /// <summary>
    /// ImageJ の起動(実行ファイルは設定 SendToParameter.ApplicationInstalledPath)
    /// </summary>
    public static class ImageJMacroMaker
    {
        /// <summary>
        /// Read from the settings on every access, so a changed setting takes effect at once.
        /// </summary>
        private static string ExePath => MainViewModel.Current.AppModel.SettingProvider.CompatibleCV1000.SendToParameter.ApplicationInstalledPath.Value;

        /// <summary>ImageJ の実行ファイルのフォルダ(未設定なら null)</summary>
        public static string ImageJInstalledPath => string.IsNullOrEmpty(ExePath) ? null : Path.GetDirectoryName(ExePath);

        /// <summary>ImageJ の実行ファイル名</summary>
        public static string ImageJExeName => Path.GetFileName(ExePath);

        /// <summary>ImageJ の macros フォルダにあるマクロを起動時に実行させる引数</summary>
        public static string GetImageJExecArgments(string macroFileName)
        {
            // The file name is appended without quotes, e.g. stack.ijm gives -macro stack.ijm.
            return "-macro " + macroFileName;
        }

        public static void LunchProcess(string exePathName, string arguments)
        {
            // With UseShellExecute false, exePathName must be an executable rather than a file
            // opened by association; ImageJ starts in its own folder.
            Process.Start(new ProcessStartInfo(exePathName, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(exePathName),
                UseShellExecute = false,
            });
        }
    }

    /// <summary>
    /// 値を返す ImageJ マクロ関数の文を作る
    /// </summary>
    internal static class ImageJMacroText
    {
        public static string Function(string name, string value)
        {
            // The value is inserted unchanged, so string values must already be quoted by Text;
            // e.g. name getZNumber with value 3 gives function getZNumber() { return 3; }.
            return "function " + name + "() { return " + value + "; }";
        }

        public static string Text(string value)
        {
            // ImageJ のマクロ文字列では \ がエスケープになるので、パスは / で区切る
            return "\"" + (value ?? string.Empty).Replace("\\", "/").Replace("\"", "\\\"") + "\"";
        }

        public static string Bool(bool value)
        {
            return value ? "true" : "false";
        }

        public static string Number(decimal value)
        {
            // The invariant culture keeps a dot as decimal separator, e.g. 0.65 stays 0.65 where
            // the locale would write 0,65.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string Array(IEnumerable<string> values)
        {
            // Elements are inserted as given, so callers quote strings with Text first; e.g. 1, 2
            // and 3 give newArray(1, 2, 3).
            return "newArray(" + string.Join(", ", values) + ")";
        }

        public static string Folder(string path)
        {
            string folder = (path ?? string.Empty).Replace("\\", "/");
            // C:\data gives C:/data/ and a path already ending in a slash is kept; null or empty
            // gives /.
            return folder.EndsWith("/") ? folder : folder + "/";
        }
    }

    /// <summary>
    /// 画像の位置、解像度、チャンネルの表示を返すマクロ関数
    /// </summary>
    public static class ImagejMacroFunctionLib
    {
        /// <summary>
        /// Integers are written bare, e.g. field 4 gives function getFieldNumber() { return 4; }.
        /// </summary>
        public static string GetFieldNumberFunc(int fieldNumber) => ImageJMacroText.Function("getFieldNumber", fieldNumber.ToString());
        public static string GetWellNumberFunc(int wellNumber) => ImageJMacroText.Function("getWellNumber", wellNumber.ToString());
        public static string GetTimeNumberFunc(int timeNumber) => ImageJMacroText.Function("getTimeNumber", timeNumber.ToString());
        public static string GetZNumberFunc(int zNumber) => ImageJMacroText.Function("getZNumber", zNumber.ToString());
        /// <summary>
        /// Goes through Number, so the resolution keeps a dot separator in every locale.
        /// </summary>
        public static string GetXYResolutionFunc(decimal xyResolution) => ImageJMacroText.Function("getXYResolution", ImageJMacroText.Number(xyResolution));
        public static string GetZResolutionFunc(decimal zResolution) => ImageJMacroText.Function("getZResolution", ImageJMacroText.Number(zResolution));
        public static string GetTimeIntervalFunc(int timeInterval) => ImageJMacroText.Function("getTimeInterval", timeInterval.ToString());

        /// <summary>チャンネルごとの表示の最小値と最大値(getMinArray, getMaxArray)</summary>
        public static string GetMinMaxArrayFunc(List<ViewerRecChannelSet> sets)
        {
            // Both arrays follow the order of sets, so index i of getMinArray and of getMaxArray
            // belongs to the same channel; a newline separates the two functions.
            return ImageJMacroText.Function("getMinArray", ImageJMacroText.Array(sets.Select(set => set.ViewChannel.ViewSetting.MinContrast.ToString())))
                + Environment.NewLine
                + ImageJMacroText.Function("getMaxArray", ImageJMacroText.Array(sets.Select(set => set.ViewChannel.ViewSetting.MaxContrast.ToString())));
        }

        /// <summary>チャンネルごとの表示色(#RRGGBB)</summary>
        public static string GetMergeChannelColorFunc(List<ViewerRecChannelSet> sets)
        {
            return ImageJMacroText.Function("getChannelColorArray", ImageJMacroText.Array(sets.Select(set =>
            {
                var color = set.ViewChannel.ViewSetting.Color;
                // Each component is written as two uppercase hex digits, e.g. R 255, G 128, B 0
                // gives "#FF8000", quoted as a macro string.
                return ImageJMacroText.Text($"#{color.R:X2}{color.G:X2}{color.B:X2}");
            })));
        }

        public static string GetGetViewerEnabledChannelFlugFunc(List<bool> flugs)
        {
            // One true or false per flag, in list order.
            return ImageJMacroText.Function("getViewerEnabledChannelFlug", ImageJMacroText.Array(flugs.Select(ImageJMacroText.Bool)));
        }

        /// <summary>代表画像のフォルダとパス(getImageDir, getImageFile)</summary>
        public static string GetDirFunc(string imageFilePath)
        {
            // The folder gets slashes and a trailing slash; the file path gets slashes but keeps
            // its name.
            return ImageJMacroText.Function("getImageDir", ImageJMacroText.Text(ImageJMacroText.Folder(Path.GetDirectoryName(imageFilePath))))
                + Environment.NewLine
                + ImageJMacroText.Function("getImageFile", ImageJMacroText.Text(imageFilePath));
        }

        /// <summary>
        /// The folder is written with slashes and a trailing slash.
        /// </summary>
        public static string GetSaveFolderUnderReportFunc(string folderPath) => ImageJMacroText.Function("getSaveFolder", ImageJMacroText.Text(ImageJMacroText.Folder(folderPath)));

        /// <summary>
        /// count 枚を並べる、正方形に近い行数と列数(列数 = 平方根の切り上げ)
        /// </summary>
        public static void GetRowCol(int count, out int row, out int col)
        {
            // E.g. count 5: the square root 2.24 rounds up to 3 columns; count 10 gives 4 columns.
            col = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));
            // Ceiling division, so count 5 gives (5 + 2) / 3 = 2 rows and count 10 gives 3; the
            // Max calls turn a count of 0 or less into 1 by 1.
            row = Math.Max(1, (count + col - 1) / col);
        }
    }

    /// <summary>
    /// スタックの作り方を返すマクロ関数
    /// </summary>
    public static class ImagejStackMacroFunctionLib
    {
        public static string GetIsMergeFunc(bool isMerge) => ImageJMacroText.Function("isMergeStack", ImageJMacroText.Bool(isMerge));
        public static string GetIsHyperStackFunc(bool isHyperStack) => ImageJMacroText.Function("isHyperStack", ImageJMacroText.Bool(isHyperStack));
        /// <summary>
        /// Each title is quoted with its backslashes turned into slashes, in list order.
        /// </summary>
        public static string GetStackTitleFunc(List<string> titles) => ImageJMacroText.Function("getStackTitles", ImageJMacroText.Array(titles.Select(ImageJMacroText.Text)));
    }

    /// <summary>
    /// 3D ビューアと作業フォルダのマクロ関数
    /// </summary>
    public static class Imagej3D4DMacroFunctionLib
    {
        public static string GetIs4DFunc(bool is4D) => ImageJMacroText.Function("is4D", ImageJMacroText.Bool(is4D));
        public static string GetIsAreaFunc(bool isArea) => ImageJMacroText.Function("isArea", ImageJMacroText.Bool(isArea));
        /// <summary>
        /// The working folder is written with slashes and a trailing slash.
        /// </summary>
        public static string GetWorkingDirFunc(string workingDir) => ImageJMacroText.Function("getWorkingDir", ImageJMacroText.Text(ImageJMacroText.Folder(workingDir)));

        /// <summary>作業フォルダの中の消すファイルとフォルダ(フォルダは区切り文字で終わる)</summary>
        public static string GetDeleteFileListFunc(List<string> names) => ImageJMacroText.Function("getDeleteFileList", ImageJMacroText.Array(names.Select(ImageJMacroText.Text)));
    }

    /// <summary>
    /// Fiji のスティッチングのマクロ関数
    /// </summary>
    public static class FijiStitichingMacroFunctionLib
    {
        /// <summary>
        /// The file path is quoted with slashes and no trailing slash is added.
        /// </summary>
        public static string GetMultiSeriesFileFunc(string filePath) => ImageJMacroText.Function("getMultiSeriesFile", ImageJMacroText.Text(filePath));
    }

    /// <summary>
    /// モンタージュの並べ方と画像の有効領域のマクロ関数
    /// </summary>
    public static class ImagejMontageMacroLib
    {
        public static string GetStitchEnabledFlugFunc(bool enabled) => ImageJMacroText.Function("isStitchEnabled", ImageJMacroText.Bool(enabled));
        public static string GetRectTopLeftXFunc(int x) => ImageJMacroText.Function("getRectTopLeftX", x.ToString());
        public static string GetRectTopLeftYFunc(int y) => ImageJMacroText.Function("getRectTopLeftY", y.ToString());
        public static string GetRectWidthFunc(int width) => ImageJMacroText.Function("getRectWidth", width.ToString());
        public static string GetRectHeightFunc(int height) => ImageJMacroText.Function("getRectHeight", height.ToString());
        public static string GetMontageRowFunc(int row) => ImageJMacroText.Function("getMontageRow", row.ToString());
        public static string GetMontageColumnFunc(int column) => ImageJMacroText.Function("getMontageColumn", column.ToString());
        /// <summary>
        /// The mode is written as a quoted macro string, unlike the numeric functions around it.
        /// </summary>
        public static string GetMontageModeFunc(string mode) => ImageJMacroText.Function("getMontageMode", ImageJMacroText.Text(mode));
        public static string GetCurrentZSliceNumFunc(int z) => ImageJMacroText.Function("getCurrentZSliceNum", z.ToString());
        public static string GetWellNumberFirstFunc(int number) => ImageJMacroText.Function("getWellNumberFirst", number.ToString());
        public static string GetWellNumberLastFunc(int number) => ImageJMacroText.Function("getWellNumberLast", number.ToString());
        public static string GetFieldNumberFirstFunc(int number) => ImageJMacroText.Function("getFieldNumberFirst", number.ToString());
        public static string GetFieldNumberLastFunc(int number) => ImageJMacroText.Function("getFieldNumberLast", number.ToString());

        /// <summary>
        /// チャンネルごとの Z スタックの取り方(getZStackModeArray)と、Z 方向に並べるか(isZMontage)、
        /// エリアで並べるか(isAreaMontage)
        /// </summary>
        public static string GetZStackModeFunc(List<Channel> channels, bool isZMontage, bool isAreaMontage)
        {
            // Each channel's ZStackMode is written as its enum name in quotes, in channel order;
            // the two flags follow on their own lines.
            return ImageJMacroText.Function("getZStackModeArray", ImageJMacroText.Array(channels.Select(ch => ImageJMacroText.Text(ch.ZParameter.ZStackMode.ToString()))))
                + Environment.NewLine + ImageJMacroText.Function("isZMontage", ImageJMacroText.Bool(isZMontage))
                + Environment.NewLine + ImageJMacroText.Function("isAreaMontage", ImageJMacroText.Bool(isAreaMontage));
        }

        /// <summary>エリアの番号(1 始まり)</summary>
        public static string GetAreaArrayFunc(List<Area> areas) => ImageJMacroText.Function("getAreaArray", ImageJMacroText.Array(areas.Select((area, index) => (index + 1).ToString())));
        /// <summary>
        /// The indexes are written as given and are not shifted, unlike the area numbers, which
        /// start at 1.
        /// </summary>
        public static string GetAreaFirstFieldArrayFunc(List<int> indexes) => ImageJMacroText.Function("getAreaFirstFieldArray", ImageJMacroText.Array(indexes.Select(i => i.ToString())));
        public static string GetAreaLastFieldArrayFunc(List<int> indexes) => ImageJMacroText.Function("getAreaLastFieldArray", ImageJMacroText.Array(indexes.Select(i => i.ToString())));
    }
}
