/*
 * Exports thumbnail images into a new timestamped "Convert_" folder under ReportFolder.
 * MakeThumnail collects candidate files from the viewer's current images, from the per-Z folders
 * of single-slice data, or from the Projection folder. It keeps only the files whose name carries
 * a visible channel number and renders each one through the static Convert wrapper. ColorMerge and
 * EachGray write one output per source file, while any other merge format groups files that share
 * a name prefix and merges each group into one image. SaveBitmapSource picks the encoder, and the
 * folder, channel and option properties are plain settings the caller fills in before calling
 * MakeThumnail.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows.Media.Imaging;
using System.IO;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.Model.Models.Function;
using System.Windows.Media;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ImageThumbnailSettingViewModel : ViewModelBase
    {
        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return this.measurementContextViewModel; }
            set { this.measurementContextViewModel = value; RaisePropertyChanged("MeasurementContextViewModel"); }
        }

        /// <summary>
        /// Runs on a caller that supplies a progress dialog and a cancellation token, and checks
        /// the token once per output. A cancellation surfaces as an OperationCanceledException and
        /// leaves any files already written in the output folder.
        /// </summary>
        public void MakeThumnail(CVMessageDialog msgDlg, CancellationToken cancelToken, Measurement measurement)
        {
            // This is a deferred query, so each later Count, Contains or First evaluates it again
            // against the current Channels.
            var visibleChannelNumbers = Channels.Where(ch => ch.ViewSetting.IsVisible).Select(ch => ch.Number);
            // With no visible channel the method returns before the output folder is created, so
            // nothing is written to disk.
            if (visibleChannelNumbers.Count() == 0) return;

            //作成したフォルダのパスを生成する
            string zipDir = Path.Combine(ReportFolder, "Convert_" + DateTime.Now.ToString("yyyyMMddTHHmmss"));
            // The timestamp has one-second resolution, so two exports started in the same second
            // share the same folder.
            Directory.CreateDirectory(zipDir);

            string projecionFolder = Path.Combine(this.MeasurementFolder, "Projection");

            // Only the keys of the viewer dictionary are used here; its ImageCursor values are
            // ignored, and each cursor is fetched again from SelectedProjectionImageConverter by
            // path.
            FileInfo[] projectionFileInfos;
            // CurrentImage takes the keys of CurrrentImageFromImageViewerFilePath as file names
            // relative to MeasurementFolder; other options list the Projection folder, or the
            // per-Z folders when there is only one Z slice.
            if (ThumbnailFileOption == EThumbnailFileOption.CurrentImage)
            {
                var list = new List<FileInfo>();
                foreach (var pair in this.CurrrentImageFromImageViewerFilePath)
                {
                    var fileName = pair.Key;
                    var fp = new FileInfo(Path.Combine(measurementFolder, fileName));
                    list.Add(fp);
                }
                projectionFileInfos = list.ToArray();
            }
            else
            {
                // Zが１つしかない場合は算出方法を変える。
                if (IsOneZSlices)
                {
                    // Single-slice data has no projection images, so the raw per-index folders are
                    // listed instead.
                    projectionFileInfos = MakeThumbnailOneZSlicesFileInfos();
                }
                else
                {
                    var di = new DirectoryInfo(projecionFolder);
                    projectionFileInfos = di.GetFiles();
                }
            }

            List<FileInfo> filteredFileinfos = new List<FileInfo>();
            foreach (var fileinfo in projectionFileInfos)
            {
                // The channel number is parsed from the file name alone. A file whose parsed
                // channel is hidden or unknown is dropped here and never counted in the progress
                // total.
                var channelNumber = ImageUtility.GetChannelNumber(fileinfo.Name);
                if (visibleChannelNumbers.Contains(channelNumber)) filteredFileinfos.Add(fileinfo);
            }
            var files = filteredFileinfos.ToArray();

            //各画像を読みこんでファイル名と同じ名称でフォルダ内に保存する
            int sumCount = 0;
            int fileCount = 0;

            //全画像書き出し
            if (ThumbnailMergeFormat == EThumbnailMergeFormat.ColorMerge || ThumbnailMergeFormat == EThumbnailMergeFormat.EachGray)
            {
                fileCount = 0;
                // The progress total is fixed before the loop, so files skipped later for having
                // no matching channel still advance the counter.
                sumCount = files.Length;
                foreach (var file in files)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    var fileName = file.Name;
                    string path = file.FullName;

                    string newFileName = null;
                    if (ThumbnailMergeFormat == EThumbnailMergeFormat.ColorMerge)
                    {
                        // Replace swaps every occurrence of the extension text in the name, for
                        // example "A01C1.tif" becomes "A01C1.png" when Png is selected. extDic
                        // maps only Png and Jpeg.
                        newFileName = file.Name.Replace(file.Extension, this.extDic[this.ImageSavingFormat]);
                    }
                    else
                    {
                        // EachGray always writes TIFF, whatever ImageSavingFormat holds, matching
                        // the encoder choice in SaveBitmapSource.
                        newFileName = file.Name.Replace(file.Extension, ".tif");
                    }

                    // The prefix has already been stripped of invalid file-name characters by the
                    // PrefixFileName setter.
                    if (this.PrefixFileName != "") newFileName = this.PrefixFileName + newFileName;

                    string newPath = Path.Combine(zipDir, newFileName);
                    var ycvImage = Convert(measurement, new KeyValuePair<string, ImageCursor>(path, SelectedProjectionImageConverter.GetCursor(path)), Channels);

                    // The channel is matched by the C value of the converted image, not by the
                    // file name. SingleOrDefault throws if two visible channels share a number,
                    // and yields null when none matches, which leaves bitmapSource null.
                    var ch = channels.SingleOrDefault(item => item.ViewSetting.IsVisible && item.Number == ycvImage.Description.C);
                    BitmapSource bitmapSource = null;
                    if (ch != null)
                    {
                        if (ThumbnailMergeFormat == EThumbnailMergeFormat.ColorMerge)
                        {
                            var viewsettings = new List<ViewSetting>() { ch.ViewSetting };
                            // ColorMerge colours a single channel with its own view setting by
                            // passing one-element lists to the shared merge routine.
                            bitmapSource = ScreenImageManager.MergeImage(new List<YCVImage>() { ycvImage }, viewsettings);
                        }
                        else
                        {
                            // EachGray maps the channel's contrast window to grey levels instead
                            // of applying its colour.
                            bitmapSource = ycvImage.ToGrayScaledBitmap(ch.ViewSetting.MinContrast, ch.ViewSetting.MaxContrast);
                        }
                    }

                    fileCount++;
                    // The percentage is rounded to a whole number, for example 1 of 3 gives 33.3
                    // and shows "33".
                    msgDlg.Message = "Save Count  " + fileCount + " / " + sumCount + " (" + ((double)fileCount / (double)sumCount * 100).ToString("F0") + "% )";

                    if (bitmapSource != null)
                    {
                        SaveBitmapSource(bitmapSource, newPath, ImageSavingFormat);
                    }
                }
                // The per-file formats end here; everything below handles only the remaining merge
                // format.
                return;
            }

            //カラーから選択の場合
            var firstChannelNunber = visibleChannelNumbers.ToList().First();

            // The first visible channel acts as the anchor. With channel 1 visible, lastString is
            // "C1.tif", so "Z3W001F001P0001-C1.tif" yields the prefix "Z3W001F001P0001-".
            string lastString = "C" + firstChannelNunber.ToString() + ".tif";
            List<string> beforeLastStrings = new List<string>();
            foreach (var fileInfo in files)
            {
                if (fileInfo.Name.Contains(lastString))
                {
                    beforeLastStrings.Add(fileInfo.Name.Replace(lastString, ""));
                }
            }

            //マージする相手先の    Z3W001F001P0001-Z3W001F002P0001-|   集約
            List<List<FileInfo>> mergeTargetFileInfoList = new List<List<FileInfo>>();

            // Each prefix collects every filtered file whose name contains it, so one group holds
            // all visible channels of one image position. A prefix that is also a substring of
            // another name would pull that file into the group too.
            foreach (var beforeLastStr in beforeLastStrings)
            {
                List<FileInfo> mergeTargetFileInfo = new List<FileInfo>();
                foreach (var fileInfo in files)
                {
                    if (fileInfo.Name.Contains(beforeLastStr))
                    {
                        mergeTargetFileInfo.Add(fileInfo);
                    }
                }
                mergeTargetFileInfoList.Add(mergeTargetFileInfo);
            }

            fileCount = 0;
            sumCount = mergeTargetFileInfoList.Count;

            // All visible view settings are passed to each merge, in Channels order, regardless of
            // how many files a group actually contains.
            var viewings = Channels.Where(ch => ch.ViewSetting.IsVisible).Select(ch => ch.ViewSetting).ToList();

            //全画像書き出し
            foreach (var mergeFileInfos in mergeTargetFileInfoList)
            {
                cancelToken.ThrowIfCancellationRequested();
                List<YCVImage> ycvImages = new List<YCVImage>();

                //マージするファイル群 Z3W001F001P0001-C1、 Z3W001F001P0001-C2
                foreach (var mergeFileInfo in mergeFileInfos)
                {
                    var ycvImage = Convert(measurement, new KeyValuePair<string, ImageCursor>(mergeFileInfo.FullName, SelectedProjectionImageConverter.GetCursor(mergeFileInfo.FullName)), Channels);
                    ycvImages.Add(ycvImage);
                }

                var bitmapSource = ScreenImageManager.MergeImage(ycvImages, viewings);

                //ファイル名はマージ元の任意のファイル名からC\dを取ったものが適当であると思われる
                string newFileName = mergeFileInfos[0].Name.Replace(lastString, extDic[ImageSavingFormat]);

                if (this.PrefixFileName != "") newFileName = this.PrefixFileName + newFileName;

                string newPath = Path.Combine(zipDir, newFileName);

                fileCount++;
                msgDlg.Message = "Save Count  " + fileCount + " / " + sumCount + " (" + ((double)fileCount / (double)sumCount * 100).ToString("F0") + "% )";
                SaveBitmapSource(bitmapSource, newPath, ImageSavingFormat);
            }
        }
        private static YCVImage Convert(Measurement measurement, KeyValuePair<String, ImageCursor> filePathCursor, List<Channel> channels, bool doCrop = true)
        {
            // Passes whether the current analysis mode is determined, read from the global
            // MainViewModel, and crops by default.
            return SelectedProjectionImageConverter.Convert(measurement, filePathCursor, channels, MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != EAnalysisMode.Undetermined, doCrop);
        }

        /// <summary>
        /// Zが１つの場合の対象ファイル一覧を作成する。
        /// Z１つなのでProjection系のImageとの関連はない。
        /// </summary>
        private FileInfo[] MakeThumbnailOneZSlicesFileInfos()
        {
            var list = new List<FileInfo>();

            // The min and max indices for wells, fields and time points are read from the shared
            // viewer view model.
            var vw = MainViewModel.Current.ViewerViewModel;
            // The inverted start values make the loop below run zero times for any dividing method
            // not listed, so the result is then empty and func is never called.
            var firstIndex = int.MaxValue;
            var lastIndex = int.MinValue;
            Func<int, string> func = null;

            switch (this.FolderDividingMethod)
            {
                case EFolderDividingMethod.None:
                    firstIndex = 1;
                    lastIndex = 1;
                    // The lambda ignores its index, so the undivided layout always reads a single fixed
                    // folder.
                    func = index => ImageUtility.CreateCVFolderName(1, 1, 1, 0, 0, false, this.FolderDividingMethod);
                    break;
                case EFolderDividingMethod.WellSeparate:
                    firstIndex = vw.W_Min;
                    lastIndex = vw.W_Max;
                    var enableWells = vw.MeasurementSetting.Protocol.Wells.Where(w => w.IsEnabled == true).ToList();
                    // Indices are treated as 1-based positions among the enabled wells only. For
                    // example, index 2 picks the second enabled well's number, not well 2.
                    func = index => ImageUtility.CreateCVFolderName(enableWells[index - 1].Number, 1, 1, 0, 0, false, this.FolderDividingMethod);
                    break;
                case EFolderDividingMethod.Separate:
                    firstIndex = vw.F_Min;
                    lastIndex = vw.F_Max;
                    func = index => ImageUtility.CreateCVFolderName(1, index, 1, 0, 0, false, this.FolderDividingMethod);
                    break;
                case EFolderDividingMethod.Serial:
                    firstIndex = vw.T_Min;
                    lastIndex = vw.T_Max;
                    func = index => ImageUtility.CreateCVFolderName(1, 1, index, 0, 0, false, this.FolderDividingMethod);
                    break;
            }

            for (var i = firstIndex; i <= lastIndex; i++)
            {
                var di = new DirectoryInfo(Path.Combine(this.MeasurementFolder, func(i)));
                // Missing folders are skipped silently, so gaps in the range simply add no files.
                if (di.Exists)
                {
                    list.AddRange(di.GetFiles());
                }
            }

            return list.ToArray();
        }

        private void SaveBitmapSource(BitmapSource bitmapSource, string path, EImageSavingFormat imageSavingFormat)
        {
            BitmapEncoder encoder = null;
            // The encoder depends on ThumbnailMergeFormat first. It reads the ImageSavingFormat
            // property rather than the parameter, and any format other than Png falls back to
            // JPEG.
            if (ThumbnailMergeFormat == EThumbnailMergeFormat.EachGray)
            {
                // TIFF compression comes from the user settings through CompressOption, read at
                // each save.
                encoder = new TiffBitmapEncoder() { Compression = CompressOption };
            }
            else if (ImageSavingFormat == EImageSavingFormat.Png)
            {
                encoder = new PngBitmapEncoder();
            }
            else
            {
                encoder = new JpegBitmapEncoder();
            }

            // FileMode.Create overwrites any existing file of the same name.
            var stream = new FileStream(path, FileMode.Create);
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            encoder.Save(stream);
            stream.Close();
            stream.Dispose();
        }

        /// <summary>
        /// Holds the characters the host file system forbids in file names, captured once per
        /// instance.
        /// </summary>
        private char[] removeChars = System.IO.Path.GetInvalidFileNameChars();
        private string prefixFileName = "Sample_";
        public string PrefixFileName
        {
            get { return this.prefixFileName; }
            set
            {
                // Each forbidden character is removed rather than replaced, for example "Run:1"
                // becomes "Run1".
                string val = value;
                foreach (char r in this.removeChars)
                {
                    val = val.Replace(r.ToString(), "");
                }
                this.prefixFileName = val;
                RaisePropertyChanged("PrefixFileName");
            }
        }

        private EThumbnailFileOption thumbnailFileOption;
        public EThumbnailFileOption ThumbnailFileOption
        {
            get { return this.thumbnailFileOption; }
            set { this.thumbnailFileOption = value; RaisePropertyChanged("ThumbnailFileOption"); }
        }

        /// <summary>
        /// ColorMerge is the default, so a fresh instance writes one coloured image per source
        /// file.
        /// </summary>
        private EThumbnailMergeFormat thumbnailMergeFormat = EThumbnailMergeFormat.ColorMerge;
        public EThumbnailMergeFormat ThumbnailMergeFormat
        {
            get { return this.thumbnailMergeFormat; }
            set { this.thumbnailMergeFormat = value; RaisePropertyChanged("ThumbnailMergeFormat"); }
        }

        private EImageSavingFormat imageSavingFormat;
        public EImageSavingFormat ImageSavingFormat
        {
            get { return this.imageSavingFormat; }
            set { this.imageSavingFormat = value; RaisePropertyChanged("ImageSavingFormat"); }
        }

        /// <summary>
        /// Only Png and Jpeg have extensions here. EachGray output uses the fixed ".tif" extension
        /// instead.
        /// </summary>
        private Dictionary<EImageSavingFormat, string> extDic = new Dictionary<EImageSavingFormat, string>()
        {
            {EImageSavingFormat.Png, ".png"},
            {EImageSavingFormat.Jpeg, ".jpg"},
        };

        private string reportFolder = "";
        /// <summary>
        /// This and the following settings raise no change notification, so they are meant to be
        /// filled in before an export, not bound for live updates.
        /// </summary>
        public string ReportFolder
        {
            get { return this.reportFolder; }
            set { this.reportFolder = value; }
        }

        private string measurementFolder = "";
        public string MeasurementFolder
        {
            get { return this.measurementFolder; }
            set { this.measurementFolder = value; }
        }

        private EFolderDividingMethod folderDividingMethod;
        public EFolderDividingMethod FolderDividingMethod
        {
            get { return this.folderDividingMethod; }
            set { this.folderDividingMethod = value; }
        }

        private List<Channel> channels = new List<Channel>();
        public List<Channel> Channels
        {
            get { return this.channels; }
            set { this.channels = value; }
        }

        private Dictionary<string, ImageCursor> currrentImageFromImageViewerFilePath;
        public Dictionary<string, ImageCursor> CurrrentImageFromImageViewerFilePath
        {
            get { return this.currrentImageFromImageViewerFilePath; }
            set { this.currrentImageFromImageViewerFilePath = value; }
        }

        private bool isOneZSlices;
        public bool IsOneZSlices
        {
            get { return this.isOneZSlices; }
            set { this.isOneZSlices = value; }
        }

        private TiffCompressOption CompressOption
        {
            get
            {
                // Resolved through the global application model at each access, so a settings
                // change applies to the next saved file.
                return AppModel.CurrentInstance.SettingProvider.User.ImageCompressParameter.GetTiffCompressOption();
            }
        }
    }
}
