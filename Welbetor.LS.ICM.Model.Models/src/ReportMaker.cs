/*
 * Writes rendered WPF bitmaps to PNG or JPEG files and prepares movie writers, each under a
 * generated name in `setting.OutputFolder`. Every image `Save*` method asks a `CreateFilenameFor*`
 * builder for a path and then passes the bitmap to `SaveBitmapImage`. Each builder first creates
 * the folder, then tries names with suffixes "(1)", "(2)" and so on until one does not exist. The
 * `CreateMovie_*` methods pick a movie-name builder and hand it to `CreateMovie`. `CreateMovie`
 * writes the main window handle and the chosen name into the caller's `setting`, then asks
 * `MovieWriterMF` for a writer. Image and movie formats are looked up in `extDic`, `encorderDic`
 * and `movExtDic`, so a format missing from them throws `KeyNotFoundException`.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Model.Models.Report;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public class ReportMaker
    {
        public static readonly string REPORT_DIRECTORY_NAME = "Reports";

        public ReportMaker()
        {
        }

        /// <summary>
        /// Called by every name builder before it probes for existing files, so a first export into
        /// a new folder works and `File.Exists` checks a folder that is really there.
        /// </summary>
        private void CreateOutputFolder(string outputFolder)
        {
            if (!System.IO.Directory.Exists(outputFolder))
            {
                System.IO.Directory.CreateDirectory(outputFolder);
            }
        }

        /// <summary>
        /// Saves a whole window or chart capture; the name comes from the capture range and the
        /// current time, not from well or field numbers.
        /// </summary>
        public void SaveWindow(RenderTargetBitmap renderTargetBitmap, ImageExportSetting setting)
        {
            // Window
            string fileNameFullPath = CreateFilenameForWindowOrChart(setting);
            SaveBitmapImage(renderTargetBitmap, fileNameFullPath, setting.ImageSavingFormat);
        }

        /// <summary>
        /// The output folder is created while the name is built, even if the bitmap then turns out
        /// to be null and nothing is written.
        /// </summary>
        public void SaveImage(RenderTargetBitmap renderTargetBitmap, int wellNumber, int fieldNumber, int zIndex, int  timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            // Image
            string fileNameFullPath = CreateFilenameForImageTab(wellNumber, fieldNumber, zIndex, timePoint, zImageType, setting);
            SaveBitmapImage(renderTargetBitmap, fileNameFullPath, setting.ImageSavingFormat);
        }

        public void SaveZ(RenderTargetBitmap renderTargetBitmap, int wellNumber, int fieldNumber, int timePoint, ImageExportSetting setting)
        {
            // Z
            string fileNameFullPath = CreateFilenameForZTab(wellNumber, fieldNumber, timePoint, setting);
            SaveBitmapImage(renderTargetBitmap, fileNameFullPath, setting.ImageSavingFormat);
        }

        /// <summary>
        /// Same flow as `SaveImage`; only the "Channel_" prefix differs.
        /// </summary>
        public void SaveChannel(RenderTargetBitmap renderTargetBitmap, int wellNumber, int fieldNumber, int zIndex, int timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            // Channel
            string fileNameFullPath = CreateFilenameForChannelTab(wellNumber, fieldNumber, zIndex, timePoint, zImageType, setting);
            SaveBitmapImage(renderTargetBitmap, fileNameFullPath, setting.ImageSavingFormat);
        }

        /// <summary>
        /// The second number is an area index, so the name uses an "A" segment instead of the "F"
        /// field segment.
        /// </summary>
        public void SaveImageArea(RenderTargetBitmap renderTargetBitmap, int wellNumber, int areaNumber, int zIndex, int timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            // Area image
            string fileNameFullPath = CreateFilenameForAreaTab(wellNumber, areaNumber, zIndex, timePoint, zImageType, setting);
            SaveBitmapImage(renderTargetBitmap, fileNameFullPath, setting.ImageSavingFormat);
        }

        /// <summary>
        /// Well-plate captures are named "Thumbnail_" with field, time and Z segments, but no well
        /// segment.
        /// </summary>
        public void SaveWellPlate(RenderTargetBitmap renderTargetBitmap, int wellNumber, int fieldNumber, int zIndex, int timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            // Well Plate
            string fileNameFullPath = CreateFilenameForWellPlateTab(wellNumber, fieldNumber, zIndex, timePoint, zImageType, setting);
            SaveBitmapImage(renderTargetBitmap, fileNameFullPath, setting.ImageSavingFormat);
        }

        public void SavePastMap(RenderTargetBitmap renderTargetBitmap, int wellNumber, ImageExportSetting setting)
        {
            // Past Map
            string fileNameFullPath = CreateFilenameForPastMapTab(wellNumber, setting);
            SaveBitmapImage(renderTargetBitmap, fileNameFullPath, setting.ImageSavingFormat);
        }

        /// <summary>
        /// Create full filename for window and chart.
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        private string CreateFilenameForWindowOrChart(ImageExportSetting setting)
        {
            // Creating the folder first lets the existence check below test a real directory.
            CreateOutputFolder(setting.OutputFolder);

            // Starts at 0, so the first candidate has no suffix; after each taken name the index
            // grows and the next candidate gets "(1)", then "(2)", and so on.
            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // The timestamp is read again on each pass of the loop; for example,
                // "<CaptureRange>_20240101_093015.png", then "..._093015(1).png" if that name is
                // taken.
                string fileName = setting.CaptureRange.ToString() + "_" +
                                  DateTime.Now.ToString("yyyyMMdd_HHmmss") +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  extDic[setting.ImageSavingFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateFilenameForImageTab(int wellNumber, int fieldNumber, int zIndex, int timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Well 3, field 12, time 5, slice 7 in PNG gives "Image_W03F012T005Z007.png". Well
                // 0 drops the W segment. The "00" and "000" formats set minimum widths, so 1234
                // stays "1234".
                string fileName = "Image_" +
                                  (wellNumber == 0 ? "" : "W" + wellNumber.ToString("00")) +
                                  "F" + fieldNumber.ToString("000") +
                                  "T" + timePoint.ToString("000") +
                                  GetZNameStr(zIndex, zImageType) +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  extDic[setting.ImageSavingFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateFilenameForZTab(int wellNumber, int fieldNumber, int timePoint, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Names one capture of a whole Z stack, so no Z segment is added; for example,
                // "ZStack_W01F002T003.jpg".
                string fileName = "ZStack_" +
                                  (wellNumber == 0 ? "" : "W" + wellNumber.ToString("00")) +
                                  "F" + fieldNumber.ToString("000") +
                                  "T" + timePoint.ToString("000") +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  extDic[setting.ImageSavingFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateFilenameForChannelTab(int wellNumber, int fieldNumber, int zIndex, int timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Same layout as the Image tab: well (omitted for 0), then field, time and Z
                // segments.
                string fileName = "Channel_" +
                                  (wellNumber == 0 ? "" : "W" + wellNumber.ToString("00")) +
                                  "F" + fieldNumber.ToString("000") +
                                  "T" + timePoint.ToString("000") +
                                  GetZNameStr(zIndex, zImageType) +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  extDic[setting.ImageSavingFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateFilenameForAreaTab(int wellNumber, int areaNumber, int zIndex, int timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // The area index is padded to two digits: area 4 at time 10, slice 2 gives
                // "AreaImage_W01A04T010Z002.png".
                string fileName = "AreaImage_" +
                                  (wellNumber == 0 ? "" : "W" + wellNumber.ToString("00")) +
                                  "A" + areaNumber.ToString("00") +
                                  "T" + timePoint.ToString("000") +
                                  GetZNameStr(zIndex, zImageType) +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  extDic[setting.ImageSavingFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateFilenameForWellPlateTab(int wellNumber, int fieldNumber, int zIndex, int timePoint, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Builds only field, time and Z segments after the prefix.
                string fileName = "Thumbnail_" +
                                  "F" + fieldNumber.ToString("000") +
                                  "T" + timePoint.ToString("000") +
                                  GetZNameStr(zIndex, zImageType) +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  extDic[setting.ImageSavingFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateFilenameForPastMapTab(int wellNumber, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Only the prefix and the collision suffix vary, so repeated exports give
                // "Map_.png", "Map_(1).png", "Map_(2).png" in the same folder.
                string fileName = "Map_" +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  extDic[setting.ImageSavingFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private void SaveBitmapImage(RenderTargetBitmap renderTargetBitmap, string fileNameFullPath, EImageSavingFormat imageSavingFormat)
        {
            // A null bitmap produces a message box and returns without a file. Callers get no
            // error signal, and the folder created while naming is left in place.
            if (renderTargetBitmap == null)
            {
                MessageBox.Show("Please try again after viewing image or charts.", "Error");
                return;
            }

            // A fresh encoder is made for each save, so frames from earlier saves never add up in
            // one encoder.
            BitmapEncoder encorder = GetBitmapEncoder(imageSavingFormat);
            encorder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            // `File.Create` opens the path chosen by the name builder; the stream is disposed
            // after the encoder writes into it.
            using (var stream = System.IO.File.Create(fileNameFullPath))
            {
                encorder.Save(stream);
            }
        }

        private BitmapEncoder GetBitmapEncoder(EImageSavingFormat imageFormat)
        {
            // Maps the format to an encoder type through `encorderDic` and creates it with its
            // parameterless constructor. Only `Png` and `Jpeg` have entries.
            return (BitmapEncoder)Activator.CreateInstance(encorderDic[imageFormat]);
        }

        #region movie

        /// <summary>
        /// Create movie writer for field.
        /// </summary>
        /// <param name="fieldNumber"></param>
        /// <param name="zIndex"></param>
        /// <param name="zImageType"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public IMovieWriter CreateMovie_Field(int wellNumber, int fieldNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            // Passes `CreateMovieFileName` as the naming delegate; the rest of the setup is shared
            // in `CreateMovie`.
            return this.CreateMovie(wellNumber, fieldNumber, zIndex, zImageType, setting, this.CreateMovieFileName);
        }

        /// <summary>
        /// Create movie writer for area.
        /// </summary>
        /// <param name="areaNumber"></param>
        /// <param name="zIndex"></param>
        /// <param name="zImageType"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public IMovieWriter CreateMovie_Area(int wellNumber, int areaNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            // `areaNumber` travels through the `fieldNumber` slot of `CreateMovie` and comes out
            // as the "A" segment in `CreateMovieFileName_Area`.
            return this.CreateMovie(wellNumber, areaNumber, zIndex, zImageType, setting, this.CreateMovieFileName_Area);
        }

        /// <summary>
        /// Create movie writer for plate.
        /// </summary>
        /// <param name="fieldNumber"></param>
        /// <param name="zIndex"></param>
        /// <param name="zImageType"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public IMovieWriter CreateMovie_MicroPlate(int fieldNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            int notUsedIndex = 0;
            // The plate movie name has no well segment, so 0 is passed for the well slot.
            return this.CreateMovie(notUsedIndex, fieldNumber, zIndex, zImageType, setting, this.CreateMovieFileName_MicroPlate);
        }

        /// <summary>
        /// Create movie writer for thumbnail.
        /// </summary>
        /// <param name="fieldNumber"></param>
        /// <param name="zIndex"></param>
        /// <param name="zImageType"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public IMovieWriter CreateMovie_Thumbnail(int fieldNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            int notUsedIndex = 0;
            // The thumbnail movie name uses neither well nor field, only Z and the time range.
            return this.CreateMovie(notUsedIndex, fieldNumber, zIndex, zImageType, setting, this.CreateMovieFileName_Thumbnail);
        }

        private IMovieWriter CreateMovie(
            int wellNumber,
            int fieldNumber,
            int zIndex,
            ZImageType zImageType,
            ImageExportSetting setting,
            Func<int, int, int, ZImageType, ImageExportSetting, string> createMovieFileNameDlg)
        {
            // Reads the HWND of the application's main window, so a main window must exist when
            // this is called.
            IntPtr w = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
            setting.WindowHandle = w;
            // The caller's `setting` object is changed here, after `WindowHandle` is set. The
            // generated path is stored in `FileName` before the setting is handed to
            // `MovieWriterMF`.
            setting.FileName = createMovieFileNameDlg(wellNumber, fieldNumber, zIndex, zImageType, setting);
            // The writer is built from the same `setting`, which now carries the handle and the
            // output path.
            return MovieWriterMF.CreateMovieWriter(setting);
        }

        private string CreateMovieFileName(int wellNumber, int fieldNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Unlike still images, Z comes before the time range. Well 2, field 5, slice 3,
                // time points 1 to 10, MP4 gives "Movie_W02F005Z003T001-010.mp4". The extension
                // comes from `movExtDic[setting.FileFormat]`.
                string fileName = "Movie_" +
                                  (wellNumber == 0 ? "" : "W" + wellNumber.ToString("00")) +
                                  "F" + fieldNumber.ToString("000") +
                                  GetZNameStr(zIndex, zImageType) +
                                  "T" + setting.StartTimePoint.ToString("000") +
                                  "-" + setting.EndTimePoint.ToString("000") +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  movExtDic[setting.FileFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateMovieFileName_Area(int wellNumber, int areaNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Area 7 in well 1 with Z type Slice, index 0, time points 0 to 20 in AVI gives
                // "AreaMovie_W01A07Z000T000-020.avi".
                string fileName = "AreaMovie_" +
                                  (wellNumber == 0 ? "" : "W" + wellNumber.ToString("00")) +
                                  "A" + areaNumber.ToString("00") +
                                  GetZNameStr(zIndex, zImageType) +
                                  "T" + setting.StartTimePoint.ToString("000") +
                                  "-" + setting.EndTimePoint.ToString("000") +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  movExtDic[setting.FileFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }


        private string CreateMovieFileName_MicroPlate(int wellNumber, int fieldNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Field 1, slice 4, time points 5 to 9 gives "PlateMovie_F001Z004T005-009" plus
                // the format extension.
                string fileName = "PlateMovie_" +
                                  "F" + fieldNumber.ToString("000") +
                                  GetZNameStr(zIndex, zImageType) +
                                  "T" + setting.StartTimePoint.ToString("000") +
                                  "-" + setting.EndTimePoint.ToString("000") +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  movExtDic[setting.FileFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string CreateMovieFileName_Thumbnail(int wellNumber, int fieldNumber, int zIndex, ZImageType zImageType, ImageExportSetting setting)
        {
            CreateOutputFolder(setting.OutputFolder);

            int fileIndex = 0;
            string fileNameFullPath;
            do
            {
                // Only the Z segment and the time range identify the file, so several thumbnail
                // exports with the same range fall back to the "(n)" suffix.
                string fileName = "Thumbnail_" +
                                  GetZNameStr(zIndex, zImageType) +
                                  "T" + setting.StartTimePoint.ToString("000") +
                                  "-" + setting.EndTimePoint.ToString("000") +
                                  (fileIndex > 0 ? fileIndex.ToString("(#)") : "") +
                                  movExtDic[setting.FileFormat];
                fileNameFullPath = System.IO.Path.Combine(setting.OutputFolder, fileName);
                fileIndex++;
            } while (System.IO.File.Exists(fileNameFullPath));

            return fileNameFullPath;
        }

        private string GetZNameStr(int zIndex, ZImageType zImageType)
        {
            // A slice uses its numeric index padded to three digits (index 12 gives "Z012"). Any
            // other `ZImageType` uses the enum member's name after "Z", and `zIndex` is ignored.
            if (zImageType == ZImageType.Slice)
            {
                return "Z" + zIndex.ToString("000");
            }
            else
            {
                return "Z" + zImageType.ToString();
            }
        }
        #endregion

        /// <summary>
        /// The dictionary of file format and extension.
        /// </summary>
        private System.Collections.Generic.Dictionary<EImageSavingFormat, string> extDic = new System.Collections.Generic.Dictionary<EImageSavingFormat, string>
        {
            { EImageSavingFormat.Png, ".png" },
            { EImageSavingFormat.Jpeg, ".jpg" },
        };

        /// <summary>
        /// The dictionary of image format encorder.
        /// </summary>
        private System.Collections.Generic.Dictionary<EImageSavingFormat, Type> encorderDic = new System.Collections.Generic.Dictionary<EImageSavingFormat, Type>
        {
            { EImageSavingFormat.Png, typeof(PngBitmapEncoder) },
            { EImageSavingFormat.Jpeg, typeof(JpegBitmapEncoder) },
        };

        /// <summary>
        /// The dictionary of file format and extension.
        /// </summary>
        private System.Collections.Generic.Dictionary<MovieFileFormat, string> movExtDic = new System.Collections.Generic.Dictionary<MovieFileFormat, string>
        {
            { MovieFileFormat.Avi, ".avi" },
            { MovieFileFormat.QuickTime, ".mov" },
            { MovieFileFormat.Wmv, ".wmv" },
            { MovieFileFormat.Mp4, ".mp4" },
        };
    }
}
