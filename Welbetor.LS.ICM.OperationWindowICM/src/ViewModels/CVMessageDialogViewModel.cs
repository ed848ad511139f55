/*
 * Exports alarm diagnostics to a desktop folder named after the alarm's occurrence time when the
 * alarm dialog's output-log button is clicked. The handler reads the alarm from the dialog's Tag
 * and builds the folder path. It then captures the screen and copies a screenshot, the alarm text,
 * a system-information file with its stylesheet, and a syslog into the folder. Next it creates an
 * empty comment text file, opens the folder in Explorer, and updates the dialog. Any exception
 * inside the try block is logged and leaves the dialog's button and text unchanged.
 */
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Holds the names and paths used by the export; WorkSyslogPathFile and TargetLogName must be
    /// set before BtnOutputLogClick runs, since both feed the syslog copy.
    /// </summary>
    internal class CVMessageDialogViewModel : Window
    {
        internal string TargetLogName { get; set; }

        internal string TargetPathLog { get; set; }
        internal string WorkSyslogPathFile { get; set; }

        internal readonly long LOG_EXTRACT_BYTE = 102400;
        internal readonly string DESKTOP_FOLDER = "CVSysRep";
        internal readonly string OUTPUT_LOG_PREFIX = "OutputLog_";

        internal readonly string ALARM_CONTENT_TXT = "AlarmScreenContent.txt";

        internal readonly string MAIN_SCREEN_PNG = "MainScreenWhenAlarmOccurs.png";
        internal readonly string MAIN_SCREEN_ALARM_PNG = "AlarmDisplayScreen.png";
        internal readonly string SYSTEM_INFOMATION_NAME = "SystemInfomation";

        internal readonly string SYSTEM_INFOMATION_STYLESHEET = $"{nameof(CVSystemProf)}.xslt";

        internal readonly string ALARM_TEMPORARY = "AlarmTemporary";

        internal readonly string PICTOGRAM_OUTPUTLOG_ = "../../Resources/Pictogram/outline_browser_updated_black_24dp.png";

        /// <summary>
        /// Evaluated once when the instance is created, from the current measurement context; for
        /// example product "A" and serial "1" give "SysProf_A_1_", and later context changes are
        /// not reflected.
        /// </summary>
        internal readonly string OUTPUTLOG_FILEPREFIX = $"SysProf_{AppModel.CurrentInstance.MeasurementContextViewModel.ProductID}_{AppModel.CurrentInstance.MeasurementContextViewModel.SerialNumber}_";

        internal readonly string SCREENSHOT_FILEPREFIX = $"ScreenShot_{AppModel.CurrentInstance.MeasurementContextViewModel.ProductID}_{AppModel.CurrentInstance.MeasurementContextViewModel.SerialNumber}_";

        /// <summary>
        /// Resolved once at construction; every source file except the stylesheet and syslog is
        /// read from this folder.
        /// </summary>
        internal readonly string USER_WORK = FolderUtil.GetUserWork();

        internal CVMessageDialogViewModel()
        {
        }

        internal void BtnOutputLogClick(CVMessageDialog md)
        {
            // This and the path building run before the try block, so a Tag that is not an
            // AlarmBase fails outside the logging catch below.
            var info = (md.Tag as AlarmBase);
            // Result is Desktop\CVSysRep\OutputLog_ followed by the occurrence time in the
            // file-name format, so each alarm gets its own folder.
            var folderPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), DESKTOP_FOLDER),
                                          OUTPUT_LOG_PREFIX + info.Occurred.ToString(CV1000DateFormat.FileNameFormat));

            Provider.Current.WriteLog(new OperationLog() { Information = $"[{md.btnOutputLog.Content?.ToString()}] button clicked. destination path={folderPath}" });

            try
            {
                // Succeeds when the folder already exists, so a repeated export for the same alarm
                // reuses it, and the copies below overwrite with their true flag.
                Directory.CreateDirectory(folderPath);
                // 画面load時に取って置くと、ダイアログ表示の前面にダイアログが表示されてしまう。
                // シンプルに取得タイミングを押下時にしてしまう。
                MakeSystemAnalysisReportCommand.SnapScreenCapture(Path.Combine(folderPath, this.SCREENSHOT_FILEPREFIX + MAIN_SCREEN_ALARM_PNG));
                // The main-screen screenshot must already exist in the work folder under the same
                // prefixed name; only the alarm-screen capture is taken at click time.
                string mainscreen = this.SCREENSHOT_FILEPREFIX + MAIN_SCREEN_PNG;
                File.Copy(Path.Combine(USER_WORK, mainscreen), Path.Combine(folderPath, mainscreen), true);
                File.Copy(Path.Combine(USER_WORK, OUTPUTLOG_FILEPREFIX + ALARM_CONTENT_TXT), Path.Combine(folderPath, OUTPUTLOG_FILEPREFIX + ALARM_CONTENT_TXT), true);
                // If no entry name contains the system-information text, First throws and the
                // catch logs the failure; if several match, only the first enumerated one is
                // copied.
                var systemInfomation = Directory.EnumerateFileSystemEntries(USER_WORK, $"*{this.SYSTEM_INFOMATION_NAME}*", SearchOption.TopDirectoryOnly);
                File.Copy(systemInfomation.First(), Path.Combine(folderPath, Path.GetFileName(systemInfomation.First())), true);
                // The stylesheet comes from the application startup folder rather than the work
                // folder and keeps its name in the export.
                File.Copy(Path.Combine(FolderUtil.GetAppStartupFolder(), this.SYSTEM_INFOMATION_STYLESHEET), Path.Combine(folderPath, this.SYSTEM_INFOMATION_STYLESHEET), true);
                // Like the copies above, this one overwrites an existing target file.
                File.Copy(this.WorkSyslogPathFile, Path.Combine(folderPath, this.OUTPUTLOG_FILEPREFIX + this.TargetLogName), true);

                // コメント用ファイル作成
                using (var sw = new StreamWriter(Path.Combine(folderPath, LocalizeResource.Properties.Resources.DIALOG_ALARM_BTN_OutputLog_COMMENTTEXT + ".txt"), false, Encoding.UTF8))
                {
                }

                // エクスプローラ起動
                ExplorerLauncher.Launch(folderPath);

                // Reached only when every copy and the Explorer launch succeed; the text then
                // shows the destination and the button is disabled against a second export.
                md.txtOutputLog.Text = string.Format(LocalizeResource.Properties.Resources.DIALOG_ALARM_BTN_OutputLog_ToolTip_AFTER, folderPath);
                md.btnOutputLog.IsEnabled = false;
            }
            catch (Exception e)
            {
                // Files already copied stay in the folder, and the button remains enabled so the
                // export can be tried again.
                Provider.Current.WriteLog(new HandledException() { Information = "Failed class OutputLogClick", InnerException = e });
            }
        }

    }
}
