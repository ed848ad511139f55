/*
 * Builds summed Z-stack images for a list of measurement folders on a BackgroundWorker.
 * ExportAsync hands the folder list to bw_DoWork, which calls MakeSumImage once per folder,
 * records IO and access errors per folder and reports progress, and bw_RunWorkerCompleted then
 * passes a status string and the error list to Completed. MakeSumImage reads the folder's
 * ImagingResult.xml and MeasurementProtocol.xml, sets the dark handling on the shared
 * imageStackProjection, and calls MakeSumImageCommon for every T, well, F and C position to sum
 * the Z slices into one TIFF. When the loops finish, it marks ExistsSUM in OutputImageInfo.xml.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
    public class SumImageMaker
    {
        private Model.Models.FlatFieldCorrection flatFieldCorrection = new Model.Models.FlatFieldCorrection();
        private Model.Models.ImageStackProjection imageStackProjection = new Model.Models.ImageStackProjection();


        #region 変数
        public bool IsProcessing
        {
            // Mirrors the worker's IsBusy, so it is true from ExportAsync until the completion
            // handler has run.
            get { return Bw.IsBusy; }
        }


        public string ExperimentSource { get; set; }
        public string ExportingRoot { get; set; }

        #endregion


        #region 非同期実行のためのBW系
        private BackgroundWorker bw;
        /// <summary>
        /// Created on first use, so the three handlers are attached only once however many runs
        /// follow.
        /// </summary>
        private BackgroundWorker Bw
        {
            get
            {
                if (bw == null)
                {
                    bw = new BackgroundWorker
                    {
                        WorkerSupportsCancellation = true,
                        WorkerReportsProgress = true,
                    };
                    bw.DoWork += bw_DoWork;
                    bw.RunWorkerCompleted += bw_RunWorkerCompleted;
                    // The ReportProgress property is read when each event fires, so a delegate
                    // assigned after the worker exists still receives progress.
                    bw.ProgressChanged += (sender, arg) => ReportProgress(arg);
                }
                return bw;
            }
        }

        /// <summary>
        /// Defaults to a no-op so the completion handler can invoke it without a subscriber;
        /// assigning null would make that call throw.
        /// </summary>
        private Action<string, List<Tuple<string, Exception>>> completed = (s, ex) => { };
        public Action<string, List<Tuple<string, Exception>>> Completed
        {
            get { return completed; }
            set { completed = value; }
        }

        private Action<ProgressChangedEventArgs> reportProgress = p => { };
        public Action<ProgressChangedEventArgs> ReportProgress
        {
            get { return reportProgress; }
            set { reportProgress = value; }
        }

        /// <summary>
        /// Each entry is treated as a measurement folder path. RunWorkerAsync throws
        /// InvalidOperationException if a run is still busy.
        /// </summary>
        public void ExportAsync(List<string> sourceAndDestinations)
        {
            Bw.RunWorkerAsync(sourceAndDestinations);
        }

        public void CancelExport()
        {
            // Only sets CancellationPending; bw_DoWork copies it into e.Cancel after its loop,
            // which turns the final status into Cancelled.
            Bw.CancelAsync();
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This handler runs on the thread that started the worker when that thread has a
            // synchronization context, such as the WPF UI thread, which is why it can touch the
            // main window.
            System.Windows.Application.Current.MainWindow.Cursor = Cursors.Arrow;
            /* 別スレッドで行っている処理が終了したときに呼ばれる */

            List<Tuple<string, Exception>> errors = new List<Tuple<string, Exception>>();
            // A cancelled run reports an empty error list, and e.Result is never read here because
            // reading it after cancellation throws.
            if (e.Cancelled == true)
            {
                /* エクスポートしない場合はキャンセル */
                Completed("Cancelled", errors);
                return;
            }

            // An exception other than the two caught per folder ends the whole run and arrives
            // here as one entry with a null folder.
            if (e.Error != null)
            {
                errors.Add(new Tuple<string, Exception>(null, e.Error));
                Completed("Completed", errors);
                return;
            }

            // On a normal finish this is the list built by bw_DoWork; any other result type is
            // passed on as null.
            errors = (e.Result is List<Tuple<string, Exception>>) ? (List<Tuple<string, Exception>>)e.Result : null;
            Completed("Completed", errors);
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // If the argument is not a List<string>, this is null and the foreach throws, which
            // reaches the completion handler through e.Error.
            List<string> sourceDirNames = e.Argument as List<string>;
            Func<bool> cancellationPending = () => Bw.CancellationPending;
            List<Tuple<string, Exception>> errors = new List<Tuple<string, Exception>>();
            int count = 0;
            foreach (string sourceDirName in sourceDirNames)
            {
                Provider.Current.WriteLog(new OperationLog { Information = "Making sum image [" + sourceDirName + "]" });
                try
                {
                    MakeSumImage(sourceDirName, cancellationPending);
                }
                catch (IOException ex)
                {
                    errors.Add(new Tuple<string, Exception>(sourceDirName, ex));
                    Provider.Current.WriteLog(new HandledException { InnerException = ex, Information = ex.ToString() });
                }
                catch (UnauthorizedAccessException ex)
                {
                    errors.Add(new Tuple<string, Exception>(sourceDirName, ex));
                    Provider.Current.WriteLog(new HandledException { InnerException = ex, Information = ex.ToString() });
                }

                count++;
                // Multiplying before dividing keeps the integer percentage usable: with 3 folders,
                // the second reports 2*100/3 = 66, and the count goes along as user state.
                Bw.ReportProgress(count * 100 / sourceDirNames.Count, count.ToString());
            }
            e.Cancel = Bw.CancellationPending;
            e.Result = errors;
        }
        #endregion



        private void MakeSumImage(string sourceDirName, Func<bool> CancellationPending)
        {
            string imgResultFileName = Path.Combine(sourceDirName, "ImagingResult.xml");
            string mesFileName = Path.Combine(sourceDirName, "MeasurementProtocol.xml");
            ImagingResult imgResult = ImagingResult.Load(imgResultFileName);
            MeasurementProtocol mes = MeasurementProtocol.Load(mesFileName, null);

            DimensionsInfo dimensions = imgResult.ImageDataInfo.DimensionsInfo;

            bool isFlatFieldCalibration = imgResult.ImageDataInfo.IsFlatFieldCalibration;

            // Maps channel number to its offset. A duplicate channel makes Add throw, and a null
            // offset makes the cast throw.
            Dictionary<int, int> darkDic = new Dictionary<int, int>();
            foreach (var calibrationResult in imgResult.CalibrationInfoList)
            {
                darkDic.Add(calibrationResult.Ch, (int)calibrationResult.BaseIntensityOffset);
            }

            Dictionary<int, YCVImage> flatDic = new Dictionary<int, YCVImage>();
            // Without flat-field calibration, each channel with a nonzero offset gets a dark image
            // from flatFieldCorrection instead of a scalar offset.
            if (isFlatFieldCalibration == false)
            {
                flatFieldCorrection.ResetCache();
                foreach (var chCalibInfo in imgResult.CalibrationInfoList)
                {
                    if (darkDic[chCalibInfo.Ch] == 0)
                    { continue; }

                    // Single throws unless the protocol has exactly one channel with this number.
                    Channel ch = mes.ImagingProtocol.ChannelList.Single(c => chCalibInfo.Ch == c.Number);

                    // Counts as stitched only when stitching and writing of the stitched image are
                    // both enabled.
                    bool isStitch = imgResult.CameraApertureResults.StitchParameter.IsStitchEnabled
                        && imgResult.CameraApertureResults.StitchParameter.IsWritingStitchedImageEnabled;

                    YCVImage flatImage = flatFieldCorrection.UpdateDarkImage(ch, false, isStitch);
                    flatDic.Add(chCalibInfo.Ch, flatImage);
                    flatFieldCorrection.ResetCache();
                }
            }

            List<Well> wells = mes.ImagingProtocol.Wells.Where(w => w.IsEnabled).ToList();

            DirectoryInfo sourceDir = new DirectoryInfo(sourceDirName);

            EFolderDividingMethod folderDividingMethod = imgResult.ImageDataInfo.FolderDividingMethod;

            TiffCompressOption compressOption = imgResult.ImageDataInfo.ImageCompressParameter.GetTiffCompressOption();

            // Uses the first calibration entry only, defaulting to 100 when its offset is null; an
            // empty list throws here.
            int minBaseIntensityOffset = (imgResult.CalibrationInfoList[0].BaseIntensityOffset.HasValue == false) ? 100 :
            (int)imgResult.CalibrationInfoList[0].BaseIntensityOffset;

            for (int t = dimensions.T.Min; t <= dimensions.T.Max; t++)
            {
                for (int w = dimensions.W.Min; w <= dimensions.W.Max; w++)
                {
                    // W is a 1-based index into the enabled wells only, so W range 1..3 uses the
                    // first three enabled wells; a W beyond that count throws.
                    Well wellInfo = wells[w - 1];
                    for (int f = dimensions.F.Min; f <= dimensions.F.Max; f++)
                    {
                        for (int c = dimensions.C.Min; c <= dimensions.C.Max; c++)
                        {
                            // imageStackProjection is a shared field, so its dark settings are
                            // reset before every channel's call rather than carried over from the
                            // previous one.
                            if (isFlatFieldCalibration == true)
                            {
                                imageStackProjection.DarkImage = null;
                                // With flat-field calibration there is no dark image, only the
                                // channel's scalar offset; a channel missing from the calibration
                                // list throws KeyNotFoundException.
                                imageStackProjection.DarkOffsetValue = darkDic[c];
                            }
                            else
                            {
                                YCVImage flatImage;
                                imageStackProjection.DarkImage = flatDic.TryGetValue(c, out flatImage) ? flatImage : null;
                                // A channel with a zero offset has no dark image and subtracts nothing.
                                imageStackProjection.DarkOffsetValue = 0;
                            }
                            // Only Z.Max is passed; MakeSumImageCommon always reads slices 1
                            // through that value.
                            MakeSumImageCommon(sourceDirName, folderDividingMethod, minBaseIntensityOffset, t, wellInfo, f, c, dimensions.Z.Max, isFlatFieldCalibration, compressOption);
                        }
                    }
                }
            }

            string outputImageInfoFileName = Path.Combine(sourceDirName, "OutputImageInfo.xml");
            // An existing OutputImageInfo.xml keeps its other content. Otherwise a new one is
            // built from the protocol, and either way it is only written after every sum image
            // succeeded.
            if (File.Exists(outputImageInfoFileName) == true)
            {
                OutputImageInfo outputImageInfo = OutputImageInfo.Load(outputImageInfoFileName);
                outputImageInfo.ImageFileInfo.ExistsSUM = true;
                outputImageInfo.Save(outputImageInfoFileName);
            }
            else
            {
                OutputImageInfo outputImageInfo = mes.ImagingProtocol.GetOutputImageInfo();
                outputImageInfo.ImageFileInfo.ExistsSUM = true;
                outputImageInfo.Save(outputImageInfoFileName);
            }
        }

        private void MakeSumImageCommon(string sourceDirName, EFolderDividingMethod folderDividingMethod, int dark, int t, Well well, int f, int c, int zMax, bool isFlatFieldCorrection, System.Windows.Media.Imaging.TiffCompressOption tiffCompressOption)
        {
            // The sum image uses z = 0, a virtual folder and the stitched name, while the slices
            // below use real folders.
            bool isVirtual = true;
            bool isBackToOriginalFolder = false;
            bool isStitched = true;
            int z = 0;

            List<string> zFileNames = new List<string>();
            List<YCVImage> zImages = new List<YCVImage>();

            string sumFileNameFullPath = null;

            #region Sumファイル名取得
            string fileName = ImageUtility.CreateCVFileName(
                well.Number, f, t, z, c, isBackToOriginalFolder, isStitched);
            string folderName = ImageUtility.CreateCVFolderName(
                well.Number, f, t, z, c, isVirtual, folderDividingMethod);
            #endregion
            if (Directory.Exists(Path.Combine(sourceDirName, folderName)) == false)
            {
                Directory.CreateDirectory(Path.Combine(sourceDirName, folderName));
            }
            sumFileNameFullPath = Path.Combine(sourceDirName, folderName, fileName);
            // An existing sum file is kept, so a rerun only produces the missing positions.
            if (File.Exists(sumFileNameFullPath) == true)
            {
                return;
            }
            #region Zファイル
            for (int zTemp = 1; zTemp <= zMax; zTemp++)
            {
                string zFileName = ImageUtility.CreateCVFileName(
                    well.Number, f, t, zTemp, c, false, true);
                string zFolderName = ImageUtility.CreateCVFolderName(
                    well.Number, f, t, zTemp, c, false, folderDividingMethod);

                string z_FileNameFullPath = Path.Combine(sourceDirName, zFolderName, zFileName);
                zFileNames.Add(z_FileNameFullPath);
                zImages.Add(YCVImageLoader.LoadFromTiffFileOrg(z_FileNameFullPath));
            }
            #endregion

            // A zMax below 1 loads nothing, and the position is skipped without writing a file.
            if (zImages.Count == 0 || zImages.Count != zFileNames.Count)
            {
                return;
            }

            // Cleared first because the projection object is reused for every position.
            imageStackProjection.Clear();
            foreach (var img in zImages)
            {
                imageStackProjection.Add(img);
            }

            // Summed with whatever DarkImage and DarkOffsetValue MakeSumImage set for this
            // channel.
            YCVImage sumImage = imageStackProjection.SumImage;

            // The output path travels on the image description rather than as an argument to
            // SaveTiffImage.
            sumImage.Description.FileNameFullPath = sumFileNameFullPath;
            ImageDatabase.SaveTiffImage(sumImage, tiffCompressOption);
            // Cleared again so the loaded slices are not held until the next position.
            imageStackProjection.Clear();
        }



        /// <summary>
        /// SumImage化が可能か判定
        /// </summary>
        /// <param name="mes"></param>
        /// <param name="imgResult"></param>
        /// <returns></returns>
        public bool CanMakeSumImage(MeasurementProtocol mes, ImagingResult imgResult)
        {
            // An ordinal string match, so only the exact text "1.0" passes; the protocol argument
            // is not examined.
            if (imgResult.FileInformation.Version != "1.0")
            {
                return false;
            }


            return true;
        }
    }


}
