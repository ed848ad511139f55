/*
 * Exports the measurement's analysis results to ICE format. CanExecute allows it only for the
 * objective feature table over all, selected or single wells. Execute picks an output folder,
 * either the recording's report folder or one the user chooses and that passes an access check,
 * then hands it to Run. Run builds one ICEXParameter, fills its target wells and, when masks are
 * on, a callback that writes selected-projection images. It then starts ICEXporter.Run once the
 * ProgressWindow has loaded, reporting progress in that window. The window's cancellation token
 * stops the export, and the window closes through Exit when the work ends.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models.Function;
using Welbetor.LS.ICM.Model.Models.Report.ICEFormat;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using ICEXUtil = Welbetor.LS.ICM.Model.Models.Report.ICEFormat.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class MakeICECommandModel
    {
        public AnalysisDataExportViewModel FeatureTableViewModel { get; set; }

        #region Private Members
        /// <summary>
        /// Null when the recording has no report folder; Execute then asks the user for a folder
        /// instead.
        /// </summary>
        private string ReportFolder
        {
            get
            {
                return FeatureTableViewModel.Measurement.RecordingItems.ReportFolder;
            }
        }
        #endregion
        #region ICommand メンバ

        public bool CanExecute(object parameter)
        {
            bool ret = false;

            // Only these three ranges make Run's switch add target wells; any other combination
            // would reach Run with no wells.
            if (FeatureTableViewModel.FeatureTableTarget == EFeatureTableTarget.Objective)
            {
                if (FeatureTableViewModel.FeatureTableRange == EFeatureTableRange.All ||
                    FeatureTableViewModel.FeatureTableRange == EFeatureTableRange.Wells ||
                    FeatureTableViewModel.FeatureTableRange == EFeatureTableRange.Well)
                {
                    ret = true;
                }
            }

            return ret;
        }

        public void Execute(object parameter)
        {
            bool begin = false;
            string outputPath = string.Empty;

            // No report folder: ask for one. Pressing Cancel in the dialog or failing the access
            // check leaves begin false, so nothing is exported.
            if (ReportFolder == null)
            {
                using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "Please Select Output Folder.";
                    dlg.RootFolder = Environment.SpecialFolder.Desktop;
                    dlg.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    dlg.ShowNewFolderButton = true;

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string path = dlg.SelectedPath;
                        string msg;                           

                        // CheckAccessFolder fills msg with the reason on failure, and that text is
                        // shown as a warning.
                        if (FolderUtil.CheckAccessFolder(path ,out msg))
                        {
                            outputPath = path;
                            begin = true;
                        }
                        else
                        {
                            MessageBox.Show(Application.Current.MainWindow, msg, "Output Folder", 
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
            else
            {
                outputPath = ReportFolder;
                begin = true;

            }

            if (!begin)
                return;

            Run(outputPath);
        }

        private void Run(string outputFolderPath)
        {
            // Built first so its cancellation token and title can be used before the window is
            // shown.
            ProgressWindow window = new ProgressWindow
            {
                Owner = Application.Current.MainWindow
            };
            CancellationToken ct = window.cancellationTokenSource.Token;

            ICEXParameter parameter = new ICEXParameter
            {
                ExperimentFolderPath = FeatureTableViewModel.Measurement.ExperimentFolderPath,
                RecordingItems = FeatureTableViewModel.Measurement.RecordingItems,
                OutputFolderPath = outputFolderPath,
                SubFolderPrefix = FeatureTableViewModel.FeatureTableRange.ToString() + "_" + FeatureTableViewModel.FeatureTimepointSelection,
                SelectedProjectionPrefix = "_SelectedProjection",
                WholePlateFilePrefix = "[" + FeatureTableViewModel.Measurement.RecordingItems.FolderName + "]",
                ContainsMaskFiles = FeatureTableViewModel.IsIceMaskEnabled
            };

            // The viewer's current timepoint, used both to look up wells and as the single
            // timepoint for the Current selection.
            int t_current = MainViewModel.Current.ViewerViewModel.T_Current;
            switch (FeatureTableViewModel.FeatureTableRange)
            {
                case EFeatureTableRange.All:
                    {
                        foreach (WellKey key in FeatureTableViewModel.GetWellkeys_AnalysisWells(t_current))
                        {
                            parameter.AddTargetWell(key.Row, key.Column);
                        }
                    }
                    break;
                case EFeatureTableRange.Wells:
                    {
                        foreach (WellKey key in FeatureTableViewModel.GetWellkeys_SelectedWells(t_current))
                        {
                            parameter.AddTargetWell(key.Row, key.Column);
                        }
                    }
                    break;
                case EFeatureTableRange.Well:
                    {
                        // The Well range always adds exactly one key, whatever
                        // GetWellkeys_SingleSelectedWell returns.
                        WellKey key = FeatureTableViewModel.GetWellkeys_SingleSelectedWell(t_current);
                        parameter.AddTargetWell(key.Row, key.Column);
                    }
                    break;
            }

            // Also reached when All or Wells yields no keys.
            if (parameter.TargetWells.Count < 1)
            {
                ICEXUtil.ErrorMessage(Application.Current.MainWindow,
                    "No well selected. Please select exported wells.");
                return;
            }

            // Receives the progress window's title, presumably as a caption; a false result aborts
            // before the window is shown.
            if (!FeatureTableViewModel.CheckExistenceOfTargetTimepoint(window.Title))
                return;

            ApplySelectedProjection(parameter);

            // Deferred to Loaded so the export starts only after ShowDialog has shown the window,
            // which then blocks until Exit closes it.
            window.Loaded += delegate
            {
                // Three callbacks share the ref cookie: the first is empty, the second runs the
                // export and stores any exception in cookie, and the third reports the outcome
                // from it.
                ICEXUtil.RunWorker<Exception>(null,
                     (ref Exception cookie) =>
                     {
                     },
                     (ref Exception cookie) =>
                     {
                         try
                         {
                             Action runImpl = () =>
                             {
                                 // The progress callback copies message, detail and rate into the
                                 // window's controls inside DispatchSync.
                                 ICEXporter.Run(parameter, ct,
                                     (ICEXProgress progress) =>
                                     {
                                         ICEXUtil.DispatchSync(() =>
                                         {
                                             window.messageText.Text = progress.message;
                                             window.detailText.Text = progress.detail;
                                             window.progressBar.Value = progress.rate;
                                         });
                                     });
                             };

                             if (FeatureTableViewModel.FeatureTimepointSelection == EFeatureTimepointSelection.Each)
                             {
                                 // The base prefix is kept so each pass replaces the suffix rather
                                 // than appending to the last one: t = 3 gives "All_Each_T0003",
                                 // not "All_Each_T0002_T0003".
                                 string subFolderPrefixBase = parameter.SubFolderPrefix;
                                 foreach (int t in FeatureTableViewModel.EnumTimePoint())
                                 {
                                     parameter.SubFolderPrefix = subFolderPrefixBase + "_T" + t.ToString("0000");
                                     // Each pass exports exactly one timepoint into its own
                                     // prefixed output, reusing the same parameter object.
                                     parameter.TargetTimepoints = new List<int>(new int[] { t });
                                     runImpl();
                                 }
                             }
                             else if (FeatureTableViewModel.FeatureTimepointSelection == EFeatureTimepointSelection.Current)
                             {
                                 parameter.TargetTimepoints = new List<int>(new int[] { t_current });
                                 runImpl();
                             }
                             else
                             {
                                 // Any other selection leaves TargetTimepoints as the parameter
                                 // already has it.
                                 runImpl();
                             }
                         }
                         catch (Exception ex)
                         {
                             cookie = ex;
                         }
                     },
                     (ref Exception cookie) =>
                     {
                         // On failure the message is shown while the window is still open and owns
                         // it; on success the window closes first.
                         if (cookie != null)
                         {
                             if (cookie is InvalidOperationException)
                             {
                                 string message = ((InvalidOperationException)cookie).Message;
                                 ICEXUtil.ErrorMessage(window, "Generating ICE Format data failed.\n\nDetail: " + message);
                             }
                             else if (cookie is OperationCanceledException)
                             {
                                 ICEXUtil.ErrorMessage(window, "Operation canceled by user.");
                             }
                             else
                             {
                                 string message = "Unexpected error occurred. \n\nDetail: " +
                                     cookie.GetType().FullName + "\nMessage: " + cookie.Message;
                                 ICEXUtil.ErrorMessage(window, message);
                             }
                             // Exit is required to close the window: its Closing handler rejects
                             // every close until Exit has run.
                             window.Exit();
                         }
                         else
                         {
                             window.Exit();
                             ICEXUtil.InfoMessage(window, "Exporting to ICE Format has been completed.");
                         }
                     });
            };

            window.ShowDialog();
        }

        private void ApplySelectedProjection(ICEXParameter parameter)
        {
            // Selected projections are produced only together with mask export, and only when the
            // Z target is Sum or Projection with Z series values present.
            if (!FeatureTableViewModel.IsIceMaskEnabled)
            {
                return;
            }

            var aseSetting = FeatureTableViewModel.Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting;
            var zSeries = aseSetting.ZSeries;
            if ( zSeries.ItemValues == null ||
                 (aseSetting.ZTarget != ZTargetType.Sum &&
                  aseSetting.ZTarget != ZTargetType.Projection))
            {
                return;
            }

            parameter.ContainsSelectedProjection = true;
            // Given a relative name p, the source is SourceFolder/Projection/p and the output is
            // dir/p. It returns the bytes still to write: 0 if the output exists, else the source
            // length, or 0 if there is no source. With estimate true it only reports; e.g. a
            // 2,000,000-byte source and no output returns 2,000,000 either way, but only estimate
            // false converts and saves.
            parameter.MakeSelectedProjection = (bool estimate, string dir, string p) =>
            {
                string img_p = System.IO.Path.Combine(
                    System.IO.Path.Combine(FeatureTableViewModel.Measurement.RecordingItems.ImageDatabase.SourceFolder,
                                                            "Projection"), p);
                string sp_p = System.IO.Path.Combine(dir, p);

                FileInfo imgInfo = new FileInfo(img_p);
                FileInfo spInfo = new FileInfo(sp_p);

                long enc = spInfo.Exists ? 0 : (imgInfo.Exists ? imgInfo.Length : 0);
                if (!estimate && ! spInfo.Exists && imgInfo.Exists)
                {
                    var map = FeatureTableViewModel.Measurement.Protocol.Imaging.Protocol.EnabledChannels;
                    // The cursor is read from the source image itself and paired with its path, as
                    // Convert expects.
                    var sy = new KeyValuePair<string, ImageCursor>(img_p, SelectedProjectionImageConverter.GetCursor(img_p));
                    YCVImage image = SelectedProjectionImageConverter.Convert(
                        FeatureTableViewModel.Measurement,
                        sy,
                        map,
                        MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != Welbetor.LS.ICM.Model.Models.EAnalysisMode.Undetermined,
                        false);
                    // Redirecting the file name makes SaveTiffImage write to the output folder
                    // instead of over the source.
                    image.Description.FileNameFullPath = spInfo.FullName;
                    ImageDatabase.SaveTiffImage(image, TiffCompressOption.None);
                }
                return enc;
            };
        }
        #endregion
    }
}
