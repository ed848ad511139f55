/*
 * Locates the image files of a measurement folder by parsing their names, and writes an XML list
 * of acquired images. FindImages uses SourceFolder, GetWellNumber when a cursor gives a well
 * index, and the parsed file names. It scans the whole image folder tree, so files are found under
 * any folder division. The list file is built by calling Open, then Add for each image, then
 * Close, which saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像データベースの索引(画像ファイルの置き方と、測定の次元の範囲、ウェル番号やチャネルの Z の求め方)
    /// </summary>
    public class ImageIndex
    {
        /// <summary>画像保存フォルダの分割方法</summary>
        public EFolderDividingMethod FolderDividingMethod { get; set; }

        /// <summary>ウェルの数</summary>
        public int WellCount { get; private set; }

        /// <summary>タイムポイントの数</summary>
        public int TimePointCount { get; private set; }

        /// <summary>Z スライスの数</summary>
        public int ZCount { get; private set; }

        /// <summary>チャネルの数</summary>
        public int ChannelCount { get; private set; }

        /// <summary>ウェルの通し番号からウェル番号を求める</summary>
        public Func<int, int> GetWellNumberDelegate { get; set; }

        /// <summary>ウェル・フィールドの通し番号とチャネルの通し番号から、そのチャネルを撮る Z を求める</summary>
        public Func<int, int, int, ChannelInfo> GetZSlicesCountFromChannelIndexDelegate { get; set; }

        /// <summary>ウェル・フィールドの通し番号から、そこで撮るチャネルの数を求める</summary>
        public Func<int, int, int?> GetChannelIndexMaxFromSubItemDelegate { get; set; }

        /// <summary>
        /// 測定の次元の範囲と、フォルダの分割方法を設定する
        /// </summary>
        public void SetDimensionsRange(int wellCount, int timePointCount, int zCount, int channelCount, EFolderDividingMethod folderDividingMethod)
        {
            this.WellCount = wellCount;
            this.TimePointCount = timePointCount;
            this.ZCount = zCount;
            this.ChannelCount = channelCount;
            this.FolderDividingMethod = folderDividingMethod;
        }

        /// <summary>
        /// ウェルの通し番号のウェル番号(求め方が無ければ通し番号のまま)
        /// </summary>
        public int GetWellNumber(int wellIndex)
        {
            // With no delegate set, well index 3 is reported as well number 3.
            return this.GetWellNumberDelegate == null ? wellIndex : this.GetWellNumberDelegate(wellIndex);
        }

        /// <summary>画像を置いた測定フォルダ(この索引で開いた画像データベースが設定する)</summary>
        public string SourceFolder { get; set; }

        /// <summary>
        /// Both are set by Open and used by Add and Close, so Add must come between Open and Close.
        /// </summary>
        private string indexFilePath;
        private System.Xml.Linq.XElement indexElement;

        /// <summary>
        /// 画像の一覧ファイル(ImageIndex.xml)を書き始める。Add で画像を加え、Close で path に書く。
        /// </summary>
        public void Open(string path)
        {
            // A new root element is made each time, so an earlier list that was never closed is
            // discarded.
            this.indexFilePath = path;
            this.indexElement = new System.Xml.Linq.XElement("ImageIndex");
        }

        /// <summary>
        /// カーソルの画像(位置、撮影日時、座標、UUID、ファイルのパス)を一覧に加える。値の無い項目は書かない。
        /// </summary>
        public void Add(ImageCursor cursor)
        {
            // Formatting with the invariant culture writes decimals such as 12.5 with a period
            // whatever the system locale.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            // A null value gives a null attribute, which XElement skips, so an unset member leaves
            // no attribute.
            Func<string, object, System.Xml.Linq.XAttribute> attribute = (name, value) =>
                value == null ? null : new System.Xml.Linq.XAttribute(name, value is IFormattable f ? f.ToString(null, c) : value.ToString());
            // WellNumber, WellIndex, AreaIndex and ChannelIndex are not written.
            this.indexElement.Add(new System.Xml.Linq.XElement("Image",
                attribute(nameof(cursor.TimeStamp), cursor.TimeStamp?.ToString("o")),
                attribute(nameof(cursor.RowIndex), cursor.RowIndex),
                attribute(nameof(cursor.ColumnIndex), cursor.ColumnIndex),
                attribute(nameof(cursor.TimePointIndex), cursor.TimePointIndex),
                attribute(nameof(cursor.FieldIndex), cursor.FieldIndex),
                attribute(nameof(cursor.Zindex), cursor.Zindex),
                attribute(nameof(cursor.ChannelNumber), cursor.ChannelNumber),
                attribute(nameof(cursor.XPos_um), cursor.XPos_um),
                attribute(nameof(cursor.YPos_um), cursor.YPos_um),
                attribute(nameof(cursor.ZPos_um), cursor.ZPos_um),
                attribute(nameof(cursor.Mip), cursor.Mip),
                attribute(nameof(cursor.Sum), cursor.Sum),
                attribute(nameof(cursor.GUID), cursor.GUID),
                attribute(nameof(cursor.FilePath), cursor.FilePath)));
        }

        /// <summary>
        /// Open からの一覧をファイルに書いて閉じる
        /// </summary>
        public void Close()
        {
            this.indexElement.Save(this.indexFilePath);
            // Once the element is dropped, another Open is needed before more Add calls.
            this.indexElement = null;
        }

        /// <summary>
        /// カーソルが指す画像ファイルの、測定フォルダから見たパス。並びは GetImage と同じ。
        /// </summary>
        public List<string> GetImageFileNames(ImageCursor cursor)
        {
            // FindImages fills FileNameRelativePath before returning, and that is what is
            // collected here.
            return FindImages(cursor).Select(d => d.FileNameRelativePath).ToList();
        }

        /// <summary>
        /// 測定フォルダの画像のフォルダ(プレビューはその Preview フォルダ、プレビューでなければ ImageUtility.CreateCVFolderName の Image か Projection)にある画像のうち、カーソルが指すものの付帯情報(ファイル名から読んだもの)。
        /// 指定の無い次元(null)はすべて、ウェルは番号か通し番号で指す。投影画像(Mip/Sum)は Z を持たない。
        /// プレビューでは PreviewWellIndex / PreviewFieldIndex があればそのウェル番号・フィールドを指す。
        /// チャネルは番号(ChannelNumber)か、見つかったチャネル番号の小さい順の位置(ChannelIndex)で指す。
        /// ウェル、フィールド、タイムポイント、Z、チャネル番号の順に並ぶ。
        /// </summary>
        public List<ImageDescription> FindImages(ImageCursor cursor)
        {
            // Until SourceFolder is set, nothing is found.
            if (this.SourceFolder == null)
            {
                return new List<ImageDescription>();
            }
            bool isMip = cursor.Mip == true;
            bool isSum = cursor.Sum == true;
            bool isProjection = isMip || isSum;
            string folder = Path.Combine(this.SourceFolder, cursor.IsPreviewMode ? ImageFileNameCreator.Preview_Folder_Name
                : ImageUtility.CreateCVFolderName(0, 0, 0, 0, 0, isProjection, EFolderDividingMethod.None));
            if (!Directory.Exists(folder))
            {
                return new List<ImageDescription>();
            }
            // An explicit WellNumber wins over WellIndex, which is turned into a number through
            // GetWellNumber.
            int? wellNumber = cursor.WellNumber ?? (cursor.WellIndex.HasValue ? this.GetWellNumber(cursor.WellIndex.Value) : (int?)null);
            int? field = cursor.FieldIndex;
            // In preview mode the preview well and field override the normal ones when set.
            if (cursor.IsPreviewMode)
            {
                wellNumber = cursor.PreviewWellIndex ?? wellNumber;
                field = cursor.PreviewFieldIndex ?? field;
            }
            // AllDirectories reaches files in any divided subfolder. Names that ParseFileName
            // cannot read give null and are dropped. Mip and Sum must match exactly, so a cursor
            // without them never returns projection images, and Z is ignored for projections.
            var found = Directory.EnumerateFiles(folder, "*" + ImageUtility.Extension, SearchOption.AllDirectories)
                .Select(ImageUtility.ParseFileName)
                .Where(d => d != null
                    && (wellNumber == null || d.WellNumber == wellNumber)
                    && (field == null || d.F == field)
                    && (cursor.TimePointIndex == null || d.T == cursor.TimePointIndex)
                    && d.Mip == isMip && d.Sum == isSum
                    && (isProjection || cursor.Zindex == null || d.Z == cursor.Zindex))
                .ToList();
            int? channelNumber = cursor.ChannelNumber;
            if (channelNumber == null && cursor.ChannelIndex.HasValue)
            {
                // ChannelIndex is resolved against the channel numbers left after the other
                // filters: numbers 3, 1, 3, 5 become [1, 3, 5], so ChannelIndex 2 picks 3, and an
                // index outside 1..3 gives -1 instead of throwing.
                var numbers = found.Select(d => d.ChannelNumber).Distinct().OrderBy(n => n).ToList();
                channelNumber = cursor.ChannelIndex.Value >= 1 && cursor.ChannelIndex.Value <= numbers.Count ? numbers[cursor.ChannelIndex.Value - 1] : -1;
            }
            foreach (var d in found)
            {
                // The SourceFolder prefix and any leading separators are removed: for SourceFolder
                // Exp, the file Exp\Image\a.tif becomes Image\a.tif.
                d.FileNameRelativePath = d.FileNameFullPath.Substring(this.SourceFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            // Sorting comes last, so the order does not depend on the file system's enumeration
            // order; with ChannelNumber as the last key, the channels of one Z slice sit together.
            return found
                .Where(d => channelNumber == null || d.ChannelNumber == channelNumber)
                .OrderBy(d => d.WellNumber).ThenBy(d => d.F).ThenBy(d => d.T).ThenBy(d => d.Z).ThenBy(d => d.ChannelNumber)
                .ToList();
        }
    }
}
