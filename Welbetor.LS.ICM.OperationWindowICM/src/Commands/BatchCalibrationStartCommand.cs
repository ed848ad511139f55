/*
 * Runs flat-field and chromatic-aberration calibrations in one batch for each objective lens
 * checked in a settings dialog, using protocol XML files stored in one folder per calibration
 * mode. Execute saves the user's measurement protocol and clears its areas, then for every lens
 * and mode loads each stored protocol whose objective matches the lens by magnification and runs
 * BatchExecute on a thread-pool task. BatchExecute calls PreSetProtocol, which builds and loads a
 * temporary protocol, moves the stage, picks a focus channel and runs a Z search, then starts the
 * matching calibration command and waits on an AutoResetEvent that the command signals. All
 * UI-bound calls go through the application dispatcher while waiting happens off the UI thread.
 * Results are gathered into one summary message box, and everything shares the application-wide
 * MainViewModel and AppModel instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Welbetor.LS.ICM.CoreEngine;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
	/// <summary>
	/// バッチキャリブレーション実行コマンド
	/// </summary>
	public class BatchCalibrationStartCommand
	{
        /// <summary>
        /// Caption for every message box this command shows.
        /// </summary>
        private const string title = "Batch Calibration Command";
        /// <summary>
        /// Length of one wait pass in BatchExecute, not a total limit: the wait repeats while the
        /// measurement or the command is still busy, so a run ends as Timeout only after a 1000 ms
        /// pass with no signal and both found idle (or the command in Error).
        /// </summary>
        private const int TIMEOUT_MS = 1000;
        /// <summary>
        /// Selects the calibration command and protocol folder; its ToString text is stored as each
        /// result's CalibrationType.
        /// </summary>
        private enum Mode
        {
            FlatField,
            ChromaticAberration,
        }
        /// <summary>
        /// FFC&ChromaticAberration実行に必要なパラメータ
        /// </summary>
        private class Parameter
        {
            /// <summary>
            /// Calibrationの種別
            /// </summary>
            public Mode CalibrationMode { get; set; }
            /// <summary>
            /// 設定ファイルが保管されたフォルダ
            /// </summary>
            public string SettingFileFolder { get; set; }
            /// <summary>
            /// キャリブレーションを実行するターゲット
            /// </summary>
            public Func<ImagingProtocol, ObjectiveLens, Mode, CalibrationResult> DoWork { get; set; }
        }
        /// <summary>
        /// 測定設定ビューモデルを設定する。
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }
        /// <summary>
        /// Must be set before Execute runs, because the ImagingProtocol getter reads through it and
        /// is used for the center field and the focus channel.
        /// </summary>
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }
        public MeasurementViewModel MeasurementViewModel { private get; set; }
        private ImagingProtocolProvider ProtocolProvider
        {
            get
            {
                return MeasurementSettingArias.Target.Imaging;
            }
        }
        /// <summary>
        /// Read through the alias on every access with no caching, so each call sees whatever
        /// protocol the alias target holds at that moment.
        /// </summary>
        private ImagingProtocol ImagingProtocol
        {
            get
            {
                return MeasurementSettingArias.Target.Imaging.Protocol;
            }
        }
        /// <summary>
        /// Looks up the time-lapse measurement sequencer on each access.
        /// </summary>
        private IRecordable worker
        {
            get
            {
                return MainViewModel.Current.MainCommands.GetMeasurementSequencer(typeof(TimeLapseWorker));
            }
        }
        /// <summary>
        /// 現在の実験データ
        /// </summary>
        private Experiment experiment
        {
            get
            {
                return AppModel.CurrentInstance.Experiment;
            }
        }
        /// <summary>
        /// 装置プロバイダ
        /// </summary>
        private EquipmentProvider EquipmentProvider
        {
            get
            {
                return AppModel.CurrentInstance.EquipmentProvider;
            }
        }
        /// <summary>
        /// Enabled only when both underlying calibration commands can run, whichever modes the user
        /// later picks in the dialog.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return MainViewModel.Current.MenuCommands.FlatFieldCalibrationStartCommand.CanExecute(null) &&
                MainViewModel.Current.MenuCommands.AffineParameterCalculationStartCommand.CanExecute(null);
        }
		/// <summary>
		/// バッチキャリブレーションを実行する
		/// </summary>
        public async void Execute(object parameter)
        {
            // Reused for each message text built in Execute.
            StringBuilder sb = null;
            BatchImageCalibrationSettingViewModel viewSetting = null;
            bool? dialogResult;

            // Reopens the settings dialog each time the user presses OK with settings that fail
            // validation, listing every CheckMessages line; the loop exits on a valid OK or any
            // other dialog result.
            while(true)
            {
                var dialog = new BatchImageCalibrationSettingWindow(EquipmentProvider);
                dialog.Owner = Application.Current.MainWindow;
                dialogResult = dialog.ShowDialog();
                viewSetting = dialog.ViewModel;
                dialog = null;

                if (dialogResult == true && !viewSetting.CanRun)
                {
                    sb = new StringBuilder();
                    foreach (var m in viewSetting.CheckMessages)
                    {
                        sb.AppendLine(m);
                    }
                    MessageBox.Show(Application.Current.MainWindow, sb.ToString(), title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    break;
            }
            // Cancelling leaves the protocol and map untouched, since nothing has been saved or
            // cleared yet.
            if (dialogResult == false)
            {
                return;
            }

            try
            {
                // Pairs every configured lens with every dialog item and keeps lenses whose
                // product name equals a checked item; e.g. configured lenses named A and B with
                // only B checked gives just B. The query is lazy and is evaluated again by Count()
                // and by the foreach.
                var lenses = EquipmentProvider.Config.ObjectiveLenses.SelectMany(lens => viewSetting.ObjectiveLensSources.SelectableItems, (lens, selectedItem) => new { lens, selectedItem }).Where(a => a.selectedItem.Checked.HasValue && a.selectedItem.Checked.Value && a.lens.ProductInformation.Name == a.selectedItem.Item).Select(a => a.lens);
                // No matching lens stops here, before the user's protocol is saved or its areas
                // removed.
                if (lenses.Count() < 1)
                {
                    sb = new StringBuilder();
                    sb.Append("Lens item is miss match.");
                    MessageBox.Show(Application.Current.MainWindow, sb.ToString(), title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Flat-field protocols, when chosen, always run before chromatic-aberration ones
                // for each lens, and both modes use BatchExecute.
                var paramset = new List<Parameter>();
                if (viewSetting.DoFlatFieldCorrection)
                {
                    paramset.Add(new Parameter { CalibrationMode = Mode.FlatField, SettingFileFolder = FolderUtil.GetFlatFieldCalibrationProtocolFolder(), DoWork = BatchExecute });
                }
                if (viewSetting.DoAffineCaluculation)
                {
                    paramset.Add(new Parameter { CalibrationMode = Mode.ChromaticAberration, SettingFileFolder = FolderUtil.GetChromaticAberrationCalibrationProtocolFolder(), DoWork = BatchExecute });
                }
                // Taken before the areas are removed; every stored protocol is later given this
                // one field so the stage returns to the user's position. First throws on an empty
                // area, which the outer catch reports.
                var centerField = ImagingProtocol.OneArea.Fields.First();
                // The user's protocol is saved here, with its areas, and reloaded after every
                // calibration and at the end. This file is overwritten on each run.
                var userMesFilePath = Path.Combine(FolderUtil.GetCalibrationFolder(), "UserSettingForBatchCalibration.xml");
                // Saving must come before RemoveAllAreaCommand, otherwise the areas could not be
                // restored afterwards.
                MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(userMesFilePath);
                MainViewModel.Current.MapViewModel.RemoveAllAreaCommand.Execute(null);

                var results = new List<CalibrationResult>();
                // Set when a lens has no stored protocol for a mode or a calibration is cancelled;
                // it breaks out of all three loops.
                var stop = false;
                foreach (var lens in lenses)
                {
                    foreach (var param in paramset)
                    {
                        // Loads every XML file in the mode's folder and keeps protocols listing an
                        // objective of the same magnification as the lens; a protocol with two
                        // such objectives is yielded twice. Being lazy, each Count() and foreach
                        // loads the files again.
                        var fileNames = Directory.GetFiles(param.SettingFileFolder, "*.xml");
                        var mesQ = fileNames.Select(a => new { filePath = a, p = MeasurementProtocol.Load(a) }).SelectMany(a => a.p.ImagingProtocol.ObjectiveList, (a, l) => new { a, l }).Where(a => a.l.Magnification == lens.Magnification).Select(a => a.a.p);
                        // A missing protocol is reported as a result with a message and ends the
                        // whole batch, not just this lens.
                        if (mesQ.Count() < 1)
                        {
                            results.Add(new CalibrationResult { CalibrationType = param.CalibrationMode.ToString(), Messages = new List<string> { "Can not find MeasurementProtocol for " + lens.Magnification + "x lens." } });
                            stop = true;
                            break;
                        }
                        foreach (var mes in mesQ)
                        {
                            //チャンネル情報
                            MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(userMesFilePath);
                            // Replaces the stored protocol's area with the user's center field;
                            // PreSetProtocol reads that field's X and Y to position the stage.
                            mes.ImagingProtocol.OneArea = new Area { Fields = new List<Field> { centerField } };
                            // Runs off the UI thread so the blocking waits in BatchExecute and
                            // PreSetProtocol do not freeze the window while awaiting.
                            var mr = await Task.Run(() =>
                            {
                                // Starts as Unknown; any exception from the work is logged and
                                // turned into an Error result carrying the exception instead of
                                // ending the batch.
                                var r = new CalibrationResult { Status = CalibrationResult.EResultPattern.Unknown };
                                try
                                {
                                    r = param.DoWork(mes.ImagingProtocol, lens, param.CalibrationMode);
                                }
                                catch (Exception e)
                                {
                                    Provider.Current.WriteLog(new HandledException { Information = GetType().Name, InnerException = e });
                                    r.Status = CalibrationResult.EResultPattern.Error;
                                    r.Exception = e;
                                }
                                return r;
                            });
                            var res = mr;
                            res.CalibrationType = param.CalibrationMode.ToString();
                            // Skip comes from PreSetProtocol finding no channel shared with the
                            // user's protocol; such runs are left out of the summary.
                            if (res.Status == CalibrationResult.EResultPattern.Skip)
                            {
                                continue;
                            }
                            res.LensInfo = lens.ProductInformation.Name;
                            // With several protocols for one lens, the light-source names are
                            // appended to tell the rows apart; channels named A and B give "A B"
                            // after the trailing separator is trimmed.
                            if (mesQ.Count() > 1)
                            {
                                var sep = ' ';
                                foreach (var ch in mes.ImagingProtocol.ChannelList)
                                {
                                    res.ChannelInfo += ch.LightSource.Name + sep;
                                }
                                res.ChannelInfo = res.ChannelInfo.TrimEnd(sep);
                            }
                            results.Add(res);
                            // A cancelled calibration is still reported, then the batch stops.
                            if (res.Status == CalibrationResult.EResultPattern.Cancel)
                            {
                                stop = true;
                                break;
                            }
                        }
                        if (stop)
                            break;
                    }
                    if (stop)
                        break;
                }
                // Restores the user's protocol once the batch ends, stopped early or not.
                MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(userMesFilePath);

                // One summary line per collected result, including missing-protocol entries.
                sb = new StringBuilder();
                sb.AppendLine("Result");
                foreach (var result in results)
                {
                    sb.AppendLine("  " + result.ShortInfo());
                }
                MessageBox.Show(Application.Current.MainWindow, sb.ToString(), title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception outside the per-calibration catch ends the batch with the error
                // text shown.
                Provider.Current.WriteLog(new HandledException { Information = GetType().Name, InnerException = ex });
                MessageBox.Show(Application.Current.MainWindow, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns Skip when the preset fails, otherwise the result delivered through the command's
        /// BatchFinished callback, or an Error marked Timeout when the command goes idle without
        /// signalling.
        /// </summary>
        private CalibrationResult BatchExecute(ImagingProtocol srcIp, ObjectiveLens srcLens, Mode mode)
        {
            CalibrationResult result = new CalibrationResult();

            if (!PreSetProtocol(srcIp, srcLens, mode))
            {
                result.Status = CalibrationResult.EResultPattern.Skip;
                return result;
            }

            IBatchExecutabule cmd = null;
            // Both commands expose the same batch interface, so only the choice of instance
            // depends on the mode.
            switch(mode)
            {
                case Mode.FlatField:
                    cmd = MainViewModel.Current.MenuCommands.FlatFieldCalibrationStartCommandBase;
                    break;
                case Mode.ChromaticAberration:
                    cmd = MainViewModel.Current.MenuCommands.AffineParameterCalculationStartCommandBase;
                    break;
            }
            try
            {
                // The handle is attached before the command starts so the command can signal it;
                // the using block disposes it once the wait ends.
                using (var waitHandle = cmd.WaitHandleForBatch = new AutoResetEvent(false))
                {
                    // The callback overwrites the captured local, so the return below sees
                    // whatever result the command delivered.
                    cmd.BatchFinished = res => result = res;
                    Exception exception = null;
                    // The command starts on the UI thread; its exception is captured there and
                    // rethrown on this thread so Execute's task catch records it as Error.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            cmd.BatchExecute();
                        }
                        catch(Exception e)
                        {
                            exception = e;
                        }
                    });
                    if (exception != null)
                    {
                        throw exception;
                    }
                    // Waits at least one pass; a signal returns the callback's result, otherwise
                    // another pass follows while the measurement is not Idle or the command is
                    // neither Idle nor Error.
                    do {
                        if (cmd.WaitHandleForBatch.WaitOne(TIMEOUT_MS))
                        {
                            return result;
                        }
                    }
                    while ((MeasurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.Idle) || (cmd.Status != EImageCalibrationStatus.Idle && cmd.Status != EImageCalibrationStatus.Error));
                    result.Messages = new List<string> { "Timeout" };
                    result.Status = CalibrationResult.EResultPattern.Error;
                }
            }
            finally
            {
                // Runs on every exit path, detaching the callback and the disposed handle from the
                // shared command.
                cmd.BatchFinished = null;
                cmd.WaitHandleForBatch = null;
            }

            return result;
        }

        /// <summary>
        /// Clones the current protocol, keeps only channels whose light source also appears in
        /// srcIp, copies srcIp's settings and the single lens, saves and loads the result, moves
        /// the stage, selects a focus channel and runs a Z search. Returns false, and changes
        /// nothing, when no channel is shared.
        /// </summary>
        private bool PreSetProtocol(ImagingProtocol srcIp, ObjectiveLens srcLens, Mode mode)
        {
            var mesProtocol = MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Clone() as MeasurementProtocol;

            List<Channel> chs = new List<Channel>();
            var chNo = 1;
            foreach (var ch in mesProtocol.ImagingProtocol.ChannelList)
            {
                // Single throws when srcIp has two channels with this light-source name; that
                // exception becomes an Error result in Execute.
                var q = srcIp.ChannelList.Where(c => c.LightSource.Name == ch.LightSource.Name);
                if (q.Count() >= 1)
                {
                    var orgCh = q.Single();
                    ch.LightSource.Power = orgCh.LightSource.Power;
                    ch.LightSource.Exposure = orgCh.LightSource.Exposure;
                    ch.CameraSetting.Gain = orgCh.CameraSetting.Gain;
                    // A dummy camera forces binning 1 instead of copying the stored value.
                    if (MainViewModel.Current.AppModel.SettingProvider.User.DebugParameter.UseDummyCamera)
                    {
                        ch.CameraSetting.Binning = 1;
                    }
                    else
                    {
                        ch.CameraSetting.Binning = orgCh.CameraSetting.Binning;
                    }
                    // Kept channels are renumbered from 1 in the current protocol's order; current
                    // channels A, B, C with only A and C in srcIp become A=1, C=2.
                    ch.Number = chNo++;
                    chs.Add(ch);
                }
            }
            if (chs.Count() < 1)
            {
                return false;
            }
            mesProtocol.ImagingProtocol.ChannelList.Clear();
            mesProtocol.ImagingProtocol.ChannelList.AddRange(chs);

            // The remaining settings come from the stored protocol, and the objective list is
            // reduced to the lens being calibrated.
            mesProtocol.ImagingProtocol.PinholeDiskSetting.Speed = srcIp.PinholeDiskSetting.Speed;
            mesProtocol.ImagingProtocol.ChannelList.DoLaserEnhancement = srcIp.ChannelList.DoLaserEnhancement;
            mesProtocol.ImagingProtocol.FlatFieldCorrectSetting.DoCorrection = srcIp.FlatFieldCorrectSetting.DoCorrection;
            mesProtocol.ImagingProtocol.FlatFieldCorrectSetting.DoGeometricCorrection = srcIp.FlatFieldCorrectSetting.DoGeometricCorrection;
            mesProtocol.ImagingProtocol.ZSetting = srcIp.ZSetting;
            mesProtocol.ImagingProtocol.FocusSetting = srcIp.FocusSetting;
            mesProtocol.ImagingProtocol.ObjectiveList.Clear();
            mesProtocol.ImagingProtocol.ObjectiveList.Add(srcLens);
            mesProtocol.ImagingProtocol.TimelapsSetting = srcIp.TimelapsSetting;
            mesProtocol.ImagingProtocol.ImageFileInfo = srcIp.ImageFileInfo;
            // Written on every call, overwriting the previous preset.
            var expFilePath = Path.Combine(FolderUtil.GetCalibrationFolder(), "BatchCalibrationPreSet.xml");
            mesProtocol.Save(expFilePath);

            Exception exception = null;
            // Loading and stage moves are UI-bound; X and Y come from the single field set in
            // Execute.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(expFilePath);
                    MainViewModel.Current.FieldOverViewModel.XPos_um = srcIp.OneArea.Fields.First().X;
                    MainViewModel.Current.FieldOverViewModel.YPos_um = srcIp.OneArea.Fields.First().Y;
                }
                catch(Exception e)
                {
                    exception = e;
                }
            });
            if(exception != null)
            {
                throw exception;
            }

            //優先波長
            var priorityLambda = new[] { 488, 561, 405, 640 };
            // Laser names in priority order, one per entry of priorityLambda.
            var priorities = new List<string>();
            foreach (var l in priorityLambda)
            {
                //最近接の波長のレーザーを探す
                Laser neighbor = null;
                // Finds the configured laser whose wavelength is nearest to l; the square root of
                // the square is the absolute difference, and the strict comparison keeps the first
                // laser on ties. E.g. l = 488 with lasers at 473 and 491 gives differences 15 and
                // 3, so 491 wins.
                var diff = double.MaxValue;
                foreach (ILightSource lasor in EquipmentProvider.Config.LightSourceList)
                {
                    if (lasor is Laser)
                    {
                        var param = lasor.ToLightSourceParameter();
                        var temp = Math.Sqrt(Math.Pow(l - param.WaveLength, 2));
                        if (diff > temp)
                        {
                            diff = temp;
                            neighbor = lasor as Laser;
                        }
                    }
                }
                // With no Laser in the light-source list, neighbor stays null and reading Name
                // throws, ending this calibration as Error.
                priorities.Add(neighbor.Name);
            }
            //対象にする蛍光チャンネルを選択する
            var focusCh = (new Func<Channel>(() =>
            {
                // Priority order wins over channel order: the first priority name that matches any
                // channel decides, and null means no channel uses a priority laser.
                foreach (var p in priorities)
                {
                    foreach (var ch in ImagingProtocol.ChannelList)
                    {
                        if (ch.LightSource.Name == p)
                        {
                            return ch;
                        }
                    }
                }
                return null;
            }))();
            // Without a match the current channel selection is left as it is.
            if (focusCh != null)
            {
                MainViewModel.Current.ChannelAcquisitionSettingViewModel.SelectChannelFromIndex(focusCh.Number);
            }

            //Z検索
            SampleZSearchCommand szsc = MainViewModel.Current.MainCommands.SampleZSearchCommand;
            // The handle is attached before the search starts; the wait below has no timeout and
            // happens only if the search actually started, so a search that cannot run is skipped
            // silently.
            using (var waitHandle = szsc.WaitHandleForBatch = new AutoResetEvent(false))
            {
                exception = null;
                var searchStarted = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (szsc.CanExecute(null))
                        {
                            szsc.Execute(null);
                            searchStarted = true;
                        }
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                });
                if (exception != null)
                {
                    throw exception;
                }
                if (searchStarted)
                {
                    szsc.WaitHandleForBatch.WaitOne();
                }
            }
            // Detaches the handle disposed by the using block so later searches do not signal it.
            szsc.WaitHandleForBatch = null;
            exception = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Z auto preview is switched off only while the searched center is applied,
                    // then put back to its earlier value.
                    var orgZAutoPreview = MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode;
                    MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode = false;
                    //画像プレビューかつZ自動プレビューがオフの場合は、定義位置Zをサーチ中心ZにSEtする必要あり
                    if (MainViewModel.Current.MainCommands.SetSampleZSearchedCenterCommand.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.SetSampleZSearchedCenterCommand.Execute(null);
                    }
                    MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode = orgZAutoPreview;
                }
                catch (Exception e)
                {
                    exception = e;
                }
            });
            if (exception != null)
            {
                throw exception;
            }
            // True tells BatchExecute the preset is loaded and the calibration command may start.
            return true;
        }

    }
}
