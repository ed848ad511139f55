/*
 * Acquires dark frames for flat field correction. With the laser shutters closed, it captures each
 * protocol channel's dark-frame channel AverageCount times, averages the images per pixel, and
 * saves the result as an LZW TIFF at the path the corrector gives. The capture runs inside
 * RunActionWithDialogMessage. Errors are caught there, stored, and reported in a message box after
 * it returns instead of being thrown. A list of the written files is logged under the calibration
 * log folder. The three settable properties must be assigned before CanExecute is called, since it
 * dereferences them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using TiffCompressOption = System.Windows.Media.Imaging.TiffCompressOption;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// ダークフレームの取得: 光を当てずに、現在のプロトコルのチャンネルごとに、カメラのダーク取得用の
    /// 露光時間とゲインで撮った画像の平均を、シェーディング補正(FlatFieldCorrection)が読むダーク画像の
    /// ファイルに保存する。作ったファイルの一覧はキャリブレーションのログフォルダの SubFolderName に残す。
    /// </summary>
    public class DarkFrameAcquisitionStartCommand
    {
        private const string subFolderName = "DarkFrameAcquisition Cache";
        private const string title = "Dark Frame Acquisition Command";

        /// <summary>平均する枚数</summary>
        private const int AverageCount = 8;

        /// <summary>カメラを待つ時間の上限</summary>
        private const int TimeoutMs = 60000;

        /// <summary>
        /// These properties are assigned by the owner. CanExecute reads MeasurementContextViewModel
        /// and MeasurementSettingArias without a null check.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }
        public MeasurementViewModel MeasurementViewModel { private get; set; }

        private ImagingProtocol MeasurementSetting => MeasurementSettingArias.Target.Imaging.Protocol;

        /// <summary>ダーク取得の記録を置くフォルダ名(キャリブレーションのログフォルダの下)</summary>
        public static string SubFolderName => subFolderName;

        /// <summary>待機中で装置に接続し、ローダーが閉じていて、チャンネルがあるとき実行できる</summary>
        public bool CanExecute(object parameter)
        {
            return MeasurementViewModel != null && MeasurementViewModel.IsIdleAndConnected
                && MeasurementContextViewModel.LoaderStatus.Status == ELoaderStatus.LoaderIdle
                && MeasurementSetting.ChannelList.Count > 0;
        }

        public void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            var corrector = AppModel.CurrentInstance.Experiment.CurrentMeasurement.FlatFieldCorrector;
            // The work directory is reset to the default so the dark file paths computed below
            // come from the default location.
            corrector.WorkDirectory = corrector.DefaultWorkDirectory;
            // The channel list is copied so the loop runs over a fixed snapshot taken before
            // capture starts.
            var channels = MeasurementSetting.ChannelList.ToList();
            // savedFiles and error are written inside the action and read after
            // RunActionWithDialogMessage returns.
            var savedFiles = new List<string>();
            Exception error = null;

            Action action = () =>
            {
                try
                {
                    // The shutters are closed once, before any capture, so laser light stays out
                    // of every dark frame.
                    CloseLaserShutters();
                    foreach (var ch in channels)
                    {
                        var darkChannel = corrector.CreateDarkFrameChannel(ch);
                        var fileInfo = corrector.CreateDarkImageFileInfo(darkChannel);
                        // 同じ条件のダーク画像は 1 回だけ撮る
                        if (savedFiles.Contains(fileInfo.FullName))
                        {
                            continue;
                        }
                        YCVImage dark = AcquireAverage(darkChannel);
                        Directory.CreateDirectory(fileInfo.DirectoryName);
                        YCVImageWriter.SaveTiffImage(dark, fileInfo.FullName, null, TiffCompressOption.Lzw);
                        savedFiles.Add(fileInfo.FullName);
                    }
                    WriteLog(savedFiles);
                }
                catch (Exception ex)
                {
                    // An exception stops the remaining channels and skips the log. Files already
                    // saved stay on disk and are still counted in the message.
                    error = ex;
                    Provider.Current.WriteLog(new HandledException { Information = GetType().Name, InnerException = ex });
                }
            };
            MainViewModel.Current.RunActionWithDialogMessage(action, "Dark Frame Acquisition...", true);

            string message = error == null ? "Completed (" + savedFiles.Count + " dark frame files)." : "Failed: " + error.Message;
            MainViewModel.Current.ShowMessageBox(Application.Current?.MainWindow, message, title, MessageBoxButton.OK,
                error == null ? MessageBoxImage.Information : MessageBoxImage.Error, false);
        }

        private static void CloseLaserShutters()
        {
            var deviceManager = MainViewModel.Current.DeviceManager;
            // Only laser sources are handled, each getting SetSH with 0.
            foreach (var light in AppModel.CurrentInstance.EquipmentProvider.Config.LightSourceList.Where(l => l.ToLightSourceParameter().Type == LightSourceType.Laser))
            {
                deviceManager.DeviceBeam.SetSH(light.LightSourceIndex, 0);
            }
        }

        /// <summary>
        /// ch のカメラで AverageCount 枚撮り、画素ごとの平均の画像を返す
        /// </summary>
        private static YCVImage AcquireAverage(Channel ch)
        {
            ICameraAccessor camera = ch.CameraSetting.Camera;
            // Exposure is multiplied by 1000 for the µs parameter, so 2.5 becomes 2500. The cast
            // drops any remaining fraction.
            uint exposure_us = (uint)(ch.LightSource.Exposure * 1000);
            // An index-type gain passes its index; any other type passes its value.
            int gain = ch.CameraSetting.Gain.Type == ECameraGainType.Index ? ch.CameraSetting.Gain.Index.Value : ch.CameraSetting.Gain.Value;
            long[] sum = null;
            YCVImage last = null;
            for (int i = 0; i < AverageCount; i++)
            {
                // Before each shot the camera must signal idle within 60 s; otherwise the whole
                // acquisition fails.
                if (!camera.IProperty.CaptureIdleEvent.WaitOne(TimeoutMs))
                {
                    throw new TimeoutException("The camera does not become idle.");
                }
                camera.IFunction.SetParameter(exposure_us, gain, ch.CameraSetting.Binning);
                camera.IFunction.CaptureStart(1);
                // WaitAny returns WaitTimeout when no buffer event is signaled within 60 s.
                if (WaitHandle.WaitAny(camera.IProperty.ImageBuffer.SyncEvents.AutoEventArray, TimeoutMs) == WaitHandle.WaitTimeout)
                {
                    throw new TimeoutException("No image came from the camera.");
                }
                last = camera.IProperty.ImageBuffer.GetImage();
                // The buffer is cleared after each image so the next wait sees only the next shot.
                camera.IProperty.ImageBuffer.Clear();
                // The sum array is sized from the first image, and each later image is added pixel
                // by pixel in long.
                sum = sum ?? new long[last.data.Length];
                for (int p = 0; p < sum.Length; p++)
                {
                    sum[p] += last.data[p];
                }
            }
            var average = new YCVImage(last.Width, last.Height);
            for (int p = 0; p < sum.Length; p++)
            {
                // This is a rounded integer mean: adding 4 before dividing by 8 rounds halves up.
                // For example, a pixel sum of 100 gives (100 + 4) / 8 = 13, which is 12.5 rounded
                // up.
                average.data[p] = (ushort)((sum[p] + AverageCount / 2) / AverageCount);
            }
            // Width and height come from the last image, and the channel's binning is recorded in
            // the description.
            average.Description.BinningNumber = ch.CameraSetting.Binning;
            return average;
        }

        private static void WriteLog(List<string> savedFiles)
        {
            string folder = Path.Combine(FolderUtil.GetCalibrationLogFolder(), subFolderName);
            Directory.CreateDirectory(folder);
            // Writes one saved path per line. The timestamp in the file name is to the second, so
            // separate runs write separate logs.
            File.WriteAllLines(Path.Combine(folder, "DarkFrameAcquisition_" + DateTime.Now.ToString("yyyyMMddTHHmmss") + ".log"), savedFiles);
        }
    }
}
