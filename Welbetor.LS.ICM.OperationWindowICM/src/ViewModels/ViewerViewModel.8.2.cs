/*
 * Turns a series of time points into one or more movie files by moving the viewer to each time
 * point, capturing the display and handing each captured frame to a movie writer. For AVI output,
 * each time point is given the running total of frame sizes in whole MB, and time points sharing
 * that total go into the same file. For other formats, every time point gets 0, so there is one
 * group and one writer. Closing the progress dialog stops frame capture. The finally block puts
 * back the caller's time range, closes the dialog and reports success and the files created
 * through completedAct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using System.Threading.Tasks;
using System.Linq;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private async void OnCreatingMovie(ImageExportSetting setting, double splitFileSizeMB, CVMessageDialog msgdlg, Func<IMovieWriter> writerCreator, Action<bool,List<FileInfo>> completedAct)
        {
            Func<int> getTotalFrameSizeMb = null;

            double totalFrameSizeMb = 0;
            if (setting.FileFormat == MovieFileFormat.AVI)
            {
                totalFrameSizeMb = 0;
                // Raises the split size to at least one frame's size.
                splitFileSizeMB =
                   splitFileSizeMB < setting.FrameSizeMB ?
                   splitFileSizeMB = setting.FrameSizeMB :
                   splitFileSizeMB;

                // The lambda adds one frame's size on each call and truncates the total, so the
                // group number climbs as frames add up. With FrameSizeMB 0.4 and five time points,
                // the totals 0.4, 0.8, 1.2, 1.6 and 2.0 become 0, 0, 1, 1 and 2, which gives three
                // files.
                getTotalFrameSizeMb = () =>
                {
                    totalFrameSizeMb += setting.FrameSizeMB;

                    return (int)totalFrameSizeMb;
                };
            }
            else
            {
                getTotalFrameSizeMb = () =>
                {
                    return 0;
                };
            }
            bool isCompleted = false;
            bool canselBtnPushed = false;

            // メッセージダイアログ
            msgdlg.ClosedCallbackDelegate = (x, r) =>
            {
                // The frame loop checks this flag before each frame.
                isCompleted = false;
                canselBtnPushed = true;
            };

            // フレームの追加
            List<int> timePoints = MakeExpressTimePoints(setting);
            int stTime = setting.StartTimePoint;
            int enTime = setting.EndTimePoint;

            List<FileInfo> files = new List<FileInfo>();

            Dictionary<int, int> timeGroup = new Dictionary<int, int>();
            foreach (int time in timePoints)
            {
                // Add throws if timePoints holds the same time twice.
                timeGroup.Add(time, getTotalFrameSizeMb());
                
            }
            var timeGroupOrderd = timeGroup
                .OrderBy(x => x.Value)
                .GroupBy(x => x.Value, x => x.Key).Select(y => y);

            int progress = 0;
            int numOfAllFrames = timePoints.Count();
            // Max throws when timePoints is empty, so at least one time point is required.
            int maxTimePoint = timePoints.Max();

            try
            {
                foreach (var keyValuePair in timeGroupOrderd)
                {
                    // The setting is set to this group's range before writerCreator runs, and
                    // setting.FileName is read right after, so each group records the file its
                    // writer was made for.
                    setting.StartTimePoint = keyValuePair.Min();
                    setting.EndTimePoint = keyValuePair.Max();
                    using (var writer = writerCreator())
                    {
                        files.Add(new FileInfo(setting.FileName));

                        foreach (int key in keyValuePair.OrderBy(x => x))
                        {
                            if (canselBtnPushed) { break; }

                            // Integer division gives the percentage. The 3rd of 8 frames shows
                            // 3*100/8 = 37%.
                            msgdlg.Action = $"T {key} / {maxTimePoint}  ({++progress * 100 / numOfAllFrames}%)";
                            MainViewModel.Current.WellTableViewModel.T_Current = key;

                            // The awaited background call keeps the UI thread free, and execution
                            // continues on the UI context before the capture.
                            await Task.Run(() => { GoToSleepBackWorker(); });


                            BitmapFrame bitmap = BitmapFrame.Create(GetCaptureImage(setting.CaptureRange));
                            // Each captured frame's DPI and pixel format are copied back into the
                            // shared setting for later frames and for the caller.
                            setting.DpiX = bitmap.DpiX;
                            setting.DpiY = bitmap.DpiY;
                            setting.Format = bitmap.Format;

                            AddMovieFrame(bitmap, writer);
                        }
                    }
                }

                // If the frame loop stops before the largest time point, for example on cancel,
                // T_Current is below the maximum and the result stays false.
                if (T_Current == maxTimePoint)
                {
                    isCompleted = true; // 最後まで生成成功するとTRUE 現在欠損フレーム有りの場合FALSEで終了となっている。
                }

            }
            catch (Exception ex)
            {
                var msg = string.Empty;
                MessageBoxImage image = MessageBoxImage.Information;
                if (ex != null)
                {
                    msg = "Error: ";
                    msg += ex.Message;
                    image = MessageBoxImage.Error;
                }

                FrameWorkService.Provider.Current.WriteLog(new HandledException() { Information = this.GetType().Name, InnerException = ex });
                MessageBox.Show(msgdlg, msg, "Make Movie", MessageBoxButton.OK, image);
            }
            finally
            {
                // The group loop overwrote these values, so the caller's original range is put
                // back whether the run succeeded, failed or was cancelled.
                setting.StartTimePoint = stTime;
                setting.EndTimePoint = enTime;
                msgdlg.Close();
                // files lists every file a writer was created for, including those from a
                // cancelled or failed run.
                completedAct(isCompleted, files);
            }
        }
    }
}
