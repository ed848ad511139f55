/*
 * Exports measurement folders to new destination folders on a BackgroundWorker. It copies setting
 * files, images, analyses, maps and calibration data, and can merge each area's fields into one
 * montage image per area or join several measurements into one time lapse. ExportAsync stores the
 * option and derives the stitch and channel state in Init, then starts the worker. bw_DoWork takes
 * each MeasurementExportInfo through CopySettingFileBase, CopySettingFileForTile, MakeCopyOrTile
 * (which branches to MakeTile or MakeFile and their Common helpers), CopyAnalysis, CopyMap and
 * finally WriteOME. Every image written adds an ImageCursor to the shared imageCursorList:
 * CopySettingFileBase clears it, and WriteOME turns it into ImageIndex.xml. The Can... methods are
 * precondition checks that return false with a message when the selected measurements don't suit a
 * tile, stitch or time-lapse export.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using XmlNode = System.Xml.XmlNode;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
    /// <summary>
    /// Holds per-export state on the instance (Option, the stitch fields, the cursor list and the
    /// worker), so one instance runs one export at a time; RunWorkerAsync throws if the worker is
    /// still busy, which IsProcessing reports.
    /// </summary>
    public class MeasurementCustomExporter
    {
        /// <summary>
        /// Loads the protocol, imaging result, analysis result and context of a measurement folder.
        /// WriteOME calls it with a null analysis folder before building the OME metadata, so a
        /// handler must be assigned before any export that reaches WriteOME.
        /// </summary>
        public delegate void ReadMeasurementContextDelegate(
            Measurement measurement,
            string measurementFolderPath,
            string analysisFolder,
            out MeasurementProtocol protocol,
            out ImagingResult imagingResult,
            out AnalysisResult analysisResult,
            out MeasurementContext measurementContext);

        /// <summary>
        /// Get the measurement context. 
        /// </summary>
        public ReadMeasurementContextDelegate ReadMeasurementContext;

        /// <summary>
        /// Created on first use by the Bw property, so its DoWork, RunWorkerCompleted and
        /// ProgressChanged handlers are attached exactly once.
        /// </summary>
        BackgroundWorker bw;

        /// <summary>
        /// Gets a value indicating whether export process is processing or not.
        /// </summary>
        public bool IsProcessing { get { return Bw.IsBusy; } }

        /// <summary>
        /// Gets the background worker.
        /// </summary>
        private BackgroundWorker Bw
        {
            get
            {
                if (bw == null)
                {
                    // Both flags are needed: bw_DoWork polls CancellationPending throughout the
                    // run and calls ReportProgress after each measurement, and BackgroundWorker
                    // throws on either call when the matching flag is off.
                    bw = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
                    bw.DoWork += bw_DoWork;
                    bw.RunWorkerCompleted += bw_RunWorkerCompleted;
                    // The lambda reads the ReportProgress property on each event rather than
                    // capturing its value once, so a handler assigned after the worker was created
                    // still receives progress.
                    bw.ProgressChanged +=
                        (sender, arg) =>
                        {
                            ReportProgress(arg);
                        };
                }

                return bw;
            }
        }

        /// <summary>
        /// Gets or sets the setting provider.
        /// </summary>
        public SettingProvider SettingProvider { get; set; }

        /// <summary>
        /// Gets or sets the specified option.
        /// </summary>
        private MeasurementCustomExportSettingViewModel Option { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether image is stitched.
        /// </summary>
        private bool IsStich { get; set; }

        /// <summary>
        /// Gets or sets the imaging channel.
        /// </summary>
        private int ChannelNumber { get; set; }

        /// <summary>
        /// Gets or sets the stich parameter pixel.
        /// </summary>
        private int StichParameterPixel { get { return stichParameterPixel; } set { stichParameterPixel = value; } }

        /// <summary>
        /// Gets or sets the target image of TILE image.
        /// </summary>
        private TargetImageOfXYTille TargetImageOfXYTille { get; set; }

        /// <summary>
        /// Cursors for every image written since CopySettingFileBase last cleared the list.
        /// MakeImageCoursor appends to it and WriteOME turns it into ImageIndex.xml. In time-lapse
        /// mode it is cleared only once, so it collects the images of all measurements.
        /// </summary>
        List<ImageCursor> imageCursorList = new List<ImageCursor>();
        /// <summary>
        /// Reused by every WriteOME call; each call deletes any existing ImageIndex.xml first, so
        /// Open always starts a new index.
        /// </summary>
        ImageIndex imageIndex = new ImageIndex();
        MeasurementResultMaker measurementResultMaker = new MeasurementResultMaker();
        /// <summary>
        /// Builds the montages. In stitch mode MakeTile passes the empty shift lists to
        /// CalcMontageImage before later MakeMontageImage calls reuse them; without stitching the
        /// lists are pre-filled with one zero per field.
        /// </summary>
        TileMaker tileMaker = new TileMaker();

        /// <summary>
        /// The 50 only applies until the first export; Init overwrites it every time, with the
        /// option's value when stitching and 0 otherwise.
        /// </summary>
        int stichParameterPixel = 50;

        /// <summary>
        /// Gets or sets the completed Action of the convert.
        /// </summary>
        Action<string, List<Tuple<string, Exception>>> completed = (s, ex) => { };
        /// <summary>
        /// Called once per finished run with "Cancelled" or "Completed" and the (destination,
        /// exception) list. It starts as a no-op, so the worker can call it even if no handler was
        /// assigned.
        /// </summary>
        public Action<string, List<Tuple<string, Exception>>> Completed { get { return completed; } set { completed = value; } }

        /// <summary>
        /// Gets or sets the converted action.
        /// </summary>
        Action<ProgressChangedEventArgs> reportProgress = (p) => { };
        /// <summary>
        /// Receives each ProgressChanged event. UserState carries the processed count as a string
        /// and ProgressPercentage carries the percentage computed in bw_DoWork.
        /// </summary>
        public Action<ProgressChangedEventArgs> ReportProgress { get { return reportProgress; } set { reportProgress = value; } }

        /// <summary>
        /// Needs Option to be set first. Stitching counts only when the option both allows and
        /// selects it: IsEnabledStich true with IsStich false gives IsStich false, and
        /// StichParameterPixel 0 is then what the tile maker receives.
        /// </summary>
        private void Init()
        {
            IsStich = Option.IsEnabledStich && Option.IsStich;
            StichParameterPixel = IsStich ? Option.StichPixelParameter : 0;
            TargetImageOfXYTille = Option.TargetImageOfXYTille;
            ChannelNumber = Option.SelectedChannelNumber;
        }

        /// <summary>
        /// Exports with worker thread.
        /// </summary>
        /// <param name="sourceAndDestinations">Source and destination folder information of the measurements.</param>
        /// <param name="option">Export setting.</param>
        public void ExportAsync(List<MeasurementExportInfo> sourceAndDestinations, MeasurementCustomExportSettingViewModel option)
        {
            // Option and the fields that Init derives from it are set on the calling thread before
            // the worker starts, so bw_DoWork and every helper read them from the instance instead
            // of taking parameters.
            this.Option = option;
            Init();

            // Throws InvalidOperationException if a previous export is still running; the list
            // arrives in bw_DoWork as e.Argument.
            Bw.RunWorkerAsync(sourceAndDestinations);
        }

        /// <summary>
        /// Cancels the running export.
        /// </summary>
        public void CancelExport()
        {
            // Only sets the request flag. The run stops at its next check: between measurements,
            // per area, slice, channel or field while writing images, per analysis folder, and per
            // file in CopyDirectory. A file already being written still completes.
            Bw.CancelAsync();
        }

        /// <summary>
        /// Handles the completion of the export.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Runs on the thread that started the worker. It resets the cursor of
            // Application.Current.MainWindow, which therefore must exist when the export ends.
            Application.Current.MainWindow.Cursor = Cursors.Arrow;
            List<Tuple<string, Exception>> list = new List<Tuple<string, Exception>>(); ;

            // Cancelled mirrors the e.Cancel that bw_DoWork sets in its finally block. Reading
            // e.Result on a cancelled run throws, so this branch returns first and reports an
            // empty list, which drops any errors gathered before the cancel.
            if (e.Cancelled)
            {
                // Cancell
                Completed("Cancelled", list);

                return;
            }

            // Result is the exceptionList from bw_DoWork. When bw_DoWork returned early for a null
            // or empty argument, Result was never set and Completed receives null rather than an
            // empty list.
            list = (e.Result is List<Tuple<string, Exception>>) ? e.Result as List<Tuple<string, Exception>> : null;

            this.Completed("Completed", list);
        }

        /// <summary>
        /// Executes custom export.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            List<MeasurementExportInfo> sourceAndDestinations =
                e.Argument as List<MeasurementExportInfo>;

            // This return happens before the try, so the finally never runs: e.Cancel and e.Result
            // stay at their defaults.
            if (sourceAndDestinations == null || sourceAndDestinations.Count == 0)
            {
                return;
            }
            // Wraps the worker flag in a function so the helpers, including the static
            // CopyDirectory, can poll cancellation without needing the worker itself.
            Func<bool> CancellationPending = () => Bw.CancellationPending;
            List<Tuple<string, Exception>> exceptionList = new List<Tuple<string, Exception>>();
            try
            {
                int processedCount = 0;

                // In time-lapse mode the setting files come only from the first entry and are
                // copied once before the loop. Per-measurement metadata writing is replaced by a
                // single WriteOME on the first destination after the loop.
                if (Option.IsTimelapsConvert)
                {
                    //Copy to settings file for time lapse
                    this.CopySettingFileBase(sourceAndDestinations.First(), CancellationPending);
                    if (Option.IsTile)
                    {
                        this.CopySettingFileForTile(sourceAndDestinations.First());
                    }
                    // Must follow the two calls above. It reloads the ImagingResult.xml that they
                    // wrote into the first destination and extends its time range to cover the
                    // last measurement.
                    CopySettingFileForTimlapse(sourceAndDestinations);
                }
                
                foreach (MeasurementExportInfo info in sourceAndDestinations)
                {
                    Provider.Current.WriteLog(new OperationLog() 
                    { Information = "Converting tile Image [" + info.Source + "] >>> [" + info.Destination + "]" });

                    try
                    {
                        // Returning here leaves the outer try, so the finally below still runs and
                        // records e.Cancel and the errors collected so far; no progress is
                        // reported for this entry.
                        if (CancellationPending()) return;
                        if (!Option.IsTimelapsConvert)
                        {
                            // Copy to settings file
                            this.CopySettingFileBase(info, CancellationPending);
                            if (Option.IsTile)
                            {
                                this.CopySettingFileForTile(info);
                            }
                        }
                        // Copy original image and Make tiling image
                        this.MakeCopyOrTile(info, CancellationPending);

                        //TimeLapseであるA3ではAnalysisとMapのコピーを行わない。
                        if (!Option.IsTimelapsConvert && !Option.IsTile)
                        {
                            // Copy Analysis
                            this.CopyAnalysis(info, CancellationPending);

                            // Copy Map
                            this.CopyMap(info, CancellationPending);
                        }

                        // Must run last for the measurement. WriteOME reads the folder just
                        // written and the cursors collected since CopySettingFileBase cleared the
                        // list.
                        if (!Option.IsTimelapsConvert)
                        {
                            this.WriteOME(info.Destination, Option);
                        }
                    }
                    catch (System.IO.IOException ioExcep)
                    {
                        // A failure is recorded against its destination and logged, then the loop
                        // moves on to the next measurement. The UnauthorizedAccessException and
                        // general handlers below do the same thing.
                        exceptionList.Add(new Tuple<string, Exception>(info.Destination, ioExcep));
                        Provider.Current.WriteLog(new HandledException() { InnerException = ioExcep, Information = ioExcep.ToString() });
                    }
                    catch (System.UnauthorizedAccessException unauthorizedExcep)
                    {
                        exceptionList.Add(new Tuple<string, Exception>(info.Destination, unauthorizedExcep));
                        Provider.Current.WriteLog(new HandledException() { InnerException = unauthorizedExcep, Information = unauthorizedExcep.ToString() });
                    }
                    catch (Exception excep)
                    {
                        exceptionList.Add(new Tuple<string, Exception>(info.Destination, excep));
                        Provider.Current.WriteLog(new HandledException() { InnerException = excep, Information = excep.ToString() });
                    }
                    processedCount++;
                    // The percentage counts failed entries too and uses integer division: the 2nd
                    // of 3 entries gives 2 * 100 / 3 = 66, and the last entry always gives 100.
                    Bw.ReportProgress(processedCount * 100 / sourceAndDestinations.Count, processedCount.ToString());
                }
                // Skipped when a cancel made the loop return. Otherwise the single OME set on the
                // first destination covers every cursor collected across all measurements, because
                // CopySettingFileBase cleared the list only once.
                if (Option.IsTimelapsConvert)
                {
                    WriteOME(sourceAndDestinations.First().Destination, Option);//Timelapse用にメタデータを作成しなおす
                }
            }
            catch (Exception excep)
            {
                // Failures outside the per-measurement try, such as in the time-lapse setting copy
                // or the final WriteOME, are attributed to the first destination.
                exceptionList.Add(new Tuple<string, Exception>(sourceAndDestinations.First().Destination, excep));
                Provider.Current.WriteLog(new HandledException() { InnerException = excep, Information = excep.ToString() });
            }
            finally
            {
                // Taking the flag at the very end means a cancel requested after the last item
                // still makes RunWorkerCompleted report Cancelled.
                e.Cancel = Bw.CancellationPending;
                e.Result = exceptionList;

                // Dispatcher.FromThread returns null unless code on this worker thread created a
                // dispatcher. Only in that case is it shut down, before the thread goes back to
                // the pool.
                Dispatcher dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
                if (dispatcher != null && !dispatcher.HasShutdownStarted)
                {
                    dispatcher.InvokeShutdown();
                }
            }
        }

        /// <summary>
        /// Copies the setting file for time lapse.
        /// </summary>
        /// <param name="mesInfoList">The information list.</param>
        private void CopySettingFileForTimlapse(List<MeasurementExportInfo> mesInfoList)
        {
            // Requires a non-empty list and an ImagingResult.xml already written in the first
            // destination. Only the last entry's time range and end time are used; T.Min and the
            // begin time stay those of the first.
            var first = mesInfoList.First();
            var last = mesInfoList.Last();
            var imgRes = ImagingResult.Load(System.IO.Path.Combine(first.Destination, "ImagingResult.xml"));
            // Example: a last measurement with StartTIndex 21 and T.Max 10 ends the merged series
            // at 21 + 10 - 1 = 30.
            var lastTimePoint = (last.StartTIndex) + last.MeasurementFiles.ImagingResult.ImageDataInfo.DimensionsInfo.T.Max - 1;
            // T.Max, LastTimePoint and TotalTimePoint all take the same merged end index.
            imgRes.ImageDataInfo.DimensionsInfo.T.Max = lastTimePoint;
            imgRes.ImageDataInfo.LastTimePoint = lastTimePoint;
            imgRes.ImageDataInfo.TotalTimePoint = lastTimePoint;
            // The compression setting from the export option replaces the one that was stored in
            // the file.
            imgRes.ImageDataInfo.ImageCompressParameter = Option.ImageCompressParameter.Clone() as ImageCompressParameter;
            imgRes.ResultInfo.EndTime = last.MeasurementFiles.ImagingResult.ResultInfo.EndTime;
            imgRes.Save(System.IO.Path.Combine(first.Destination, "ImagingResult.xml"));
        }

        /// <summary>
        /// Copies the setting file for tile.
        /// </summary>
        /// <param name="info">The information.</param>
        private void CopySettingFileForTile(MeasurementExportInfo info)
        {
            // Rewrites the setting files so the destination describes each area as one large
            // image. Stitching is switched off, pixel sizes are multiplied by the field grid,
            // fields collapse to one centred field per area, and each camera gets a generated
            // camera file. Setting files are read from the source and saved over the destination
            // copies.
            string sourceDirName = info.Source;
            string destDirName = info.Destination;

            // Set source file path
            var imgResPath = System.IO.Path.Combine(sourceDirName, "ImagingResult.xml");
            var mesProPath = System.IO.Path.Combine(sourceDirName, "MeasurementProtocol.xml");
            var EquPath = System.IO.Path.Combine(sourceDirName, "EquipmentConfiguration.xml");
            var outImgInfoPath = System.IO.Path.Combine(sourceDirName, "OutputImageInfo.xml");

            //Convert setting file
            var imgRes = ImagingResult.Load(imgResPath);
            OutputImageInfo outImgInfo = null;
            // OutputImageInfo.xml is optional in the source; when it is absent, every later step
            // for it is skipped.
            if (System.IO.File.Exists(outImgInfoPath))
            {
                outImgInfo = OutputImageInfo.Load(outImgInfoPath);
            }

            var mesProt = MeasurementProtocol.Load(mesProPath);
            // The object returned by ProtocolUpdater.Execution is the one edited and saved below.
            mesProt = ProtocolUpdater.Execution(mesProt);

            var std = EquipmentConfiguration.Load(EquPath);
            List<string> settingsFileNames = new List<string>();
            settingsFileNames.Add("ImagingResult.xml");
            settingsFileNames.Add("MeasurementProtocol.xml");
            settingsFileNames.Add("EquipmentConfiguration.xml");
            if (outImgInfo != null)
            {
                settingsFileNames.Add("OutputImageInfo.xml");
            }

            Area area = null;
            // The grid shape comes from one area only: the first area of the first enabled well,
            // or the first shared area. First throws InvalidOperationException if no well is
            // enabled. The tile precondition checks are what require every area to share a field
            // layout.
            if (!mesProt.ImagingProtocol.Wells.UsesSameSettingParWell)
            {
                area = mesProt.ImagingProtocol.Wells.First(w => w.IsEnabled).Areas[0];
            }
            else
            {
                area = mesProt.ImagingProtocol.Wells.SameSetting.Areas[0];
            }

            int y = 0;
            int x = 0;

            // Fills y and x by reference; the code below uses them as the row and column counts of
            // the field grid.
            area.CalcAreaRowColIndex(ref y, ref x);

            // Example: 2048 x 2048 apertures in a grid of 3 columns and 2 rows give a 6144 x 4096
            // montage. Only the first aperture's size is used, and every aperture is then set to
            // the result.
            int w_px = imgRes.CameraApertureResults[0].ApertureHorizontalPixels * x;
            int h_px = imgRes.CameraApertureResults[0].ApertureVerticalPixels * y;

            // The images written by this export are already merged, so stitching and
            // stitched-image writing are turned off in the result.
            imgRes.CameraApertureResults.StitchParameter.IsStitchEnabled = false;
            imgRes.CameraApertureResults.StitchParameter.IsWritingStitchedImageEnabled = false;

            foreach (var ap in imgRes.CameraApertureResults)
            {
                ap.ApertureHorizontalPixels = w_px;
                ap.HorizontalPixels = w_px;
                ap.ApertureVerticalPixels = h_px;
                ap.VerticalPixels = h_px;
            }

            int chStitch_Width = (int)imgRes.ChannelInfoList[0].StitchROIWidth;//この値は切り抜かれた画像の横ピクセル数
            int chStitch_Height = (int)imgRes.ChannelInfoList[0].StitchROIHeight;//この値は切り抜かれた画像の縦ピクセル数

            int st_w = chStitch_Width * x;//この値はチャンネルのシェーディング補正後の画像の横ピクセル数
            int st_h = chStitch_Height * y;//この値はチャンネルのシェーディング補正後の画像の縦ピクセル数

            // Every channel gets the montage size of channel 0's stitch ROI, with its ROI reset to
            // the whole image from 0,0. Example: a 1900 x 1900 ROI in a 3 x 2 grid becomes 5700 x
            // 3800.
            foreach (var imgresChs in imgRes.ChannelInfoList)
            {
                imgresChs.PixelWidth = st_w;
                imgresChs.PixelHeight = st_h;
                imgresChs.StitchROITopLeftX = 0;
                imgresChs.StitchROITopLeftY = 0;
                imgresChs.StitchROIWidth = st_w;
                imgresChs.StitchROIHeight = st_h;
            }
            foreach (var caminfo in std.CameraPortInfos)
            {
                //Dummy Camera.xmlの生成
                var camIni = System.IO.Path.Combine(destDirName, caminfo.CameraParameter.Camera.CamIniFileRelativePath);

                ImageLib.ICaptureDevice.CameraParameter measCamPar = null;
                ImageLib.ICaptureDevice.CameraConnectionInfo camConInfo = null;

                // Both First calls throw InvalidOperationException if neither file has a channel
                // for this camera number.
                var imgChInfo = imgRes.ChannelInfoList.Where(ch => ch.CameraNumber == caminfo.Number).First();
                Channel mesChInfo = mesProt.ImagingProtocol.ChannelList.Where(ch => ch.CameraSetting.Number == caminfo.Number).First();
                decimal magnification = mesProt.ImagingProtocol.ObjectiveList[(int)mesChInfo.ObjectiveIndex].Magnification;

                // The camera file is loaded from the destination, not the source, so it must
                // already be there. bw_DoWork always runs CopySettingFileBase before this method.
                ImageLib.ICaptureDevice.CameraBaseParameter BaseParameter = ImageLib.ICaptureDevice.CameraBaseParameter.Load(camIni);
                BaseParameter.CameraBaseSpecification.EffectiveHorizontalPixels_pixel = w_px;
                BaseParameter.CameraBaseSpecification.EffectiveVerticalPixels_pixel = h_px;
                // The cell size is derived from the channel's image pixel size, dividing first and
                // then multiplying: 0.325 um with binning 2 at 20x gives 0.325 / 2 * 20 = 3.25 um.
                BaseParameter.CameraBaseSpecification.HorizonalCellSize_um = imgChInfo.HorizontalPixelSize / mesChInfo.CameraSetting.Binning * magnification;
                BaseParameter.CameraBaseSpecification.VerticalCellSize_um = imgChInfo.VerticalPixelSize / mesChInfo.CameraSetting.Binning * magnification;

                // Writes TiledCamera.xml into the destination and fills the ref values with the
                // new camera parameter and connection info. These replace this camera's entries,
                // and the protocol channels and calibration entries below are pointed at them.
                CameraAssignManager.WriteDummyCameraParameter(destDirName, "TiledCamera.xml", BaseParameter, caminfo.Number, ref measCamPar, ref camConInfo);
                caminfo.CameraParameter = measCamPar;
                caminfo.CameraConnectionInfo = camConInfo;
                foreach (var ch in mesProt.ImagingProtocol.ChannelList)
                {
                    if (ch.CameraSetting.Number == caminfo.Number)
                    {
                        ch.CameraSetting.CameraConnectionInfo = caminfo.CameraConnectionInfo;
                    }
                }
                // A calibration entry is re-keyed when its stored key parses to the same port as
                // this camera's new connection.
                foreach (var calinfo in imgRes.CalibrationInfoList)
                {
                    if (ImageLib.ICaptureDevice.CameraConnectionInfo.Parse(calinfo.CameraPrameterKey).Port == caminfo.CameraConnectionInfo.Port)
                        calinfo.CameraPrameterKey = caminfo.CameraParameterKey;
                }
                // Deleted only after its values were loaded into BaseParameter above. A second
                // camera that shares the same relative path would then find no file to load.
                if (File.Exists(camIni))
                    File.Delete(camIni);
            }

            #region ImagingResult.xml

            // The three flags record what this export writes, not what the source holds.
            imgRes.ImageFileInfo.ExistsSlice = Option.IsSlices;
            imgRes.ImageFileInfo.ExistsMIP = Option.IsMIP;
            imgRes.ImageFileInfo.ExistsSUM = Option.IsSUM;
            if (imgRes.ImageDataInfo.FolderDividingMethod == EFolderDividingMethod.None && Option.IsTile)
            {
                imgRes.ImageDataInfo.FolderDividingMethod = EFolderDividingMethod.Serial;
            }

            // After tiling, each area is one image numbered by area, so the field range takes the
            // area range: 4 areas give F 1..4. EnableArea is cleared.
            imgRes.ImageDataInfo.EnableArea = null;
            imgRes.ImageDataInfo.DimensionsInfo.F.Min = imgRes.ImageDataInfo.DimensionsInfo.A.Min;
            imgRes.ImageDataInfo.DimensionsInfo.F.Max = imgRes.ImageDataInfo.DimensionsInfo.A.Max;
            #endregion

            #region OutputImageInfo.xml
            if (outImgInfo != null)
            {
                outImgInfo.ImageFileInfo.ExistsSlice = Option.IsSlices;
                outImgInfo.ImageFileInfo.ExistsMIP = Option.IsMIP;
                outImgInfo.ImageFileInfo.ExistsSUM = Option.IsSUM;
            }
            #endregion
            #region MeasurementProtocol.xml

            // The same stitch switches are turned off in the protocol as in the imaging result
            // above.
            mesProt.ImagingProtocol.Wells.StitchParameter.IsStitchEnabled = false;
            mesProt.ImagingProtocol.Wells.StitchParameter.IsWritingStitchedImageEnabled = false;

            if (mesProt.ImagingProtocol.Wells.UsesSameSettingParWell)
            {
                foreach (var oneArea in mesProt.ImagingProtocol.Wells.SameSetting.Areas)
                {
                    var firstField = oneArea.Fields[0];
                    // Each area collapses to one field at the midpoint of its first and last grid
                    // fields. The last is index x * y - 1, which is 5 in a 3 x 2 grid. First at
                    // (0, 0) and last at (1200, 800) give (600, 400).
                    var lastField = oneArea.Fields[(x * y) - 1];
                    oneArea.Fields.Clear();
                    oneArea.Fields.Add(new Field() { X = (firstField.X + lastField.X) / (decimal)2.0, Y = (firstField.Y + lastField.Y) / (decimal)2.0 });
                }
            }
            else
            {
                // The same collapse applies to every area of every enabled well; disabled wells
                // keep their fields.
                foreach (var enableWell in mesProt.ImagingProtocol.Wells.Where(w => w.IsEnabled).ToList())
                {
                    foreach (var oneArea in enableWell.Areas)
                    {
                        var firstField = oneArea.Fields[0];
                        var lastField = oneArea.Fields[(x * y) - 1];
                        oneArea.Fields.Clear();
                        oneArea.Fields.Add(new Field() { X = (firstField.X + lastField.X) / (decimal)2.0, Y = (firstField.Y + lastField.Y) / (decimal)2.0 });
                    }
                }
            }

            #endregion

            #region XMLfileの上書き
            // These saves overwrite what CopySettingFileBase placed in the destination, so this
            // method must run after it.
            imgRes.Save(System.IO.Path.Combine(destDirName, "ImagingResult.xml"));

            mesProt.Save(System.IO.Path.Combine(destDirName, "MeasurementProtocol.xml"));

            std.Save(System.IO.Path.Combine(destDirName, "EquipmentConfiguration.xml"));

            if (outImgInfo != null)
                outImgInfo.Save(System.IO.Path.Combine(destDirName, "OutputImageInfo.xml"));
            #endregion
        }

        /// <summary>
        /// Copies the setting file base.
        /// </summary>
        /// <param name="info">The information.</param>
        private void CopySettingFileBase(MeasurementExportInfo info, Func<bool> CancellationPending)
        {
            // Prepares one destination. It creates the folder and keeps untouched copies of the
            // source's top-level non-image files in OriginalData, then copies the setting files
            // and creates Image/Projection folders as the option requires. Finally it writes the
            // export's ImagingResult.xml and OutputImageInfo.xml, copies calibration data and
            // clears the cursor list for this run.
            string sourceDirName = info.Source;
            string destDirName = info.Destination;

            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
                // Attributes are copied only when the folder is newly created; an existing
                // destination keeps its own.
                File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
            }

            // Copy the setting file to the new destination folder path.
            List<String> settingsFileNames = Directory.GetFiles(sourceDirName).Select(file => Path.GetFileName(file)).Where(item => !CV8kMetadataManager.CV8000FileExtensionList.Contains(Path.GetExtension(item))).ToList();

            // If the destination directory doesn't exist, create it.
            string oriDataFolder = Path.Combine(destDirName, "OriginalData");
            // OriginalData gets every top-level source file whose extension is not in
            // CV8000FileExtensionList, before any setting file is rewritten.
            if (!Directory.Exists(oriDataFolder))
            {
                Directory.CreateDirectory(oriDataFolder);
                File.SetAttributes(oriDataFolder, File.GetAttributes(sourceDirName));//Access限定
            }
            foreach (string file in settingsFileNames)
            {
                // File.Copy without the overwrite flag throws IOException if the target exists,
                // for example when exporting again into the same destination. bw_DoWork then
                // records the error against this measurement.
                File.Copy(Path.Combine(sourceDirName, Path.GetFileName(file)), Path.Combine(oriDataFolder, Path.GetFileName(file)));
            }


            //copy Files for OME
            settingsFileNames = settingsFileNames.Where(item => !Path.GetFileName(item).Contains(".ome.")).ToList();
            // Files with ".ome." in their name, ImagingResult.xml and OutputImageInfo.xml are not
            // copied to the destination root. The last two are written below from the loaded
            // objects with the export settings applied.
            settingsFileNames.Remove("ImagingResult.xml");
            settingsFileNames.Remove("OutputImageInfo.xml");
            foreach (string file in settingsFileNames)
            {
                File.Copy(Path.Combine(sourceDirName, Path.GetFileName(file)), Path.Combine(destDirName, Path.GetFileName(file)));
            }

            // CreateDirectory does nothing if the folder exists. Image is created for slice data
            // and Projection is created for MIP or SUM.
            if (Option.Exist3D)
                Directory.CreateDirectory(System.IO.Path.Combine(info.Destination, "Image"));
            if (Option.ExistMIP || Option.ExistSUM)
                Directory.CreateDirectory(System.IO.Path.Combine(info.Destination, "Projection"));


            // Copy the measurement original file to the same destination folder path name. 
            var ir = info.MeasurementFiles.ImagingResult;
            ir.ImageDataInfo.ImageCompressParameter = Option.ImageCompressParameter.Clone() as ImageCompressParameter;
            ir.Save(Path.Combine(destDirName, "ImagingResult.xml"));
            var outielm = info.MeasurementFiles.OutputImageInfo;
            // A source holding MIP images that is exported without MIP ends up with ExistsMIP
            // false, so the output describes only what this export writes.
            outielm.ImageFileInfo.ExistsSlice = Option.IsSlices;
            outielm.ImageFileInfo.ExistsMIP = Option.IsMIP;
            outielm.ImageFileInfo.ExistsSUM = Option.IsSUM;
            outielm.Save(Path.Combine(destDirName, "OutputImageInfo.xml"));

            // Copies Calibration folder 
            this.CopyCalibration(info, CancellationPending);

            //timelapse用OME.xml作成のためのResetList
            imageCursorList.Clear();
        }

        /// <summary>
        /// Copies the images or makes the tile images.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <param name="CancellationPending">Cancellation check.</param>
        public void MakeCopyOrTile(MeasurementExportInfo info, Func<bool> CancellationPending)
        {
            // Takes every time point and well of the source, in that order, and passes each pair
            // to MakeTile or MakeFile together with the source and destination folder layouts, the
            // dark offset and the output time index.
            string sourceDirName = info.Source;
            string destDirName = info.Destination;

            // Decides the source directory path.
            // Gets the setting file and original file from the source directory using extention. 
            string imgResPath = System.IO.Path.Combine(sourceDirName, "ImagingResult.xml");
            string mesProPath = System.IO.Path.Combine(sourceDirName, "MeasurementProtocol.xml");
            var imgRes = info.MeasurementFiles.ImagingResult;
            var mesPro = info.MeasurementFiles.MeasurementProtocol;
            var outImgInfo = info.MeasurementFiles.OutputImageInfo;

            // Enabled wells in protocol order. W indices are 1-based positions in this list: W 3
            // is the third enabled well, and a W.Max above the enabled count throws
            // ArgumentOutOfRangeException.
            List<Well> wells = mesPro.ImagingProtocol.Wells.Where(w => w.IsEnabled).ToList();

            //  If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);

                File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
            }

            EFolderDividingMethod folderDividingMethod;
            EFolderDividingMethod destFolderDividingMethod;

            int dark;
            DimensionsInfo di;

            if (destDirName[destDirName.Length - 1] != Path.DirectorySeparatorChar)
                destDirName += Path.DirectorySeparatorChar;

            DirectoryInfo diSource = new DirectoryInfo(sourceDirName);

            folderDividingMethod = imgRes.ImageDataInfo.FolderDividingMethod;
            // A tiled export of a source that stores no sub-folders is written into per-time-point
            // folders; CopySettingFileForTile makes the same change in the saved ImagingResult so
            // the two stay in step.
            destFolderDividingMethod = imgRes.ImageDataInfo.FolderDividingMethod == EFolderDividingMethod.None && Option.IsTile
                ? EFolderDividingMethod.Serial
                : folderDividingMethod;

            // Uses the first calibration entry's BaseIntensityOffset, truncated to int, or 100
            // when it is unset; an empty CalibrationInfoList throws. Only the stitch calculation
            // in MakeTile receives it.
            dark = imgRes.CalibrationInfoList[0].BaseIntensityOffset.HasValue
                ? (int)imgRes.CalibrationInfoList[0].BaseIntensityOffset.Value
                : 100;

            di = imgRes.ImageDataInfo.DimensionsInfo;

            // All DimensionsInfo ranges in this file are inclusive at both ends.
            for (int t = di.T.Min; t <= di.T.Max; t++)
            {
                int t_new;
                // Example: a measurement with StartTIndex 11 writes its time points 1..5 as
                // 11..15; outside time-lapse mode the index is kept.
                t_new = Option.IsTimelapsConvert ? info.StartTIndex + t - 1 : t;//Timelapseのコンバートとタイルコンバートが同時に選択された場合に上書きになるのを防ぐ
                for (int wellIndex = di.W.Min; wellIndex <= di.W.Max; wellIndex++)
                {
                    // wellIndex - 1 converts the 1-based W index to a list position.
                    Well well = wells[wellIndex - 1];

                    if (Option.IsTile)
                    {
                        this.MakeTile(sourceDirName, destDirName, mesPro, outImgInfo, folderDividingMethod, destFolderDividingMethod, dark, di, t, t_new, well, CancellationPending);
                    }

                    else
                    {
                        this.MakeFile(sourceDirName, destDirName, mesPro, outImgInfo, folderDividingMethod, destFolderDividingMethod, dark, di, t, t_new, well, CancellationPending);

                    }
                }
            }
        }




        /// <summary>
        /// Make the tile Image fil
        /// </summary>
        /// <param name="sourceDirName">source directory path.</param>
        /// <param name="destDirName">destination directory path.</param>
        private void MakeTile(
                                string sourceDirName,
                                string destDirName,
                                MeasurementProtocol mesProtcol,
                                OutputImageInfo outputImageInfo,
                                EFolderDividingMethod folderDividingMethod,
                                EFolderDividingMethod destFolderDividingMethod,
                                int dark,
                                DimensionsInfo dimensionsInfo,
                                int t,
                                int t_new,
                                Well well,
                                Func<bool> CancellationPending)
        {
            // Compression for the montages written below; the stitch calculation pass passes
            // TiffCompressOption.None instead.
            TiffCompressOption compressOption = Option.ImageCompressParameter.GetTiffCompressOption();

            for (int a = dimensionsInfo.A.Min; a <= dimensionsInfo.A.Max; a++)
            {
                if (CancellationPending()) return;

                // The shift lists start empty for each area. The stitch pass fills them through
                // CalcMontageImage, and every later MakeTileCommon call for the same area reuses
                // them.
                List<int> movXList = new List<int>();
                List<int> movYList = new List<int>();
                List<Area> areas = mesProtcol.ImagingProtocol.Wells.UsesSameSettingParWell ? mesProtcol.ImagingProtocol.Wells.SameSetting.Areas : well.Areas;
                if (IsStich)
                {
                    bool IsMIP;
                    bool IsSUM;
                    bool IsProjection;
                    int z;
                    // The stitch pass uses one reference image per area, always in the option's
                    // ChannelNumber. It takes the MIP or SUM at z 0 when the source has that
                    // projection and it is the chosen target, and the first slice (z 1) otherwise.
                    if (outputImageInfo.ImageFileInfo.ExistsMIP && this.TargetImageOfXYTille == TargetImageOfXYTille.MIP)
                    {
                        IsMIP = true;
                        IsSUM = false;
                        IsProjection = true;
                        z = 0;
                    }
                    else if (outputImageInfo.ImageFileInfo.ExistsSUM && this.TargetImageOfXYTille == TargetImageOfXYTille.SUM)
                    {
                        IsMIP = false;
                        IsSUM = true;
                        IsProjection = true;
                        z = 0;

                    }
                    else
                    {
                        IsMIP = false;
                        IsSUM = false;
                        IsProjection = false;
                        z = 1;
                    }

                    this.MakeTileCommon(sourceDirName, destDirName, folderDividingMethod, destFolderDividingMethod, dark, t, t_new, well, a,
                        z, ChannelNumber, movXList, movYList, areas, IsMIP, IsSUM, IsProjection, true, TiffCompressOption.None);
                }
                else
                {
                    // Without stitching, each field gets a zero shift. The count comes from the
                    // first area, which relies on every area having the same number of fields.
                    for (int i = 0; i < areas.First().Fields.Count; i++)
                    {
                        movXList.Add(0);
                        movYList.Add(0);
                    }


                }
                // Slice montages are built only when the source has slices and the option asks for
                // them, once per z and channel. Projections below always use z 0.
                if (outputImageInfo.ImageFileInfo.ExistsSlice && Option.IsSlices)
                {
                    bool IsMIP;
                    bool IsSUM;
                    bool IsProjection;
                    IsMIP = false;
                    IsSUM = false;
                    IsProjection = false;
                    for (int z = dimensionsInfo.Z.Min; z <= dimensionsInfo.Z.Max; z++)
                    {
                        if (CancellationPending()) return;
                        for (int c = dimensionsInfo.C.Min; c <= dimensionsInfo.C.Max; c++)
                        {
                            if (CancellationPending()) return;
                            this.MakeTileCommon(sourceDirName, destDirName, folderDividingMethod, destFolderDividingMethod, dark, t, t_new, well, a,
                                     z, c, movXList, movYList, areas, IsMIP, IsSUM, IsProjection, false, compressOption);
                        }
                    }

                }

                // `&` on two bools evaluates both sides and gives the same result as `&&` here.
                if(outputImageInfo.ImageFileInfo.ExistsMIP & Option.IsMIP)
                {
                    bool IsMIP;
                    bool IsSUM;
                    bool IsProjection;
                    int z;
                    IsMIP = true;
                    IsSUM = false;
                    IsProjection = true;
                    z = 0;
                    for (int c = dimensionsInfo.C.Min; c <= dimensionsInfo.C.Max; c++)
                    {
                        if (CancellationPending()) return;
                        this.MakeTileCommon(sourceDirName, destDirName, folderDividingMethod, destFolderDividingMethod, dark, t, t_new, well, a,
                                 z, c, movXList, movYList, areas, IsMIP, IsSUM, IsProjection, false, compressOption);
                    }




                }
                if (outputImageInfo.ImageFileInfo.ExistsSUM && Option.IsSUM)
                {
                    bool IsMIP;
                    bool IsSUM;
                    bool IsProjection;
                    int z;
                    IsMIP = false;
                    IsSUM = true;
                    IsProjection = true;
                    z = 0;
                    for (int c = dimensionsInfo.C.Min; c <= dimensionsInfo.C.Max; c++)
                    {
                        if (CancellationPending()) return;
                        this.MakeTileCommon(sourceDirName, destDirName, folderDividingMethod, destFolderDividingMethod, dark, t, t_new, well, a,
                                 z, c, movXList, movYList, areas, IsMIP, IsSUM, IsProjection, false, compressOption);
                    }




                }

            }
        }
        /// <summary>
        /// 画像切り出しファイル作成の共通処理
        /// </summary>
        /// <param name="sourceDirName">sourceDirName</param>
        /// <param name="destDirName">destination path.</param>
        /// <param name="a">Area Index</param>
        /// <param name="t">Origanal TimePoint Index</param>
        /// <param name="z">ZSlice index</param>
        /// <param name="c">Channel index</param>
        /// <param name="movXList">X shifting pixels</param>
        /// <param name="movYList">Y shifting pixels</param>
        /// <param name="areas">Area Info</param>
        /// <param name="isMIP">MIP file creation flag</param>
        /// <param name="isSUM">SUM file creation flag</param>
        /// <param name="isProjection">Projection file creation flag</param>
        /// <param name="isCalculationOnly">Tile image file create flag or calculation only</param>
        private void MakeTileCommon(string sourceDirName, string destDirName,
                                    EFolderDividingMethod folderDividingMethod,
                                    EFolderDividingMethod destFolderDividingMethod,
                                    int dark,
                                    int t,
                                    int t_new,
                                    Well well,
                                    int a,
                                    int z,
                                    int c,
                                    List<int> movXList,
                                    List<int> movYList,
                                    List<Area> areas,
                                    bool isMIP,
                                    bool isSUM,
                                    bool isProjection,
                                    bool isCalculationOnly,
                                    TiffCompressOption compressOption)
        {
            // Fields are numbered consecutively across areas. With 6 fields per area, area 2
            // covers fields (2 - 1) * 6 + 1 = 7 to 2 * 6 = 12, which holds only if every area has
            // as many fields as the first.
            int fieldCount = areas[0].Fields.Count();
            int firstField = (a - 1) * fieldCount + 1;
            int lastField = a * fieldCount;
            var y = 0;
            var x = 0;

            areas[0].CalcAreaRowColIndex(ref y, ref x);

            var souFilePath = new List<string>();
            for (int f = firstField; f <= lastField; f++)
            {
                string souFileName = ImageUtility.CreateCVFileName(well.Number, f, t, z, c, isMIP, isSUM);
                string souFolderName = ImageUtility.CreateCVFolderName(well.Number, f, t, z, c, isProjection, folderDividingMethod);
                string souTempFilePath = System.IO.Path.Combine(sourceDirName, souFolderName, souFileName);

                souFilePath.Add(souTempFilePath);
            }
            // The output file carries the area index in the field position, and its folder name is
            // always built with field 1.
            string desFileName = ImageUtility.CreateCVFileName(well.Number, a, t_new, z, c, isMIP, isSUM);
            string desFolderName = ImageUtility.CreateCVFolderName(well.Number, 1, t_new, z, c, isProjection, destFolderDividingMethod);

            if (!Directory.Exists(Path.Combine(destDirName, desFolderName)))
            {
                Directory.CreateDirectory(Path.Combine(destDirName, desFolderName));
            }
            // desFilePath is absolute; outputPath is the same file relative to the destination,
            // and the montage maker receives both.
            string desFilePath = Path.Combine(destDirName, desFolderName, desFileName);
            string outputPath = Path.Combine(desFolderName, desFileName);

            List<bool> fileExists = new List<bool>();
            souFilePath.ForEach(path => { fileExists.Add(File.Exists(path)); });
            // If any field file is missing, the whole area is skipped without error for this z,
            // channel and time point. In the stitch pass this also leaves the shift lists empty.
            if (!fileExists.All(item => item == true))
            {
                return; // exit
            }

            // for Tiff
            if (isCalculationOnly)
            {
                // The calculation-only pass produces no image cursor; only montages written in the
                // else branch are added to the index.
                this.tileMaker.CalcMontageImage(souFilePath, desFilePath, x, y, a, dark, StichParameterPixel, movXList, movYList);
            }
            else
            {
                // Each written montage is recorded for ImageIndex.xml.
                var cvImg = this.tileMaker.MakeMontageImage(souFilePath, desFilePath, outputPath, x, y, a, t_new, StichParameterPixel, movXList, movYList, compressOption);
                MakeImageCoursor(cvImg);
            }
        }

        /// <summary>
        /// CV8000画像ファイルをフォルダに変換する。
        /// </summary>
        /// <param name="sourceDirName">元測定フォルダのパス。</param>
        /// <param name="destDirName">出力先の測定フォルダのパス。</param>
        /// <param name="mesProtcol">測定プロトコル。</param>
        /// <param name="folderDividingMethod">元画像の格納形式。</param>
        /// <param name="destFolderDividingMethod">出力画像の格納形式。</param>
        /// <param name="dark">シェーディング補正に使用した統計値。</param>
        /// <param name="dimensionsInfo">file情報を格納するDimensionsInfo型データ</param>
        /// <param name="t">元画像のT番号</param>
        /// <param name="t_new">出力画像のT番号</param>
        /// <param name="well">WellInfomation</param>
        private void MakeFile(string sourceDirName,
                                string destDirName,
                                MeasurementProtocol mesProtcol,
                                OutputImageInfo outputImageInfo,
                                EFolderDividingMethod folderDividingMethod,
                                EFolderDividingMethod destFolderDividingMethod,
                                int dark,
                                DimensionsInfo dimensionsInfo,
                                int t,
                                int t_new,
                                Well well,
                                Func<bool> CancellationPending)
        {
            // Here a is not an area: it is the z value 0 used for the MIP and SUM copies below.
            int a = 0;
            bool isMIP;
            bool isSUM;
            bool isProjection;
            TiffCompressOption compressOption = Option.ImageCompressParameter.GetTiffCompressOption();
            // Every field, z and channel is copied, and cancellation is checked before each loop
            // level.
            if (outputImageInfo.ImageFileInfo.ExistsSlice && Option.IsSlices)
            {
                isMIP = false;
                isSUM = false;
                isProjection = false;
                for (int f = dimensionsInfo.F.Min; f <= dimensionsInfo.F.Max; f++)
                {
                    if (CancellationPending()) return;
                    for (int z = dimensionsInfo.Z.Min; z <= dimensionsInfo.Z.Max; z++)
                    {
                        if (CancellationPending()) return;
                        for (int c = dimensionsInfo.C.Min; c <= dimensionsInfo.C.Max; c++)
                        {
                            if (CancellationPending()) return;
                            this.MakeFileCommon(sourceDirName, destDirName, folderDividingMethod, destFolderDividingMethod, t, t_new, well, isMIP, isSUM, isProjection, f, z, c, compressOption);
                        }
                    }
                }
            }

            if (outputImageInfo.ImageFileInfo.ExistsMIP & Option.IsMIP)
            {
                isMIP = true;
                isSUM = false;
                isProjection = true;
                a = 0;
                for (int f = dimensionsInfo.F.Min; f <= dimensionsInfo.F.Max; f++)
                {
                    if (CancellationPending()) return;
                    for (int c = dimensionsInfo.C.Min; c <= dimensionsInfo.C.Max; c++)
                    {
                        if (CancellationPending()) return;
                        this.MakeFileCommon(sourceDirName, destDirName, folderDividingMethod, destFolderDividingMethod, t, t_new, well, isMIP, isSUM, isProjection, f, a, c, compressOption);
                    }
                }

            }
            if (outputImageInfo.ImageFileInfo.ExistsSUM && Option.IsSUM)
            {
                isMIP = false;
                isSUM = true;
                isProjection = true;
                a = 0;
                for (int f = dimensionsInfo.F.Min; f <= dimensionsInfo.F.Max; f++)
                {
                    if (CancellationPending()) return;
                    for (int c = dimensionsInfo.C.Min; c <= dimensionsInfo.C.Max; c++)
                    {
                        if (CancellationPending()) return;
                        this.MakeFileCommon(sourceDirName, destDirName, folderDividingMethod, destFolderDividingMethod, t, t_new, well, isMIP, isSUM, isProjection, f, a, c, compressOption);
                    }
                }
            }
        }


        /// <summary>
        /// 画像切り出しファイル作成の共通処理
        /// </summary>
        /// <param name="sourceDirName">source path.</param>
        /// <param name="destDirName">destination path.</param>
        /// <param name="well">WellInfomation</param>
        /// <param name="t">Origanal TimePoint Index</param>
        /// <param name="f">Field Index</param>
        /// <param name="z">ZSlice index</param>
        /// <param name="c">Channel index</param>
        private void MakeFileCommon(string sourceDirName,
                                    string destDirName,
                                    EFolderDividingMethod folderDividingMethod,
                                    EFolderDividingMethod destFolderDividingMethod,
                                    int t,
                                    int t_new,
                                    Well well,
                                    bool isMIP,
                                    bool isSUM,
                                    bool isProjection,
                                    int f,
                                    int z,
                                    int c,
                                    TiffCompressOption compressOption)
        {
            // Source and destination names differ only in time index and folder layout, for
            // example t 3 becoming t_new 13 in a time-lapse merge.
            string streaSouFileName = ImageUtility.CreateCVFileName(well.Number, f, t, z, c, isMIP, isSUM);
            string stoFloderName = ImageUtility.CreateCVFolderName(well.Number, f, t, z, c, isProjection, folderDividingMethod);
            string destFileName = ImageUtility.CreateCVFileName(well.Number, f, t_new, z, c, isMIP, isSUM);
            string desFolderName = ImageUtility.CreateCVFolderName(well.Number, f, t_new, z, c, isProjection, destFolderDividingMethod);
            if (!Directory.Exists(Path.Combine(destDirName, desFolderName)))
            {
                Directory.CreateDirectory(Path.Combine(destDirName, desFolderName));
            }
            string outputPath = Path.Combine(destDirName, desFolderName, destFileName);

            #region Copy(Image data)

            // Missing source files are skipped without error, so a field or channel absent in the
            // source simply produces no output.
            if (System.IO.File.Exists(Path.Combine(sourceDirName, stoFloderName, streaSouFileName)))
            {
                // The image is loaded and saved again rather than copied, so the export's
                // compression applies and its description carries the new time index and path.
                YCVImage img = YCVImageLoader.LoadFromTiffFileOrg(Path.Combine(sourceDirName, stoFloderName, streaSouFileName));
                img.Description.T = t_new;
                img.Description.FileNameFullPath = outputPath;
                ImageDatabase.SaveTiffImage(img, compressOption);
                // Sets the time stamp of the saved file from the image description.
                ImageDatabase.UpdateTimeStamp(img.Description.FileNameFullPath, img.Description.TimeStamp, 5, false);
                MakeImageCoursor(img);
            }
            #endregion
        }

        private void MakeImageCoursor(YCVImage ycvImage)
        {
            // Copies the description's indices, stage positions, projection flags, UUID and
            // relative file path into a cursor for the shared list.
            ImageDescription des = ycvImage.Description;
            ImageCursor cursor = new ImageCursor();
            cursor.TimeStamp = des.TimeStamp;
            cursor.ColumnIndex = des.ColumnIndex;
            cursor.RowIndex = des.RowIndex;
            cursor.TimePointIndex = des.T;
            cursor.FieldIndex = des.F;
            cursor.Zindex = des.Z;
            cursor.ChannelNumber = des.ChannelNumber;

            cursor.XPos_um = des.CenterPositionX;
            cursor.YPos_um = des.CenterPositionY;
            cursor.ZPos_um = des.PositionZ;
            cursor.Mip = des.Mip;
            cursor.Sum = des.Sum;
            cursor.GUID = des.UUID;
            cursor.FilePath = des.FileNameRelativePath;
            imageCursorList.Add(cursor);
        }

        /// <summary>
        /// Create WriteOME 
        /// </summary>
        /// <param name="dest">destination path.</param>
        /// <param name="option">export setting.</param>
        private void WriteOME(string dest, MeasurementCustomExportSettingViewModel option)
        {
            // Opens the exported folder as measurement data, so the setting files and images must
            // already be in place when this runs.
            DirectoryInfo diTarget = new DirectoryInfo(dest);
            MeasurementFiles exportMesFiles = new MeasurementFiles();
            exportMesFiles.OpenMeasurementData(diTarget);
            string imageIndexPath = System.IO.Path.Combine(dest, "ImageIndex.xml");
            // The old index is deleted so Open starts from nothing and the index holds only the
            // cursors currently in the list.
            if (File.Exists(imageIndexPath))
                File.Delete(imageIndexPath);
            this.imageIndex.Open(imageIndexPath);
            this.imageCursorList.ForEach(cursor => { this.imageIndex.Add(cursor); });
            this.imageIndex.Close();
            var measure = new Measurement();

            // The destination's parent folder serves as the experiment folder, and the description
            // is loaded from the destination itself.
            measure.GetExperimentFolderPath = () => diTarget.Parent.FullName;
            measure.RecordingItems.FolderName = dest;
            measure.LoadDescription();

            // New UUIDs give the exported measurement and its SUM and MIP OME sets identities of
            // their own.
            measure.MeasurementUUID = Guid.NewGuid();
            measure.MeasurementUUID_OmeSum = Guid.NewGuid();
            measure.MeasurementUUID_OmeMip = Guid.NewGuid();
            MeasurementProtocol protocol;
            ImagingResult imagingResult;
            AnalysisResult analysisResult;
            MeasurementContext measurementContext;
            // Requires the ReadMeasurementContext handler; a null handler throws
            // NullReferenceException here.
            this.ReadMeasurementContext(measure, dest, null, out protocol, out imagingResult, out analysisResult, out measurementContext);
            // The equipment comes from the exported folder, so a tile export uses the rewritten
            // configuration with the generated camera.
            EquipmentProvider custom = new EquipmentProvider();
            custom.Config = exportMesFiles.EquipmentConfiguration;//新規ExportデータのEquipmentConfigurationが必要
            // The slice flag comes from the option parameter, while MIP and SUM come from the
            // Option property; bw_DoWork passes the same object for both.
            this.measurementResultMaker.MakeOMEFromCustomExport(dest, measure, custom, SettingProvider, option.IsSlices, Option.IsMIP, Option.IsSUM);
            return;
        }

        /// <summary>
        /// Converts the CV8K analysis data to folder.
        /// </summary>
        /// <param name="info">source and destination information.</param>
        private void CopyAnalysis(MeasurementExportInfo info, Func<bool> CancellationPending)
        {
            // source path.
            string sourceDirName = System.IO.Path.Combine(info.Source, "Analyses");

            // Exits where the directory exists.
            if (!Directory.Exists(sourceDirName))
            {
                return;
            }

            DirectoryInfo analysisDir = new DirectoryInfo(sourceDirName);
            foreach (DirectoryInfo dir in analysisDir.GetDirectories())
            {
                if (CancellationPending()) return;

                // Folders whose name contains PreviewAnalysis are never copied, and a folder
                // without a MeasurementProtocol.xml is skipped.
                if (!dir.Name.Contains("PreviewAnalysis"))
                {
                    string mespath = System.IO.Path.Combine(dir.FullName, "MeasurementProtocol.xml");

                    if (File.Exists(mespath))
                    {
                        var mesProtocol = MeasurementProtocol.Load(mespath);
                        mesProtocol = ProtocolUpdater.Execution(mesProtocol);
                        // An analysis is kept only if the source holds the image data its Z target
                        // needs: AllData needs slices, MIP needs a MIP and Sum needs a SUM. The
                        // export option plays no part in this choice.
                        if (
                                 (
                                    info.MeasurementFiles.OutputImageInfo.ImageFileInfo.ExistsSlice
                                    && mesProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget == ZTargetType.AllData
                                 )
                                 ||
                                 (
                                    info.MeasurementFiles.OutputImageInfo.ImageFileInfo.ExistsMIP
                                    && mesProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget == ZTargetType.MIP
                                 )
                                 ||
                                (
                                    info.MeasurementFiles.OutputImageInfo.ImageFileInfo.ExistsSUM
                                    && mesProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget == ZTargetType.Sum
                                 )
                             )
                        {
                            string souAnaDir = System.IO.Path.Combine(info.Destination, "Analyses");
                            string anaDir = System.IO.Path.Combine(info.Destination, "Analyses", dir.Name);
                            if (!Directory.Exists(souAnaDir))
                            {
                                Directory.CreateDirectory(souAnaDir);
                            }
                            // Copies into Analyses/<folder name> in the destination; the next
                            // folder's iteration checks cancellation again.
                            CopyDirectory(dir.FullName, anaDir, CancellationPending);
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Converts the CV8K map data to folder.
        /// </summary>
        /// <param name="info">source and destination information.</param>
        private void CopyMap(MeasurementExportInfo info, Func<bool> CancellationPending)
        {
            string mapSourceDirName = System.IO.Path.Combine(info.Source, "MAP");
            string mapDestDirName = System.IO.Path.Combine(info.Destination, "MAP");

            // A missing MAP folder is not an error; when present, the whole folder is copied.
            if (!Directory.Exists(mapSourceDirName))
            {
                return;
            }
            CopyDirectory(mapSourceDirName, mapDestDirName, CancellationPending);
        }


        /// <summary>
        /// Converts the CV8K calibration data to folder.
        /// </summary>
        /// <param name="info">source and destination information.</param>
        private void CopyCalibration(MeasurementExportInfo info, Func<bool> CancellationPending)
        {
            string calibrationFolderSourcePath = System.IO.Path.Combine(info.Source, "Calibration");
            string calibrationFolderDestinationPath = System.IO.Path.Combine(info.Destination, "Calibration");

            if (!Directory.Exists(calibrationFolderSourcePath))
            {
                return;
            }
            if (!Directory.Exists(calibrationFolderDestinationPath))
            {
                Directory.CreateDirectory(calibrationFolderDestinationPath);
            }
            // Tile exports carry only ObjectiveLensCalibrationList.xml, overwriting any existing
            // copy, and skip the rest of the folder. Other exports copy the whole calibration
            // tree.
            if (Option.IsTile)
            {
                //暫定対応として測定時の対物の補正値ファイル一つをピーコピーすることとする。
                string srcObjCalibListFile = Path.Combine(calibrationFolderSourcePath, "ObjectiveLensCalibrationList.xml");
                string destObjCalibListFile = Path.Combine(calibrationFolderDestinationPath, "ObjectiveLensCalibrationList.xml");
                if (File.Exists(srcObjCalibListFile))
                {
                    File.Copy(srcObjCalibListFile, destObjCalibListFile, true);
                }
                return;
            }
            else
            {
                CopyDirectory(calibrationFolderSourcePath, calibrationFolderDestinationPath, CancellationPending);
            }
        }

        /// <summary>
        /// Copies the directory.
        /// </summary>
        /// <param name="sourceDirName">source directory path.</param>
        /// <param name="destDirName">destination directory path.</param>
        private static bool CopyDirectory(string sourceDirName, string destDirName, Func<bool> CancellationPending)
        {
            // If the destination directory doesn't exist, create it and set its attributes.
            if (!Directory.Exists(destDirName))
            {
                // Attributes are copied only for a newly created folder.
                Directory.CreateDirectory(destDirName);

                File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
            }

            // 最後にディレクトリがなければ付加する。
            if (destDirName[destDirName.Length - 1] != Path.DirectorySeparatorChar)
                destDirName += Path.DirectorySeparatorChar;

            // Gets the file contained from the original directory by the array. 
            DirectoryInfo diSource = new DirectoryInfo(sourceDirName);
            // The files come from AsParallel, but the foreach body runs on this thread one file at
            // a time, so copies and cancellation checks are sequential.
            var parallelQuery = Directory.EnumerateFiles(sourceDirName).AsParallel();
            //Copy file from the source directory to the destination directory.
            foreach (string file in parallelQuery)
            {
                // A false return here also makes every parent CopyDirectory call return false.
                if (CancellationPending()) return false;
                try
                {
                    File.Copy(file, destDirName + Path.GetFileName(file), true);
                }
                catch (IOException ioexp)
                {
                    Provider.Current.WriteLog(new HandledException() { InnerException = ioexp, Information = file });
                    // An IOException shows a Yes/No box from the worker thread: Yes skips the file
                    // and continues, No stops the whole tree copy. Other exceptions reach
                    // bw_DoWork's handlers.
                    if (MessageBoxResult.Yes == MessageBox.Show("[" + file + "] has broken." + Environment.NewLine + Environment.NewLine + ioexp.Message + Environment.NewLine + Environment.NewLine + "Continue ?", "Image file broken", MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // If copy subdirectory, copy subdirectory. 
            string[] subDirectories = Directory.GetDirectories(sourceDirName);
            foreach (string subDirectory in subDirectories)
            {
                // Subfolders are copied depth-first after the files. destDirName already ends with
                // a separator, so concatenation forms each child path.
                if (!CopyDirectory(subDirectory, destDirName + Path.GetFileName(subDirectory), CancellationPending))
                {
                    return false;
                }
            }
            return true;
        }

        #region Precondition of CV800 image convertion.

        /// <summary>
        /// Determines whether this instance [can custom export [for files] [and for output image info]] the specified mesf list.
        /// </summary>
        /// <param name="mesfList">The mesf list.</param>
        /// <returns>
        ///   OK or NG.
        /// </returns>
        public bool CanCustomExportForFilesAndForOutputImageInfo(List<MeasurementFiles> mesfList, out string message)
        {
            // Returns true only when ExistsAllFile is true for every measurement, and an empty
            // list also returns true. The failure message stays empty.
            message = "";
            // Whether visible the menu for two file.
            if (!mesfList.All((mesf) => mesf.ExistsAllFile()))
            {
                message = "";// Wording
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines whether this instance [can custom export for tile] the specified mesf list.
        /// </summary>
        /// <param name="mesfList">The mesf list.</param>
        /// <returns>
        ///   OK or NG.
        /// </returns>
        public bool CanCustomExportForTile(List<MeasurementFiles> mesfList, out string message)
        {
            // Runs its checks in order and stops at the first failure. Each protocol's areas must
            // share a field layout and all imaging results must match on the tile-relevant parts.
            // Each measurement must hold images a tile can be built from, and the first
            // measurement's first channel must have every stitch ROI and pixel value set.
            message = "";
            // Whether one are the well scan conditions. 
            foreach (var result in mesfList)
            {
                if (!CanConvertingTileImageAreaInfo(result.MeasurementProtocol))
                {
                    message = result.DirectoryInfo.Name + " has  different area shape.";//wording
                    return false;
                }
            }
            //Hither are some of them imaging result.xml unjust seem. 
            if (!CanConvertingTileImagingResult(mesfList))
            {
                message = "Different channel count or stich parameter";//Wording 
                return false;
            }
            //確認
            foreach (var result in mesfList)
            {
                if (!CanConvertingTileExistMIPSUM(result))
                {
                    message = "MIP or SUM images don't exist";//Wording 
                    return false;
                }
            }
            // Only the first channel of the first measurement is checked for these values.
            var firstImgRes = mesfList.First().ImagingResult.ChannelInfoList.First();
            if (!firstImgRes.StitchROIWidth.HasValue
                || !firstImgRes.StitchROIHeight.HasValue
                || !firstImgRes.PixelWidth.HasValue
                || !firstImgRes.PixelHeight.HasValue
                || !firstImgRes.StitchROITopLeftX.HasValue
                || !firstImgRes.StitchROITopLeftY.HasValue)
            {
                message = "The measurement version is old";// Wording     
                return false;
            }
            return true;
        }

        public bool CanCustomExportForStich(List<MeasurementFiles> mesfList, out string message, int minStichPixelParameter)
        {
            message = "";
            // Half of the first channel's stitch ROI offset must reach the minimum on both axes:
            // an offset of 60 gives 30, which fails a minimum of 40. A null offset makes the
            // comparison false, so it doesn't fail this check.
            if (mesfList.First().ImagingResult.ChannelInfoList.First().StitchROITopLeftX / 2 < minStichPixelParameter
                    || mesfList.First().ImagingResult.ChannelInfoList.First().StitchROITopLeftY / 2 < minStichPixelParameter)
            {
                message = "The trimming parameters are small";// Wording     
                return false;
            }
            return true;
        }

        public bool CanCustomExportForTimelapsConvert(List<MeasurementFiles> mesfList, out string message)
        {
            // List order is treated as time order. The checks require more than one measurement,
            // no overlap between neighbours, no stopped measurement, and matching protocols and
            // imaging results.
            message = "";
            // Whether one are the well scan conditions. 
            if (mesfList.Count == 1)
            {
                message = "Please select multi measurements.";//Wording 
                return false;
            }
            if (!CanMakeTimelapsConverter1(mesfList))
            {
                message = "One Measurement end time is over another measurement start time.";//Wording 
                return false;
            }
            if (!CanMakeTimelapsConverter2(mesfList))
            {
                message = "One Measurement isn't completed.";//Wording 
                return false;
            }
            if (!CanMakeTimelapsConverter3(mesfList))
            {
                message = "Selected measurement protocols are different!";//Wording 
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines whether this instance [can converting] the specified prot.
        /// </summary>
        /// <param name="mes">The measurement protocol.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can converting] the specified prot; otherwise, <c>false</c>.
        /// </returns>
        private bool CanConvertingTileImageAreaInfo(MeasurementProtocol mes)
        {
            // Is the same settings between the wells.
            if (mes.ImagingProtocol.Wells.UsesSameSettingParWell)
            {
                // With shared settings only the shared areas are compared. Otherwise the areas of
                // all enabled wells are pooled, so they must also match across wells.
                return CanSameAreaShape(mes.ImagingProtocol.Wells.SameSetting.Areas);
            }

            // Disabled wells are left out of the comparison.
            List<Area> areas = new List<Area>();
            foreach (var well in mes.ImagingProtocol.Wells)
            {
                if (well.IsEnabled)
                {
                    areas.AddRange(well.Areas);
                }
            }

            return CanSameAreaShape(areas);
        }

        /// <summary>
        /// Cans the same area shape.
        /// </summary>
        /// <param name="areas">The areas.</param>
        /// <returns>Is the same shape area.</returns>
        private static bool CanSameAreaShape(List<Area> areas)
        {
            // A lone area qualifies unless it has exactly one field. An empty list reaches Min
            // below and throws InvalidOperationException.
            if (areas.Count == 1)
            {
                if (areas[0].Fields.Count == 1)
                    return false;
                return true;
            }
            // field count of each areas
            List<int> fieldCounts = areas.Select(area => area.Fields.Count()).ToList();
            // same field count?
            if (fieldCounts.Min() != fieldCounts.Max())
            {
                return false;
            }
            // Counts of 0 or 1 fail because there is nothing to tile; unequal counts have already
            // failed above.
            if (fieldCounts.Max() == 0 || fieldCounts.Max() == 1)
            {
                return false;
            }
            // same area shape count?
            int count = fieldCounts.Min();

            // Layouts are compared as offsets from field 0 of each area, so areas at different
            // positions match when their grids match. Fields at x 100, 400, 700 and at 2100, 2400,
            // 2700 both give offsets 300 and 600.
            List<List<decimal>> xDecimals = new List<List<decimal>>(); ;
            foreach (var area in areas)
            {
                List<decimal> temp = new List<decimal>();
                for (int i = 1; i < count; i++)
                {
                    decimal xDecimal = area.Fields[i].X - area.Fields[0].X;
                    temp.Add(xDecimal);
                }
                xDecimals.Add(temp);
            }
            for (int j = 0; j < (count - 1); j++)
            {
                for (int i = 0; i < xDecimals.Count; i++)
                {
                    // Offsets may differ by up to 1E-5 in the units of the field coordinates.
                    if (Math.Abs(xDecimals[i][j] - xDecimals[0][j]) > (decimal)1E-5)
                    {
                        return false;
                    }
                }
            }

            // The Y offsets are checked in the same way as X.
            List<List<decimal>> yDecimals = new List<List<decimal>>();
            foreach (var area in areas)
            {
                List<decimal> temp = new List<decimal>();
                for (int i = 1; i < count; i++)
                {
                    decimal yDecimal = area.Fields[i].Y - area.Fields[0].Y;
                    temp.Add(yDecimal);
                }
                yDecimals.Add(temp);
            }
            for (int j = 0; j < (count - 1); j++)
            {
                for (int i = 0; i < yDecimals.Count; i++)
                {
                    if (Math.Abs(yDecimals[i][j] - yDecimals[0][j]) > (decimal)1E-5)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether this instance [can converting] the imaging result.
        /// </summary>
        /// <param name="mesfList">The measurement files.</param>
        /// <returns><c>true</c> if this instance [can converting] the imaging result; otherwise, <c>false</c>.</returns>
        private bool CanConvertingTileImagingResult(List<MeasurementFiles> mesfList)
        {
            // The XML text of each result's channel list, camera apertures and image file info
            // must equal the first one exactly. StructVersion is part of the text, so results with
            // different versions never match. An empty list throws at index 0.
            List<string> imgResultStrings = new List<string>();
            mesfList.ForEach(mesf => { imgResultStrings.Add(GetElementimgResultForTile(mesf.ImagingResult).ToString()); });

            var firstString = imgResultStrings[0];
            return imgResultStrings.All(s => s == firstString);
        }

        private bool CanConvertingTileExistMIPSUM(MeasurementFiles mesf)
        {
            // A single-slice source (Z.Max 1) needs slice images. A multi-slice source needs a MIP
            // or SUM, and slices alone are not enough.
            if (mesf.ImagingResult.ImageDataInfo.DimensionsInfo.Z.Max == 1 && mesf.OutputImageInfo.ImageFileInfo.ExistsSlice == true)
                return true;
            if (mesf.ImagingResult.ImageDataInfo.DimensionsInfo.Z.Max != 1 &&
                (mesf.OutputImageInfo.ImageFileInfo.ExistsMIP == true || mesf.OutputImageInfo.ImageFileInfo.ExistsSUM == true))
                return true;
            return false;
        }

        /// <summary>
        /// Determines whether this instance [can make timelaps converter1] the specified meas files.
        /// </summary>
        /// <param name="measFiles">The meas files.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can make timelaps converter1] the specified meas files; otherwise, <c>false</c>.
        /// </returns>
        private bool CanMakeTimelapsConverter1(List<MeasurementFiles> measFiles)
        {
            for (int i = 0; i < measFiles.Count - 1; i++)
            {
                // Each measurement must begin no earlier than the previous one ends. The gap in
                // seconds is truncated to int, so an overlap of under a second, such as -0.5
                // becoming 0, still passes.
                if ((int)(measFiles[i + 1].ImagingResult.ResultInfo.BeginTime - measFiles[i].ImagingResult.ResultInfo.EndTime).TotalSeconds < 0)
                {
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Fails if any selected measurement's result is Stopped.
        /// </summary>
        private bool CanMakeTimelapsConverter2(List<MeasurementFiles> measFiles)
        {
            // One of the select a measurement is unfinished
            if (measFiles.Any(mesf => mesf.ImagingResult.ResultInfo.Result == EMeasurementResult.Stopped))
            {
                return false;
            }
            return true;
        }

        private bool CanMakeTimelapsConverter3(List<MeasurementFiles> measFiles)
        {
            // Every later measurement is compared with the first.
            MeasurementFiles standerd = measFiles[0];
            //ループで使用するためClone必要
            var standardMesProt = (MeasurementProtocol)standerd.MeasurementProtocol.Clone();
            var standardImgRes = (ImagingResult)standerd.ImagingResult.Clone();
            //TDOZの比較
            for (int i = 1; i < measFiles.Count; i++)
            {
                MeasurementFiles comparison = measFiles[i];
                var measurementProtocol = (MeasurementProtocol)comparison.MeasurementProtocol.Clone();
                var imagingResult = (ImagingResult)comparison.ImagingResult.Clone();

                // ImagingProtocolを文字列化して比較
                string stdImgPr = this.GetElementImagingProtocolForTimlaps(standardMesProt.ImagingProtocol).ToString();
                string comImgPr = this.GetElementImagingProtocolForTimlaps(measurementProtocol.ImagingProtocol).ToString();
                // The comparison uses the exact XML text of selected protocol parts, so any
                // difference in the included values rejects the whole selection.
                if (stdImgPr != comImgPr)
                {
                    return false;
                }

                //Z層設定の比較
                if(standerd.MeasurementProtocol.ImagingProtocol.ZSetting.Slices!=comparison.MeasurementProtocol.ImagingProtocol.ZSetting.Slices)
                {
                    return false;
                }
                // ZSetting is not part of the compared XML, so slice count and range are compared
                // directly.
                if (standerd.MeasurementProtocol.ImagingProtocol.ZSetting.Range != comparison.MeasurementProtocol.ImagingProtocol.ZSetting.Range)
                {
                    return false;
                }
                // ImagingResultを文字列化して比較
                string stdImgRes = this.GetElementimgResultForTimelaps(standardImgRes).ToString();
                string comImgRes = this.GetElementimgResultForTimelaps(imagingResult).ToString();
                // The imaging results must also match on machine, image data, channel, aperture
                // and calibration information.
                if (stdImgRes != comImgRes)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Gets the element of ImagingProtocol for Timelaps.
        /// </summary>
        /// <param name="sourceImgProtcol">The source of the ImagingProtocol.</param>
        /// <returns>element</returns>
        private XElement GetElementImagingProtocolForTimlaps(ImagingProtocol sourceImgProtcol)
        {
            // Each channel of the clone gets a new ViewSetting, so display settings take no part
            // in the comparison.
            ImagingProtocol imgPrt = sourceImgProtcol.Clone() as ImagingProtocol;


            foreach (var ch in imgPrt.ChannelList)
            {
                ch.ViewSetting = new ViewSetting();
            }

            // The element contains only the objectives, channels, pinhole disk, wells, flat-field
            // correction and the image file info when present. Anything else in the protocol
            // doesn't affect the comparison.
            XNamespace n = ICMSchemaUtil.NS;
            var ele = new XElement(n + "ImagingProtocol");
            ele.SetAttributeValue(n + "StructVersion", imgPrt.StructVersion);
            ele.Add(imgPrt.GetElementObjectiveList());
            ele.Add(imgPrt.ChannelList.GetElement());
            ele.Add(imgPrt.PinholeDiskSetting.GetElement());
            ele.Add(imgPrt.Wells.GetElement(true));
            ele.Add(imgPrt.FlatFieldCorrectSetting.GetElement());
            if (imgPrt.ImageFileInfo != null)
                ele.Add(imgPrt.ImageFileInfo.GetElement());
            return ele;
        }

        /// <summary>
        /// Gets the element for tile.
        /// </summary>
        /// <param name="imgResult">The imagingresult for shading.</param>
        /// <returns>element</returns>
        private XElement GetElementimgResultForTile(ImagingResult imgResult)
        {
            // Limited to the channel list, camera apertures and image file info, which are the
            // parts a tile export rewrites; all of them must be identical across the selection.
            XNamespace n = ICMSchemaUtil.NS;
            var ele = new XElement(n + "ImagingResult");
            ele.SetAttributeValue(n + "StructVersion", imgResult.StructVersion);
            ele.Add(imgResult.GetElementChannelInfoList());
            ele.Add(imgResult.CameraApertureResults.GetElement());
            if (imgResult.ImageFileInfo != null)
                ele.Add(imgResult.ImageFileInfo.GetElement());
            return ele;
        }

        /// <summary>
        /// Gets the element of imagingresult for Timelaps.
        /// </summary>
        /// <param name="imgResult">The source of the imgResult.</param>
        /// <returns>element</returns>
        private XElement GetElementimgResultForTimelaps(ImagingResult imgResult)
        {
            // Combines machine info, image data info, channels, camera apertures and calibration
            // entries. Image file info is not part of it.
            XNamespace n = ICMSchemaUtil.NS;
            var ele = new XElement(n + "ImagingResult");
            ele.SetAttributeValue(n + "StructVersion", imgResult.StructVersion);
            ele.Add(imgResult.MachineInfo.GetElement());
            ele.Add(imgResult.ImageDataInfo.GetElement(true));
            ele.Add(imgResult.GetElementChannelInfoList());
            ele.Add(imgResult.CameraApertureResults.GetElement());
            ele.Add(imgResult.GetElementCalibrationInfoList());
            return ele;
        }
    }
}
