/*
 * Saves a measurement protocol to an XML file. The protocol is either the live one from the
 * protocol provider, when the measurement view is idle, or the protocol of the selected past
 * measurement, when the context status is HDD. Execute picks a destination path, stamps the
 * protocol's name, update and creation information, and then writes it. CanExecute and
 * CanExecute_AnalysisOnly gate the two entry points using state read from MainViewModel.Current.
 * Execute_SaveAnalysisOnly writes a copy that keeps the analysis part and drops the target,
 * imaging and post-process sections.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class SaveMeasurementProtocolCommand
    {
        public bool CanExecute(String parameter)
        {
            // Enabled in two cases. The first is an idle, connected, normal-mode protocol with a
            // lens, a sample container and all channels available. The second is an HDD protocol
            // whose viewer holds measurement data.
            return
                // Normal Measurement or Step by Step Measurement
                (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                 && MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected
                 && MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Idle
                 && MainViewModel.Current.MeasurementContextViewModel.ProtocolOperationMode.Status == EProtocolOperationMode.Normal
                 && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null
                 && MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null
                 && MainViewModel.Current.ChannelAcquisitionSettingViewModel.IsAvailableAllChannel)
                // Imaging Only Measurement
                || (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD
                    && MainViewModel.Current.ViewerViewModel.HasMeasurementData);
        }

        public void Execute(String parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter + "").ToString()
            });

            // Null unless the view is idle or an HDD protocol has a selected past measurement; in
            // that case only the trace log is written.
            MeasurementProtocol protocol = GetTargetMeasurementProtocol();
            if (protocol == null)
            {
                return;
            }

            // パスを決定
            string path = null;
            // With no parameter, the protocol goes to a fixed MeasurementProtocol.xml in the user
            // setting folder, and each such save replaces the previous one.
            if (parameter == null || String.IsNullOrEmpty(parameter))
            {
                path = Path.Combine(FolderUtil.GetUserSettingFolder(), "MeasurementProtocol.xml");
            }
            else if (parameter == "SaveAs")
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Title = "Save as Measurement Protocol";
                dialog.FileName = protocol.GetFileNameFromProtocolInformation(true, false);
                dialog.Filter = "Measurement protocol files (*.xml)|*.xml";
                dialog.DefaultExt = ".xml";

                // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves
                // path null and the check below ends the call.
                if (dialog.ShowDialog() == true)
                {
                    path = dialog.FileName;
                }
            }
            else
            {
                // Any other parameter string is taken as the file path itself.
                path = parameter;
            }

            if (path == null)
            {
                return;
            }

            // Must run before the save. It reads the existing file at path to keep its creation
            // data, and it sets the name and timestamps that the save then writes.
            UpdateProtocolInfo(protocol, path);

            // Uses the same test as GetTargetMeasurementProtocol, so the protocol stamped above is
            // the one written. The else branch is reached only when a past measurement is
            // selected, because otherwise the call has already returned.
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle)
            {
                SaveCurrentMeasurementProtocol(path);
            }
            else
            {
                SavePastMeasurementProtocol(path);
            }
        }

        private void SaveCurrentMeasurementProtocol(string path)
        {
            ProtocolProvider provider = MainViewModel.Current.ProtocolProvider;
            Measurement msrm = AppModel.CurrentInstance.Experiment.CurrentMeasurement;

            // Applies the Z analysis type check from StartRecordingCommand to the provider and the
            // current measurement before anything is written.
            StartRecordingCommand.ValidateZAnalysisType(provider, msrm);

            SetCellSamplingProtocolInfo(provider.MeasurementProtocol);
            provider.MeasurementProtocol.Save(path);

            // 装置温度パラメータを別途保存する
            MainViewModel.Current.EquipmentStatusViewModel.ISITemperature.SaveSetting();

            // Machines with the SC option unit also save the handler's temperature setting, in
            // addition to the equipment's.
            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsSCUnit)
            {
                MainViewModel.Current.EquipmentStatusViewModel.DataContextOfHandler.ISITemperature.SaveSetting();
            }
        }

        private void SavePastMeasurementProtocol(string path)
        {
            // A past protocol is written as stored, without refreshing cell sampling data and
            // without saving any temperature settings.
            MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.Protocol.MeasurementProtocol.Save(path);
        }

        /// <summary>
        /// Only S50 handling machines are affected. With isUpdateAtNoChart set to false, the
        /// parameters are refreshed only when the first thumbnail chart has at least one component.
        /// For example, with zero components and false, the protocol is left unchanged.
        /// </summary>
        public static void SetCellSamplingProtocolInfo(MeasurementProtocol protocol, bool isUpdateAtNoChart = true)
        {
            if (AppModel.CurrentInstance.EquipmentProvider.HandlingMachineType != EHandlingMachineType.S50)
            {
                return;
            }

            var thumbnailChartVM = MainViewModel.Current.ThumbnailChartViewModel1;
            if (isUpdateAtNoChart || thumbnailChartVM.ChartThumbnailVM.ChartConponentVMs.Count > 0)
            {
                if (protocol.CellSamplingProtocol == null)
                {
                    // A default cell sampling protocol is created first so the two assignments
                    // below always have an object to write into.
                    protocol.CellSamplingProtocol = CellSamplingProtocol.GenDefault();
                }
                protocol.CellSamplingProtocol.ChartViewParameter = thumbnailChartVM.GetChartViewParameter();
                protocol.CellSamplingProtocol.ExtractionParameter = thumbnailChartVM.ExtractionToolViewModel.GetExtractionParameter();
            }
        }

        public bool CanExecute_AnalysisOnly()
        {
            // Same status test as CanExecute, but without the normal-mode, lens, container and
            // channel conditions.
            bool flag1 = (
                            // Normal Measurement or Step by Step Measurement
                            (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                             && MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected
                             && MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Idle)
                            // Imaging Only Measurement
                            || (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD
                                && MainViewModel.Current.ViewerViewModel.HasMeasurementData)
                        );

            MeasurementProtocol protocol = GetTargetMeasurementProtocol();
            // Saving analysis only also needs an analysis protocol with DoAnalyze set.
            bool flag2 = protocol != null && protocol.AnalysisProtocol != null && protocol.AnalysisProtocol.DoAnalyze;

            return flag1 && flag2;
        }

        public void Execute_SaveAnalysisOnly(String path, string description)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = "Execute()",
                Information = (path + "").ToString()
            });

            // A null or empty path ends the call quietly. The protocol fetched next is assumed to
            // exist, as CanExecute_AnalysisOnly requires.
            if (path == null || path == "")
            {
                return;
            }

            MeasurementProtocol protocol = GetTargetMeasurementProtocol();
            // The name and description are stamped on the original protocol, so the in-memory
            // protocol also takes them, not only the written copy.
            UpdateProtocolInfo(protocol, path, description);

            // Cleared sections are removed from a clone so the live protocol keeps its target,
            // imaging and post-process settings.
            MeasurementProtocol clone = protocol.Clone() as MeasurementProtocol;
            clone.MeasurementTarget = null;
            clone.ImagingProtocol = null;
            clone.PostProcessList = null;
            clone.Save(path);
        }

        /// <summary>
        /// The idle test reads MeasurementViewModel, while the HDD test reads
        /// MeasurementContextViewModel. Any other state returns null.
        /// </summary>
        private MeasurementProtocol GetTargetMeasurementProtocol()
        {
            MeasurementProtocol protocol = null;
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle)
            {
                protocol = MainViewModel.Current.ProtocolProvider.MeasurementProtocol;
            }
            else if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD
                     && MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement != null)
            {
                protocol = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.Protocol.MeasurementProtocol;
            }
            return protocol;
        }

        /// <summary>
        /// A null description leaves the existing description unchanged, while an empty string
        /// replaces it.
        /// </summary>
        private void UpdateProtocolInfo(MeasurementProtocol protocol, String path, string description = null)
        {
            DateTime now = DateTime.Now;
            protocol.ProtocolInformation.Name = System.IO.Path.GetFileNameWithoutExtension(path);
            protocol.ProtocolInformation.LastUpdateTime = now;
            protocol.ProtocolInformation.LastUpdateUser = Environment.UserName;
            if (description != null)
            {
                protocol.ProtocolInformation.Description = description;
            }

            try
            {
                // When a file is being overwritten, its stored creation time and user are kept, so
                // only the update fields change.
                if (File.Exists(path)) //上書き保存
                {
                    MeasurementProtocol oldProtocol = MeasurementProtocol.Load(path, ProtocolUpdater.Execution);
                    protocol.ProtocolInformation.CreateTime = oldProtocol.ProtocolInformation.CreateTime;
                    protocol.ProtocolInformation.CreateUser = oldProtocol.ProtocolInformation.CreateUser;
                }
                else //新規作成
                {
                    protocol.ProtocolInformation.CreateTime = now;
                    protocol.ProtocolInformation.CreateUser = Environment.UserName;
                }
            }
            catch (Exception exception)
            {
                // If the existing file can't be loaded, the protocol is treated as newly created
                // and the exception is logged instead of being thrown.
                protocol.ProtocolInformation.CreateTime = now;
                protocol.ProtocolInformation.CreateUser = Environment.UserName;
                FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = GetType().ToString(),
                    MethodName = "UpdateProtocolInfo()",
                    Information = exception.ToString()
                });
            }
        }
    }
}
