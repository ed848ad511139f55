/*
 * Builds and parses the W-F-T-Z-C image file names, and picks the folders under a measurement
 * folder that slices and projection images go in. CreateCVFileName and ParseFileName share one
 * digit layout, so a name written by the first reads back through the second.
 * CreateDividingFolderName is also used for region files, so they get the same subfolders as the
 * images. Transform only forwards to the loader's scaling, with pixel averaging.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像ファイルの名前(例: W0001F0001T0001Z001C1.tif、ICE 出力の ICEWriter / ICMReader と同じ桁、投影画像は Z の代わりに MIP が 000、SUM が SUM)
    /// と、測定フォルダの下の置き場所(スライスは Image、投影画像は Projection)
    /// </summary>
    public static class ImageUtility
    {
        /// <summary>画像ファイルの拡張子</summary>
        public const string Extension = ".tif";

        /// <summary>
        /// 縦横を scale 倍にした画像(例: 0.5 で半分。縮小は入る画素の平均、拡大は近い画素)。付帯情報は写しを持つ。
        /// </summary>
        public static YCVImage Transform(YCVImage source, double scale)
        {
            // With Average binning and scale 0.5, each output pixel is the mean of a 2x2 block. A
            // scale of exactly 1 returns the same object, not a copy.
            return YCVImageLoader.CreateYCVImageScaledDown(source, scale, YCVImageLoader.BinningMethod.Average);
        }

        /// <summary>
        /// Group 1 is the well, 2 the field (3 or 4 digits, so three-digit field names also match),
        /// 3 the time point, 4 the Z as three digits or SUM, and 5 the channel of any length.
        /// IgnoreCase also accepts .TIF and zsum.
        /// </summary>
        private static readonly Regex NamePattern = new Regex(@"^W(\d{4})F(\d{3,4})T(\d{4})Z(\d{3}|SUM)C(\d+)\.tif$", RegexOptions.IgnoreCase);

        /// <summary>
        /// ウェル番号、フィールド、タイムポイント、Z スライス、チャネル番号と投影の種類からファイル名を作る(投影画像は Z 0 で、MIP は Z000、SUM は ZSUM)
        /// </summary>
        public static string CreateCVFileName(int wellNumber, int field, int timePoint, int z, int channel, bool isMIP, bool isSUM)
        {
            // isMIP is not read: a MIP passed with z 0 gets Z000 from the number format, while SUM
            // needs both z 0 and isSUM. Example: well 1, field 2, time 3, z 0, channel 1 with
            // isSUM gives W0001F0002T0003ZSUMC1.tif. Values above 9999 are written with more
            // digits and no longer match NamePattern.
            return "W" + wellNumber.ToString("0000") + "F" + field.ToString("0000") + "T" + timePoint.ToString("0000")
                + "Z" + (z == 0 && isSUM ? "SUM" : z.ToString("000")) + "C" + channel + Extension;
        }

        /// <summary>
        /// 画像を置く、測定フォルダの下のフォルダ: スライスは Image の下の分割のフォルダ(例: Image\Well0001。分割しない場合は Image)、
        /// 投影画像は分けずに Projection。Z、チャネルでは分けない。
        /// </summary>
        public static string CreateCVFolderName(int wellNumber, int field, int timePoint, int z, int channel, bool isProjection, EFolderDividingMethod folderDividingMethod)
        {
            // z and channel are not used. All projections share the one Projection folder whatever
            // the dividing method. With no dividing, Path.Combine with the empty subfolder name
            // leaves just Image.
            return isProjection ? "Projection" : Path.Combine("Image", CreateDividingFolderName(wellNumber, field, timePoint, folderDividingMethod));
        }

        /// <summary>
        /// 分割のフォルダ(例: Well0001、Field0002、TimePoint0003。分割しない場合は空)
        /// </summary>
        public static string CreateDividingFolderName(int wellNumber, int field, int timePoint, EFolderDividingMethod folderDividingMethod)
        {
            // Only one level is added, chosen by the method, and the other two numbers are
            // ignored. For example, WellSeparate puts every field and time point of a well in the
            // same folder.
            switch (folderDividingMethod)
            {
                case EFolderDividingMethod.WellSeparate:
                    return "Well" + wellNumber.ToString("0000");
                case EFolderDividingMethod.Separate:
                    return "Field" + field.ToString("0000");
                case EFolderDividingMethod.Serial:
                    return "TimePoint" + timePoint.ToString("0000");
                default:
                    // Any other method, including no dividing, gives an empty name, so a caller's
                    // Path.Combine adds no level.
                    return string.Empty;
            }
        }

        /// <summary>
        /// 画像の付帯情報(ウェル番号、F、T、Z、チャネル番号、投影の種類)からファイル名を作る
        /// </summary>
        public static string GetFileName(ImageDescription description)
        {
            // The description's Mip is not consulted: a MIP description must carry Z 0 to get the
            // Z000 name back.
            return CreateCVFileName(description.WellNumber, description.F, description.T, description.Z, description.ChannelNumber, description.Mip, description.Sum);
        }

        /// <summary>
        /// ファイル名のチャネル番号(画像の名前でなければ 0)
        /// </summary>
        public static int GetChannelNumber(string fileName)
        {
            // Path.GetFileName strips any folders, so a full path works too. A name that does not
            // match gives 0.
            Match m = NamePattern.Match(Path.GetFileName(fileName));
            return m.Success ? int.Parse(m.Groups[5].Value) : 0;
        }

        /// <summary>
        /// ファイル名から付帯情報を読む(画像の名前でなければ null)
        /// </summary>
        public static ImageDescription ParseFileName(string path)
        {
            Match m = NamePattern.Match(Path.GetFileName(path));
            if (!m.Success)
            {
                // TiffFile.ReadDescription treats this null as an OME file name that is not one of
                // these names, and stops reading the description.
                return null;
            }
            // Z reads 0 for SUM. Mip is true for every Z000 file, so a slice numbered 0 would read
            // as a MIP. Mip compares "000" exactly, while Sum ignores case. C and ChannelNumber
            // both get the channel digits.
            return new ImageDescription
            {
                WellNumber = int.Parse(m.Groups[1].Value),
                F = int.Parse(m.Groups[2].Value),
                T = int.Parse(m.Groups[3].Value),
                Z = m.Groups[4].Value.ToUpperInvariant() == "SUM" ? 0 : int.Parse(m.Groups[4].Value),
                ChannelNumber = int.Parse(m.Groups[5].Value),
                C = int.Parse(m.Groups[5].Value),
                Mip = m.Groups[4].Value == "000",
                Sum = m.Groups[4].Value.ToUpperInvariant() == "SUM",
                FileNameFullPath = path,
            };
        }
    }
}
