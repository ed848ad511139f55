/*
 * Saves a measurement protocol to XML. In protocol mode it saves the live protocol of the current
 * measurement, and in viewer mode the protocol of the selected past measurement. Execute first
 * resolves the target path from its parameter, then stamps the protocol's name, update time and
 * user. If a file already exists at that path, its creation time and user are carried over, and
 * then the protocol is saved. The analysis-only path stamps the same protocol the same way, then
 * saves a clone from which the measurement target, imaging protocol and post-process list have
 * been removed. GetTargetMeasurementProtocol and UpdateProtocolInfo are shared by both paths, and
 * the stamping changes the in-memory protocol before anything is written.
 */
using Microsoft.Win32;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using System;
using System.IO;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Exposes CanExecute and Execute taking a string, plus analysis-only variants, rather than
    /// implementing ICommand.
    /// </summary>
    public class SaveMeasurementProtocolCommand
    {
        #region 実行可能状態判定

        // '非測定中'&&【Protocol Mode】&&【協有体の設定が完了している】なら実行可能。
        public bool CanExecute(string parameter)
        {
            // && binds tighter than ||. The command is enabled either when all five protocol-mode
            // conditions hold (not measuring, equipment Keep, protocol mode, objective lens and
            // sample container chosen), or when in viewer mode with measurement data loaded.
            return (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.UnMeasuring
               && MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Keep
               && MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.ProtocolMode
               && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null
               && MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null
               || MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.ViewerMode && MainViewModel.Current.ViewerViewModel.HasMeasurementData);
        }

        #endregion

        #region 実行主処理

        public void Execute(string parameter)
        {
            // コマンドログ
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString()
            });

            // Stays null when the Save As dialog is cancelled, and the method then returns before
            // touching the protocol.
            string path = null;

            // Parameterがnull||""ならそのまま上書き。
            if (parameter == null || string.IsNullOrEmpty(parameter))
            {
                // A null or empty parameter overwrites the default MeasurementProtocol.xml in the
                // user setting folder without asking.
                path = System.IO.Path.Combine(FolderUtil.GetUserSettingFolder(), "MeasurementProtocol.xml");
            }
            // Parameterが"SaveAs"ならダイアログを表示する。
            else if (parameter == "SaveAs")
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Title = "Save as Measurement Protocol";
                sfd.FileName = "MeasurementProtocol.xml";
                sfd.Filter = "Measurement protocol files (*.xml)|*.xml";
                sfd.DefaultExt = ".xml";

                // The WPF SaveFileDialog returns a nullable bool, and only a true result supplies
                // a path.
                if (sfd.ShowDialog() == true)
                {
                    path = sfd.FileName;
                }
            }
            else
            {
                // Any other parameter value is taken as the target path as it is.
                path = parameter;
            }

            // 保存先が決定してなければ終了。
            if (path == null)
            {
                return;
            }

            // 協定名,Timestamp,協定変更回数の更新をしてから保存
            MeasurementProtocol protocol = GetTargetMeasurementProtocol();
            // No target protocol exists when neither mode applies or no past measurement is
            // selected, and nothing is saved then.
            if (protocol == null)
            {
                return;
            }
            // Stamping happens before the mode check, on the same object that the matching Save
            // method below writes.
            UpdateProtocolInfo(protocol, path);

            // Contextの状態によって、現在計測中の処理として保存 or 過去計測の処理として保存
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.ProtocolMode)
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
            // In protocol mode this is the same MeasurementProtocol that
            // GetTargetMeasurementProtocol returned, so the stamped name and times are what gets
            // saved.
            ProtocolProvider pp = MainViewModel.Current.ProtocolProvider;

            Measurement currentMeasure = AppModel.CurrentInstance.Experiment.CurrentMeasurement;

            // UI上で変更されたZSliceAnalysisTypeの値を適切なprotocolに反映させる。
            StartRecordingCommand.ValidateZAnalysisType(pp, currentMeasure);


            // Settingの保存は毎回頀?る。?
            pp.MeasurementProtocol.Save(path);
            // The temperature setting is saved alongside the protocol every time.
            MainViewModel.Current.EquipmentStatusViewModel.ISITemperature.SaveSetting();
        }

        private void SavePastMeasurementProtocol(string path)
        {
            // Viewer-mode save writes the selected past measurement's protocol in place at the
            // chosen path.
            MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.Protocol.MeasurementProtocol.Save(path);
        }

        #endregion 実行主処理

        #region Analysisのみの保存をする時に使うものたち

        /// <summary>
        /// ＵＩの状況からAnalysisのみの場合に保存コマンドを実行可能状態に
        /// </summary>
        /// <returns>場合に保存コマンドを実行可能かどうか</returns>
        public bool CanExecute_AnalysisOnly()
        {
            //計測中でなく前回解析計測のものと設定復帰が行われている、もしくはモニタ中
            bool cond1 = MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.UnMeasuring &&
                            MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Keep &&
                            MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.ProtocolMode ||
                MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.ViewerMode && MainViewModel.Current.ViewerViewModel.HasMeasurementData;

            //現在 Protocol.DoAnalyze が true (すでに解析選択済み)である
            var protocol = GetTargetMeasurementProtocol();
            // Each reference is checked in turn so a missing protocol or analysis section yields
            // false rather than an exception.
            bool cond2 = (protocol != null) && (protocol.AnalysisProtocol != null) && (protocol.AnalysisProtocol.DoAnalyze);

            // Both flags are already computed, so the non-short-circuit & gives the same result as
            // &&.
            return cond1 & cond2;
        }


        /// <summary>
        /// Analysisのみの保存
        /// </summary>
        public void Execute_SaveAnalysisOnly(string path, string description)
        {
            // コマンドログ
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (path ?? "").ToString()
            });


            // 保存先が決定してなければ終了。
            if (path == null || path == "")
            {
                return;
            }

            // 協定名,Timestamp,協定変更回数の更新をしてから保存
            var protocol = GetTargetMeasurementProtocol();
            // The description is written only when non-null. The stamping changes the live
            // protocol, not just the saved copy.
            UpdateProtocolInfo(protocol, path, description);

            //Analysisだけのprotocolに付加情報もつけて書き出す
            var prot_analysis = protocol.Clone() as MeasurementProtocol;

            // The sections are cleared on the object returned by Clone, so the protocol in use
            // keeps them. The file holds only the information and analysis parts.
            prot_analysis.MeasurementTarget = null;
            prot_analysis.ImagingProtocol = null;
            prot_analysis.PostProcessList = null;

            prot_analysis.Save(path);
        }


        #endregion Analysisのみの保存をする時に使うものたち

        #region private function

        /// <summary>
        /// Protocol mode is read from MeasurementViewModel, while viewer mode is read from
        /// MeasurementContextViewModel, matching the checks in Execute and CanExecute.
        /// </summary>
        private MeasurementProtocol GetTargetMeasurementProtocol()
        {
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.ProtocolMode)
            {
                return MainViewModel.Current.ProtocolProvider.MeasurementProtocol;
            }
            else if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.ViewerMode)
            {
                if (MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement != null)
                {
                    return MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.Protocol.MeasurementProtocol;
                }
            }

            return null;
        }

        // Protocolが持つ協定名,Timestamp,協定変更回数を設定する。
        private void UpdateProtocolInfo(MeasurementProtocol protocol, string path, string description = null)
        {
            DateTime now = DateTime.Now;

            // The protocol is named after the file, so "C:\p\MyProt.xml" gives "MyProt".
            protocol.ProtocolInformation.Name = System.IO.Path.GetFileNameWithoutExtension(path);
            protocol.ProtocolInformation.LastUpdateTime = now;
            protocol.ProtocolInformation.LastUpdateUser = System.Environment.UserName;

            // A null description keeps the existing one, and an empty string clears it.
            if (null != description)
            {
                protocol.ProtocolInformation.Description = description;
            }

            try
            {
                // When overwriting, the creation time and user come from the file on disk, so only
                // the update fields change across saves. The loaded copy is otherwise discarded.
                if (File.Exists(path))
                {
                    // ProtocolUpdater.Execution is passed to the load so an existing file can be
                    // read before its creation fields are copied.
                    MeasurementProtocol prot = MeasurementProtocol.Load(path, ProtocolUpdater.Execution);

                    protocol.ProtocolInformation.CreateTime = prot.ProtocolInformation.CreateTime;
                    protocol.ProtocolInformation.CreateUser = prot.ProtocolInformation.CreateUser;
                }
                else
                {
                    protocol.ProtocolInformation.CreateTime = now;
                    protocol.ProtocolInformation.CreateUser = System.Environment.UserName;
                }
            }
            catch (Exception e)
            {
                // A file that cannot be read is treated like a new one: creation is stamped now,
                // the error is written to the trace log, and the save still goes ahead.
                protocol.ProtocolInformation.CreateTime = now;
                protocol.ProtocolInformation.CreateUser = System.Environment.UserName;
                FrameWorkService.Provider.Current.WriteLog(
                    new TraceLog
                    {
                        ClassName = this.GetType().ToString(),
                        MethodName = "UpdateProtocolInfo()",
                        Information = e.ToString()
                    });
            }
        }

        #endregion related private method functions
    }
}
