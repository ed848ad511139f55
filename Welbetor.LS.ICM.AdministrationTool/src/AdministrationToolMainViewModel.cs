/*
 * Backs the administration window. It binds an AdministrationModel to two child view models,
 * matches detected serial ports to device captions, checks the edits and, on OK, writes the
 * configuration to disk and to the system. Setting Source or MachineType pushes the current
 * equipment info and deploy setting into the children through SetConfig, then runs the COM-port
 * caption check; switching the machine type first pulls pending edits back with UpdateConfig. The
 * OK command may send commands to the gas-mixer port, then Save pulls edits again, validates them,
 * writes the setting files, copies protocol and post-process files from the application folder,
 * and changes registry values, URL reservations and the fsutil setting. A static buffer shared by
 * all instances collects external process output for StartProcess.
 */
using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Util;
using System.Diagnostics;
using Microsoft.Win32;
using System.Text;
using System.Security.Principal;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;

using Welbetor.LS.ICM.Views.AdministrationTool.Controls;


namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// AdministrationToolMainViewModel.
    /// </summary>
    public class AdministrationToolMainViewModel : ViewModelBase
    {
        //テンプレート解析ファイルの旧ファイルリスト
        private string[] legacyTemplateFilePrefix = new string[]
        {
            "0001_Nuc",
            "0002_NucAndGranule",
            "0003_NucAndGranule2",
            "0004_NucAndCellBody",
            "0005_NucAndCytoplasm",
            "0006_CellAndGranule",
            "0007_CellAndGranule2"
        };

        //旧版の標準解析プロトコルファイルプレフィックス
        private string[] legacySystemProtocolFilePrefix = new string[]
        {
            "CellCycle",
            "FISH",
            "Spheroid"
        };

        /// <summary>
        /// Reused by every CheckCOMPortCaption call to build the list of ports to probe;
        /// ChangeCommandFormatOfCQGASX creates its own separate checker for sending commands.
        /// </summary>
        private COMPortChecker comPortChecker = new COMPortChecker();

        /// <summary>
        /// Last result of GetCheckPort, replaced on each CheckCOMPortCaption run.
        /// CheckSerialConnectedCommunication marks entries as connected and
        /// ChangeCommandFormatOfCQGASX reads them, so the list stays null until a caption check has
        /// run with both port lists present.
        /// </summary>
        private List<COMPortChecker.CheckPortItem> comPortCheckList;

        #region public 引数宣言

        /// <summary>
        /// Backing model for the other properties; most methods dereference it without a null
        /// check, so they need Source to have been set first.
        /// </summary>
        private AdministrationModel source;

        #endregion

        #region static フィールド宣言

        //共用バイトバッファー
        private static StringBuilder databufSb = new StringBuilder();

        #endregion

        #region Property

        /// <summary>
        /// machine type
        /// </summary>
        public AdministrationModel Source
        {
            get { return source; }
            set
            {
                source = value;
                // Initialize pushes the new model into the child view models before the change
                // notifications, so bindings for MachineType and CurrentTarget read data that is
                // already refreshed.
                this.Initialize();
                this.RaisePropertyChanged("MachineType");
                this.RaisePropertyChanged("CurrentTarget");
            }
        }

        /// <summary>
        /// MachineType取得用プロパティ
        /// </summary>
        public EMachineType? MachineType
        {
            get
            {
                return this.source?.CurrentMachineType;
            }
            set
            {
                // A null source or a null selection skips the switch but still raises the
                // notifications, so the view re-reads the unchanged value.
                if (this.source != null && value != null)
                {
                    // Edits are pulled back into the data of the machine type still selected;
                    // doing this after the assignment would write them into the newly selected
                    // type's data.
                    this.UpdateConfig();
                    this.source.CurrentMachineType = (EMachineType)value;
                    // Reloads the child view models and re-runs the COM-port caption check for the
                    // newly selected type.
                    this.Initialize();
                }
                this.RaisePropertyChanged("MachineType");
                this.RaisePropertyChanged("CurrentTarget");
            }
        }

        /// <summary>
        /// MachineType一覧取得用プロパティ
        /// </summary>
        public EMachineType[] MachineTypeList
        {
            get
            {
                if (this.source == null) return null;
                // The selectable types are exactly the keys of EditItemDic, so a type is listed
                // only if the model holds editable data for it.
                return this.source.EditItemDic.Keys.ToArray();
            }
        }

        /// <summary>
        /// targetModel
        /// </summary>
        public TargetEquipmentInfo CurrentTarget
        {
            get
            {
                return this.source?.CurrentEquipmentInfo;
            }
        }

        /// <summary>
        /// currentDeploySetting
        /// </summary>
        public DeploySetting CurrentDeploySetting
        {
            get
            {
                return this.source?.CurrentDeploySetting;
            }
        }

        /// <summary>
        /// IsMaintenanceMode
        /// </summary>
        public bool IsMaintenanceMode
        {
            get
            {
                return isMaintenanceMode;
            }
            set
            {
                this.isMaintenanceMode = value;
                this.RaisePropertyChanged("IsMaintenanceMode");
                this.RaisePropertyChanged("Title");

                // Propagated so both child views switch their editable fields together with this
                // window; both child view models must be non-null here.
                this.EquipmentConfigurationViewModel.IsMaintenanceMode = this.isMaintenanceMode;
                this.OptionUnitSettingViewModel.IsMaintenanceMode = this.isMaintenanceMode;
            }
        }
        private bool isMaintenanceMode;

        /// <summary>
        /// CloseAction.
        /// </summary>
        public Action<bool> CloseAction
        {
            get
            {
                return this.closeAction;
            }
            set
            {
                this.closeAction = value;
            }
        }
        /// <summary>
        /// Defaults to a no-op, so the OK and Cancel commands can invoke it before the view assigns
        /// the real window-closing delegate.
        /// </summary>
        private Action<bool> closeAction = (result) => { };

        /// <summary>
        /// EquipmentConfigurationViewModel.
        /// </summary>
        public EquipmentConfigurationViewModel EquipmentConfigurationViewModel
        {
            get
            {
                return this.equipmentConfigurationViewModel;
            }

            set
            {
                this.equipmentConfigurationViewModel = value;
                this.RaisePropertyChanged("EquipmentConfigurationViewModel");
            }
        }
        /// <summary>
        /// Created eagerly, so IsMaintenanceMode and Initialize can reach it before anything
        /// assigns a replacement.
        /// </summary>
        private EquipmentConfigurationViewModel equipmentConfigurationViewModel = new EquipmentConfigurationViewModel();

        /// <summary>
        /// OptionUnitSettingViewModel.
        /// </summary>
        public OptionUnitSettingViewModel OptionUnitSettingViewModel
        {
            get
            {
                return this.optionUnitSettingViewModel;
            }

            set
            {
                this.optionUnitSettingViewModel = value;
                this.RaisePropertyChanged("OptionUnitSettingViewModel");
            }
        }
        /// <summary>
        /// Also created eagerly; its ComPortSettingViewModel may still be null, which Initialize
        /// handles with a null-conditional access.
        /// </summary>
        private OptionUnitSettingViewModel optionUnitSettingViewModel = new OptionUnitSettingViewModel();

        /// <summary>
        /// ウィンドウのタイトルを返す
        /// </summary>
        public string Title
        {
            get
            {
                // Maintenance mode only adds a suffix to the title; the prefix is chosen below.
                var value = isMaintenanceMode ? "CQ1 Administration Tool (Maintenance)" : "CQ1 Administration Tool";
                // The alternate title pair applies only when a deploy setting exists and its
                // ProductName equals this exact literal; any other name, including null, keeps the
                // first pair.
                if (CurrentDeploySetting != null && CurrentDeploySetting.ProductName == "S1-ACQ Software")
                {
                    value = isMaintenanceMode ? "S1-ACQ Administration Tool (Maintenance)" : "S1-ACQ Administration Tool";
                }
                return value;
            }
        }

        #endregion


        #region Function


        /// <summary>
        /// データを初期化する.
        /// </summary>
        public void Initialize()
        {
            // configを設定
            this.SetConfig();

            // ComPortSetting
            var serialLists = this.EquipmentConfigurationViewModel.ComPortSettingViewModel.ComPortList;
            // The option tab's port setting can be absent, hence the null-conditional. In that
            // case CheckCOMPortCaption returns at once and no option handler is attached.
            var optionLists = this.OptionUnitSettingViewModel.ComPortSettingViewModel?.ComPortList;

            // The lambdas below capture these two collection references, so later update
            // notifications re-check these same collection instances.
            CheckCOMPortCaption(serialLists, optionLists);

            //EquipmentConfigでポートリストが変更される場合はComPortSettingViewModelから更新通知が来る …①
            this.EquipmentConfigurationViewModel.ComPortSettingViewModel.UpdatedComPortList += () =>
            {
                // Here the equipment tab's list is the one probed; a matched port gets its caption
                // there and the same caption is mirrored into the option list.
                this.CheckCOMPortCaption(serialLists, optionLists);
            };

            //OptionUnitのcomPortSettingがnullでない場合 …②
            if (optionLists != null)
            {
                //オプションでポートリストが変更される場合はComPortSettingViewModelから更新通知が来る
                this.OptionUnitSettingViewModel.ComPortSettingViewModel.UpdatedComPortList += () =>
                {
                    // The arguments are swapped, so when the option tab changes its list, that
                    // list is probed and the equipment list receives the mirrored caption.
                    this.CheckCOMPortCaption(optionLists, serialLists);
                };
            }
        }

        /// <summary>
        /// Asks the checker which ports to probe for the stage and gas-mixer serial settings, then
        /// probes mainList for each of them; a matched port's caption is written into both lists.
        /// Does nothing if either list is null, and comPortCheckList then keeps its earlier value.
        /// </summary>
        private void CheckCOMPortCaption(ObservableCollection<COMPort> mainList, ObservableCollection<COMPort> subList)
        {
            //①か②のListがnullでないかをチェック
            if (mainList == null || subList == null)
            {
                return;
            }

            //シリアル通信(XYステージ)情報とシリアル通信情報(ガス濃度測定器)を取得
            var serialCommunication = this.Source.CurrentEquipmentInfo.SerialCommunication;
            // Both serial settings are read from the current equipment info, so Source and its
            // GasMixerParameter must be set before this runs.
            var serialGasMixerCommunication = this.Source.CurrentEquipmentInfo.GasMixerParameter.SerialCommunication;

            //取得した情報をもとに接続チェック対象COMポートを取得
            this.comPortCheckList = this.comPortChecker.GetCheckPort(serialCommunication.SerialPort, serialCommunication.BaudRate, 
                                                                     serialGasMixerCommunication.SerialPort, serialGasMixerCommunication.BaudRate);

            //接続チェック対象COMポートごとに接続チェック
            foreach (var comPortCheckItem in this.comPortCheckList)
            {
                // Items are probed in the order GetCheckPort returned them, and each item stops at
                // the first port in mainList that its check function accepts.
                this.CheckSerialConnectedCommunication(mainList, subList, comPortCheckItem);
            }
        }

        /// <summary>
        /// モデルの設定を表示する.
        /// </summary>
        public void SetConfig()
        {
            //機器設定
            this.EquipmentConfigurationViewModel.Source = this.CurrentTarget;

            //オプション構成・配備設定
            this.OptionUnitSettingViewModel.Source = this.CurrentTarget;
            // The deploy setting goes only to the option view model; both children receive the
            // same TargetEquipmentInfo reference.
            this.OptionUnitSettingViewModel.SourceDeploy = this.CurrentDeploySetting;
        }

        /// <summary>
        /// モデルの設定を取得する.
        /// </summary>
        public void UpdateConfig()
        {
            //機器設定
            if (this.EquipmentConfigurationViewModel.Source != null)
            {
                // The model's silent-mode flag is passed to the equipment view model's write-back.
                // Each write-back is skipped when its child has no source yet.
                this.EquipmentConfigurationViewModel.UpdateSource(this.source.IsSilentMode);
            }

            //オプション構成・配備設定
            if (this.OptionUnitSettingViewModel.Source != null)
            {
                this.OptionUnitSettingViewModel.UpdateSource();
            }

            // Deploy settings are written back separately, since SourceDeploy is checked for null
            // apart from Source.
            if (this.OptionUnitSettingViewModel.SourceDeploy != null)
            {
                this.OptionUnitSettingViewModel.UpdateSourceDeploy();
            }
        }

        /// <summary>
        /// 初期値に戻す.
        /// </summary>
        public void Default()
        {
            // 初期設定を復元
            this.CurrentTarget.Config = this.CurrentTarget.DefaultConfig;
            this.CurrentTarget.SerialCommunication = this.CurrentTarget.DefaultSerialCommunication;
            this.CurrentTarget.ExternalControlSetting = this.CurrentTarget.DefaultExternalControlSetting;
            this.CurrentTarget.CVMetadataSystemParameter = this.CurrentTarget.DefaultCVMetadataSystemParameter;
            this.CurrentTarget.GasMixerParameter = this.CurrentTarget.DefaultGasMixerParameter;
            // The deploy setting belongs to the model rather than to the target, so it is restored
            // through source.
            this.source.CurrentDeploySetting = this.source.DefaultDeploySetting;

            // ComPortがなくなってSharedItemの場合があるのでSharedItemを解除する。
            this.OptionUnitSettingViewModel.ResetSharedItems();

            // 値を更新する
            this.SetConfig();
        }

        /// <summary>
        /// MS CODEを表示する.
        /// </summary>
        public void ShowMsCode()
        {
            // CV1000の時だけ表示する
            if (this.MachineType != null && this.MachineType.Value == EMachineType.CV1000)
            {
                // 既に表示していたら非表示,表示をして前面に表示する
                foreach (Window window in Application.Current.Windows)
                {
                    // Windows are matched by type name, so only one such window is kept. Hide
                    // followed by Show brings an open one to the front instead of opening a
                    // second.
                    if (window.GetType().Name == typeof(CV1000MSColdeWindow).Name)
                    {
                        window.Hide();
                        window.Show();
                        return;
                    }
                }

                // Reached only when no open window of that type was found.
                CV1000MSColdeWindow ms = new CV1000MSColdeWindow();
                ms.Show();
            }
        }

        /// <summary>
        /// 保存する
        /// </summary>
        /// <returns>結果</returns>
        private bool Save()
        {
            // Pulls the edits into the model first, so the checks below and the file writes see
            // the values shown on screen.
            this.UpdateConfig();

            // A failed check returns before any file is written; the check methods have already
            // shown their message box.
            if (!this.CheckLampValue())
            {
                return false;
            }

            if (!this.CheckExternalControlSettingValue())
            {
                return false;
            }

            // 機器設定
            var filePath = System.IO.Path.Combine(FolderUtil.GetSystemSettingFolder(true), "EquipmentConfiguration.xml");
            // The equipment configuration is written first. Its path is also passed to
            // CopyCalibrationProtocol at the end, which hands it to the calibration protocol
            // updater.
            this.source.CurrentEquipmentInfo.Config.Save(filePath);

            // 対物レンズ発光光源
            this.source.CurrentEquipmentInfo.SaveSelectableLightSourceList();

            // ビームスプリッター励起・発光フィルターセット
            this.source.CurrentEquipmentInfo.SaveSelectableFilterList();
            
            // 選択可能な対物レンズ設定
            this.source.CurrentEquipmentInfo.SaveSelectableObjectiveLensList();

            // システム設定
            this.SaveSystemSetting();

            // AF系パラメーター
            this.SaveAFParameter();

            // 既定の試料容器
            this.SaveDefaultContainers();

            // レーザーキャリブレーション
            this.SaveLaserCalibrationList();

            // キャリブレーションパラメーター
            this.SaveCalibrationParameter();

            // 調整パラメーター
            this.SaveAdjustmentParametert();

            //テンプレート解析プロトコルをコピー
            this.CopyTemplateAnalysisProtocol();

            //標準解析プロトコルをコピー
            this.CopySystemApplication();

            //キャリブレーションプロトコルをコピー
            this.CopyCalibrationProtocol(filePath);

            // Post-process files are copied with an extra modify permission for Everyone, unlike
            // the protocol copies.
            this.CopyPostProcessSetting();

            // latencytimerの設定
            this.SetFTDILatencyTimer(2);

            // Runs after all files are written. Failures here and in the latency-timer and 8dot3
            // steps are shown in dialogs but do not stop Save from returning true.
            this.SetExternalControlSetting();

            //8dotsetting
            if (this.source.Setting8dot3Value != -1)
            {
                // A Setting8dot3Value of -1 leaves the system setting untouched; any other value
                // is passed to fsutil as is.
                Set8ot3GlovalSetting(this.source.Setting8dot3Value);
            }

            // True lets the OK command close the window with a positive result.
            return true;
        }

        /// <summary>
        /// システム設定を保存する
        /// </summary>
        private void SaveSystemSetting()
        {
            // The true argument is passed to GetSystemSettingFolder here as in Save, so both calls
            // resolve the same folder.
            var settingFolder = FolderUtil.GetSystemSettingFolder(true);

            var systemSettingPath = Path.Combine(settingFolder, "SystemSetting.xml");

            // nullならデフォルトを作成
            SystemSetting systemSetting;
            // Only a missing file gets fresh defaults; an existing file is loaded and updated.
            if (!File.Exists(systemSettingPath))
            {
                systemSetting = SystemSetting.GenDefault();

                // CQ1固有の処理
                if (this.source.CurrentMachineType == EMachineType.ICM)
                {
                    // For EMachineType.ICM the dish-bottom offset is 0.0 and the FPS limiter is
                    // turned off; every other machine type takes the else branch with an offset of
                    // 0.5.
                    systemSetting.ZPositions.ObsOrgCorrentedDishBottomOffset = 0.0m;
                    systemSetting.SequentialAcquisitionParameter.IsFPSLimitterEnabled = false;
                }
                else //CV1000
                {
                    systemSetting.ZPositions.ObsOrgCorrentedDishBottomOffset = 0.5m;
                }
            }
            else
            {
                // A load failure here is not caught, so it propagates out of SaveSystemSetting and
                // Save.
                systemSetting = SystemSetting.Load(systemSettingPath);
            }

            // Update antofocusretryparameter before updating software version.
            AutoFocusRetryParameter.UpdateAFRetryParameter(systemSetting.FileInformation.Version, systemSetting.AutoFocusRetryParameter);

            // バージョンを更新
            systemSetting.FileInformation.Version = "7.0";

            // DeploySettingを更新
            systemSetting.DeploySetting = this.OptionUnitSettingViewModel.SourceDeploy;

            // SerialCommunicationを更新
            systemSetting.SerialCommunication = this.source.CurrentEquipmentInfo.SerialCommunication;

            // ExternalControlSettingを更新
            systemSetting.ExternalControlSetting = this.source.CurrentEquipmentInfo.ExternalControlSetting;

            // CVMetadataSystemParameterを更新
            systemSetting.CVMetadataSystemParameter = this.source.CurrentEquipmentInfo.CVMetadataSystemParameter;
            // GasMixerParameterを更新
            systemSetting.GasMixerParameter = this.source.CurrentEquipmentInfo.GasMixerParameter;

            // Overwrites the whole file, writing each section replaced above together with the
            // sections kept from the loaded or default setting.
            systemSetting.Save(systemSettingPath);
        }

        /// <summary>
        /// AFParameterを保存する
        /// </summary>
        private void SaveAFParameter()
        {
            // Unlike the system setting, this folder comes from GetSystemCondition, the same
            // folder the laser calibration and adjustment files are written to.
            var settingFolder = FolderUtil.GetSystemCondition();

            var afPath = Path.Combine(settingFolder, "AutoFocusParameterList.xml");

            // nullならデフォルトを作成
            if (!File.Exists(afPath))
            {
                // CQ1固有の処理
                if (this.source.CurrentMachineType == EMachineType.ICM)
                {
                    // A new file gets the default list that matches the machine type.
                    AutoFocusParameterList.GenDefault().Save(afPath);
                }
                else
                {
                    AutoFocusParameterList.GenDefault_CV1000().Save(afPath);
                }
            }
            else
            {
                var afParam = AutoFocusParameterList.Load(afPath);
                // Any version other than 5.0 triggers a merge. For example, a file stamped 4.0 is
                // loaded, merged into a fresh GenDefault list by UpdateParameterList, and the
                // result overwrites it; a 5.0 file is left untouched.
                if (afParam.FileInformation.Version != "5.0")
                {
                    // The merge base is GenDefault whatever the machine type.
                    var newParam = AutoFocusParameterList.GenDefault();
                    AutoFocusParameterList.UpdateParameterList(newParam, afParam);
                    newParam.Save(afPath);

                }
            }
        }

        /// <summary>
        /// 既定のサンプル容器情報を保存する
        /// </summary>
        private void SaveDefaultContainers()
        {
            // Default container information is generated into this folder on every save, chosen by
            // machine type; existing files are not checked first.
            var containerFolder = FolderUtil.GetSystemConfigurationContainer(true);

            if (this.source.CurrentMachineType == EMachineType.ICM)
            {
                ContainersInformation.GenDefault(containerFolder);
            }
            else
            {
                ContainersInformation.GenDefaultCV1000(containerFolder);
            }
        }

        /// <summary>
        /// LaserCalibrationListを保存する
        /// </summary>
        private void SaveLaserCalibrationList()
        {
            // カメラ名を取得する
            var cameraName = EquipmentProvider.GetCurrentCameraName(this.source.CurrentEquipmentInfo.Config.CameraPortInfos);

            // 現在のカメラでのレーザーキャリブレーション
            var current = this.source.CurrentEquipmentInfo.LaserCalibrationDic.ContainsKey(cameraName) ? this.source.CurrentEquipmentInfo.LaserCalibrationDic[cameraName] : null;

            // nullの場合すでにmodelに読み込み済み
            if (current != null)
            {
                // Set when the stored list is replaced by a regenerated one, which forces a write.
                bool newFile = false;
                // 既定のファイルでない場合UPDATE
                if (current.FileInformation.Version != "2.0")
                {
                    // The ratio used for regeneration is looked up by the current camera name.
                    var ratio = LaserCalibrationList.GetLaserCalibrationRatio(cameraName);

                    current = this.source.CurrentEquipmentInfo.GenDefaultLaserCalibrationList(ratio);
                    newFile = true;
                }
                // Comparing with the camera name recorded at startup forces a rewrite when the
                // camera port configuration changed during this session.
                bool cameraNameChanged = cameraName != this.source.CurrentEquipmentInfo.CameraNameAtStartup;

                var laserCalibrationPath = Path.Combine(FolderUtil.GetSystemCondition(), "LaserCalibrationList.xml");
                // Writes when any of three conditions holds: the file is missing, the list was
                // regenerated, or the camera changed. Otherwise an existing file is left as is.
                if (!File.Exists(laserCalibrationPath) || newFile || cameraNameChanged)
                {
                    // Fileが無い場合、Update
                    current.Save(laserCalibrationPath);
                }
            }
        }

        /// <summary>
        /// AdjustmentParametertを保存する
        /// </summary>
        private void SaveAdjustmentParametert()
        {
            TargetEquipmentInfo currentTarget = this.source.CurrentEquipmentInfo;///< 現在のターゲット

            // A stored parameter with any other version is replaced by one freshly generated for
            // the current camera.
            string expectedVersion = "1.0";///< 期待するバージョン
            string fileName = "AdjustmentParameter.xml";///< 出力ファイル名
            

            // カメラ名を取得する
            var cameraName = EquipmentProvider.GetCurrentCameraName(currentTarget.Config.CameraPortInfos);

            // 現在のカメラでの調整パラメーター
            var currentAdjustmentParameter = currentTarget.AdjustmentParameterDic.ContainsKey(cameraName) ? currentTarget.AdjustmentParameterDic[cameraName] : null;

            // nullの場合すでにmodelに読み込み済み
            if(currentAdjustmentParameter != null)
            {
                bool newFile = false;
                // 既定のファイルでない場合UPDATE
                if (currentAdjustmentParameter.FileInformation.Version != expectedVersion)
                {
                    currentAdjustmentParameter = currentTarget.GenAdjustmentParameter(cameraName);
                    newFile = true;
                }
                // Same three write conditions as SaveLaserCalibrationList: missing file,
                // regenerated parameter, or changed camera.
                bool cameraNameChanged = cameraName != currentTarget.CameraNameAtStartup;

                var adjustmentParameterPath = Path.Combine(FolderUtil.GetSystemCondition(), fileName);
                if(!File.Exists(adjustmentParameterPath) || newFile || cameraNameChanged)
                {
                    // Fileが無い場合、Update
                    currentAdjustmentParameter.Save(adjustmentParameterPath);
                }
            }
        }

        /// <summary>
        /// CalibrationParameterを保存する
        /// </summary>
        private void SaveCalibrationParameter()
        {
            // 蛍光横ズレ調整パラメーター
            var calibrationParamPath = Path.Combine(FolderUtil.GetCalibrationSettingFolder(), "FlatFieldCalibrationParameter.xml");

            // nullならデフォルトを作成
            FlatFieldCalibrationParameter calibrationParam;
            // True whenever the parameter was not read from the file, so a generated default is
            // written even if Update reports no change.
            bool isNewCalibrationParam = false;

            if (!File.Exists(calibrationParamPath))
            {
                // 新規追加
                calibrationParam = FlatFieldCalibrationParameter.GenDefault();
                isNewCalibrationParam = true;
            }
            else
            {
                // An unreadable file is not fatal: it is replaced by defaults and rewritten below.
                try
                {
                    calibrationParam = FlatFieldCalibrationParameter.Load(calibrationParamPath);
                }
                catch
                {
                    calibrationParam = FlatFieldCalibrationParameter.GenDefault();
                    isNewCalibrationParam = true;
                }
            }

            // 更新
            var emissionFilters = this.source.CurrentEquipmentInfo.Config.EmissionFilters.GetEmissionFilter().OrderBy(item => item.WaveLength).ToList();
            // Filters are sorted by ascending wavelength before Update, so filters at 600 and 450
            // are passed as 450 then 600. Update returns whether it changed calibrationParam.
            var isUpdatedCalibrationParam = FlatFieldCalibrationParameter.Update(calibrationParam, emissionFilters);

            // 追加・更新があった場合は保存
            if (isNewCalibrationParam || isUpdatedCalibrationParam)
            {
                calibrationParam.Save(calibrationParamPath);
            }
        }

        /// <summary>
        /// Copies template analysis protocols from the application folder into the system folder,
        /// first moving files that match the old template prefixes into a Legacy_ folder.
        /// </summary>
        private void CopyTemplateAnalysisProtocol()
        {
            var assy = VersionInfoCollecter.MainAssembly;
            //アプリケーションフォルダ/TemplateAnalysisProtocol
            var logoDir = Path.Combine(Path.GetDirectoryName(assy.Location), "TemplateAnalysisProtocol");
            var configDir = FolderUtil.GetSystemTemplateAnalysisProtocolFolder();

            this.CopyProtocolFileAndImage(logoDir, configDir, this.legacyTemplateFilePrefix);
        }

        /// <summary>
        /// Same copy as CopyTemplateAnalysisProtocol, for standard analysis protocols with their
        /// own legacy prefixes.
        /// </summary>
        private void CopySystemApplication()
        {
            var assy = VersionInfoCollecter.MainAssembly;
            //アプリケーションフォルダ/SystemApplication
            var logoDir = Path.Combine(Path.GetDirectoryName(assy.Location), "SystemApplication");
            var configDir = FolderUtil.GetSystemTemplateApplicationFolder(true);

            this.CopyProtocolFileAndImage(logoDir, configDir, this.legacySystemProtocolFilePrefix);
        }

        /// <summary>
        /// Delegates the conversion to CalibrationProtocolUpdater. On failure it writes a
        /// timestamped error report to the current user's desktop instead of throwing.
        /// </summary>
        private void CopyCalibrationProtocol(string euqipmentConfigurationPath)
        {
            var assy = VersionInfoCollecter.MainAssembly;
            //アプリケーションフォルダ/CalibrationProtocol
            var source = Path.Combine(Path.GetDirectoryName(assy.Location), "CalibrationProtocol");
            var dest = FolderUtil.GetCalibrationProtocolFolder();

            var result = new CalibrationProtocolUpdater.CalibrationProtocolUpdater().Exec(source, dest, euqipmentConfigurationPath);

            // Item1 is the success flag. Item2 and Item3 are written to the report only when
            // non-null, Item3 through ToString.
            if (result.Item1 == false)
            {
                //キャリブレーションプロトコル更新エラーファイル作成
                var fpath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The second-resolution timestamp in the name keeps separate failures from sharing
                // a file; FileMode.Create would replace a file with the same name.
                var fname = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_update_calibration_protocol_error.txt";

                var path = Path.Combine(fpath, fname);
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    //文字列をByte型配列へ変換
                    using (var sw = new StreamWriter(fs, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine("Convert CalibrationProtocol Error");
                        sw.WriteLine("BaseFolder:" + source);
                        sw.WriteLine("OutputFolder:" + dest);
                        sw.WriteLine("EquipmentConfig:" + euqipmentConfigurationPath);
                        sw.WriteLine();

                        if (result.Item2 != null)
                        {
                            sw.Write(result.Item2);
                        }

                        if (result.Item3 != null)
                        {
                            sw.Write(result.Item3.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies every file, not only XML, from the application's PostProcessSetting folder.
        /// </summary>
        private void CopyPostProcessSetting()
        {
            var assy = VersionInfoCollecter.MainAssembly;
            //アプリケーションフォルダ/PostProcessSetting
            var sourceDir = Path.Combine(Path.GetDirectoryName(assy.Location), "PostProcessSetting");
            var destDir = FolderUtil.GetCVPostProcessSystemSettingFolder(true);

            this.CopyFiles(sourceDir, destDir, "*.*", true);
        }

        //イメージの更新日で比較してプロトコルイメージをコピー
        private void CopyProtocolFileAndImage(string sourceDir, string destDir, string[] legacyFilePrefix)
        {
            // 旧バージョンのためのフォルダに移動
            if (Directory.Exists(destDir) && legacyFilePrefix != null)
            {
                // One timestamped folder per call. It is created only when the first matching file
                // is found, so no empty folder is left behind.
                string legacyFolder = Path.Combine(destDir, "Legacy_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                foreach (string prefix in legacyFilePrefix)
                {
                    // The pattern prefix plus ".*" matches that base name with any extension, so
                    // the prefix 0001_Nuc catches both its XML and its image.
                    foreach (string fileName in Directory.GetFiles(destDir, prefix + ".*"))
                    {
                        string destFileName = Path.GetFileName(fileName);

                        if (!Directory.Exists(legacyFolder))
                        {
                            Directory.CreateDirectory(legacyFolder);
                        }

                        // Moved files no longer sit in destDir, so the copy loop below works on a
                        // folder without them.
                        File.Move(fileName, Path.Combine(legacyFolder, destFileName));
                    }
                }
            }
            //アプリケーションフォルダから参照してコピー先フォルダにuserが変更をしていないファイルがあれば、入れ替え
            //xmlファイルを対象とした、管理者が設定したファイルはsystem権限で、readonly属性で保存する
            foreach (string source in Directory.GetFiles(sourceDir, "*.xml"))
            {
                var baseFileName = Path.GetFileNameWithoutExtension(source);
                var extension = Path.GetExtension(source);
                var extension2 = ".png";

                // The image is looked up by the XML's base name with a .png extension; an XML
                // without a matching image is copied alone.
                string sourceImage = Path.Combine(sourceDir, baseFileName + extension2);

                string dest = Path.Combine(destDir, baseFileName + extension);
                string destImage = Path.Combine(destDir, baseFileName + extension2);

                //コピー先がなければコピー
                //コピー先があってアプリケーションフォルダのファイルが新しい場合はコピー
                if (!File.Exists(dest) || File.GetLastWriteTime(source) > File.GetLastWriteTime(dest))
                {
                    // A copy happens only when dest is missing or the source was written later; a
                    // destination edited after the source's timestamp is kept. The image is copied
                    // only together with its XML, never on its own timestamp.
                    File.Copy(source, dest, true);
                    // Clears the read-only bit the copied file may carry, so later copies and
                    // edits can overwrite it.
                    ResetReadonlyAttribute(dest);

                    if (File.Exists(sourceImage))
                    {
                        File.Copy(sourceImage, destImage, true);
                        ResetReadonlyAttribute(destImage);
                    }
                }
            }
        }

        /// <summary>
        /// Same missing-or-newer rule as CopyProtocolFileAndImage for any search pattern,
        /// optionally granting Everyone modify rights on each copied file.
        /// </summary>
        private void CopyFiles(string sourceDir, string destDir, string searchPattern, bool addModifyPermissionOfEveryone = false)
        {
            foreach (string source in Directory.GetFiles(sourceDir, searchPattern))
            {
                string fileName = Path.GetFileName(source);
                string dest = Path.Combine(destDir, fileName);
                if (!File.Exists(dest) || File.GetLastWriteTime(source) > File.GetLastWriteTime(dest))
                {
                    File.Copy(source, dest, true);
                    ResetReadonlyAttribute(dest);

                    if (addModifyPermissionOfEveryone)
                    {
                        Exception e;
                        FileUtil.AddFilePermissionForModify(dest, out e, "Everyone");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the attributes and writes them back with only ReadOnly cleared, keeping every
        /// other flag.
        /// </summary>
        private void ResetReadonlyAttribute(string path)
        {
            FileAttributes attr = File.GetAttributes(path);
            attr &= ~FileAttributes.ReadOnly;
            File.SetAttributes(path, attr);
        }

        /// <summary>
        /// Sets LatencyTimer under each device's Device Parameters key below the FTDIBUS
        /// enumeration key in HKLM, writing only where the current value differs. Values outside 2
        /// to 16 throw at once and are reported by the catch, like any registry failure.
        /// </summary>
        private void SetFTDILatencyTimer(int latencyValue = 2)
        {
            try
            {
                // set timer.
                if (latencyValue < 2 || latencyValue > 16)
                {
                    throw new IndexOutOfRangeException("SetLatencyTimer: arg " + latencyValue + " is out of range. Range: " + 2 + "-" + 16 + ".");
                }

                List<string> exDevKeys = new List<string>();
                string regPathPrefix = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPathPrefix, false))
                {
                    if (key != null)
                    {
                        foreach (string subkey in key.GetSubKeyNames())
                        {
                            // Only instance 0000 of each device subkey is targeted; a subkey X
                            // yields the path FTDIBUS\X\0000\Device Parameters\.
                            exDevKeys.Add(regPathPrefix + subkey + @"\0000\Device Parameters\");
                        }
                    }
                }

                string regLatencyTimerValName = "LatencyTimer";

                foreach (string path in exDevKeys)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, false))
                    {
                        // Opening read-only first lets a matching value be skipped without asking
                        // for write access.
                        if ((int)key.GetValue(regLatencyTimerValName) == latencyValue)
                        {
                            // has same value yet.
                            continue;
                        }
                    }

                    // set.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                    {
                        // The key is reopened writable for the write, which needs administrator
                        // rights under HKLM.
                        key.SetValue(regLatencyTimerValName, latencyValue);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including the range check above, ends in an error dialog, and the
                // keys after the failing one are not processed.
                App.ShowError("Set Latency Timer Error", e);
            }
        }

        /// <summary>
        /// Runs fsutil with the 8dot3name set argument and the given value; the exit code and
        /// output are collected but not checked.
        /// </summary>
        private void Set8ot3GlovalSetting(int val)
        {
            try
            {
                // command: fsutil 8dot3name set 0
                string args = "8dot3name set " + val.ToString();
                int proc_result = int.MaxValue;
                string proc_msg = string.Empty;

                StartProcess(args, out proc_result, out proc_msg, "fsutil");
            }
            catch (Exception e)
            {
                App.ShowError("Set 8ot3Disable Error", e);
            }
        }

        /// <summary>
        /// 外部制御設定の設定
        /// </summary>
        private void SetExternalControlSetting()
        {
            // The reservation named by TempServiceURI is deleted before the current ServiceURI is
            // added. A string that does not parse as an absolute URI skips its step without a
            // message.
            Uri tempSeviceUri = null;
            if (Uri.TryCreate(this.source.CurrentEquipmentInfo.ExternalControlSetting.TempServiceURI, UriKind.Absolute, out tempSeviceUri))
            {
                this.DeleteHttpSetting(tempSeviceUri);
            }

            var servicceUri = this.source.CurrentEquipmentInfo.ExternalControlSetting.ServiceURI;
            Uri seviceUri = null;
            if (Uri.TryCreate(servicceUri, UriKind.Absolute, out seviceUri))
            {
                this.SetHttpSetting(seviceUri);
            }
        }

        /// <summary>
        /// Http設定を行います
        /// </summary>
        /// <param name="url">url</param>
        private void SetHttpSetting(Uri url)
        {
            try
            {
                // The path is unescaped before the quote check, so an encoded quote is also
                // rejected.
                string urlPath = Uri.UnescapeDataString(url.AbsolutePath);
                if (urlPath.Contains("\""))
                {
                    throw new ArgumentException("Invalid service URI path.");
                }

                // Builds the netsh wildcard form: scheme, "://+:", port, then the path, so port
                // 8080 with path /svc/ gives the scheme followed by ://+:8080/svc/, quoted as one
                // argument.
                string urlParam = "\"" + url.Scheme + "://+:" + url.Port.ToString() + urlPath + "\"";
                // The account is the world SID translated to its local account name, then prefixed
                // with a backslash and quoted.
                string userParam = "\"\\" + new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString() + "\"";

                string args = "http add urlacl url=" + urlParam + " " + "user=" + userParam;
                int proc_result = int.MaxValue;
                string proc_msg = string.Empty;

                // A non-zero exit code turns netsh's output and exit code into an exception, so
                // the catch shows both in one dialog.
                if (!StartProcess(args, out proc_result, out proc_msg, "netsh"))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(proc_msg);
                    sb.AppendLine("exitcode: " + proc_result.ToString());
                    throw new ArgumentException(sb.ToString());
                }
            }
            catch (Exception e)
            {
                App.ShowError("Set Http Setting Error", e);
            }
        }

        /// <summary>
        /// Http設定削除を行います
        /// </summary>
        /// <param name="url">url</param>
        private void DeleteHttpSetting(Uri url)
        {
            try
            {
                int proc_result = int.MaxValue;
                string proc_msg = string.Empty;

                // check if there is a setting.
                if (StartProcess("http show urlacl", out proc_result, out proc_msg, "netsh"))
                {
                    // Built the same way as in SetHttpSetting but without quotes, so it can be
                    // searched for in the textual netsh listing.
                    string urlParam = url.Scheme + "://+:" + url.Port.ToString() + Uri.UnescapeDataString(url.AbsolutePath);
                    // Deletion runs only when the listing contains the URL and the URL holds no
                    // quote; a failed listing skips it.
                    if (proc_msg.Contains(urlParam) && !urlParam.Contains("\""))
                    {
                        // remove it.
                        proc_result = int.MaxValue;
                        proc_msg = string.Empty;
                        string args = "\"" + urlParam + "\"";
                        // Quoted like the add command, so the URL stays one argument.
                        StartProcess("http delete urlacl url=" + args, out proc_result, out proc_msg, "netsh");
                    }
                }
            }
            catch (Exception e)
            {
                App.ShowError("Delete Http Setting Error", e);
            }
        }

        /// <summary>
        /// Runs an external tool hidden with redirected output, waits up to 10000 ms, and returns
        /// true only for exit code 0. Output is collected in the static databufSb, which is cleared
        /// at the start of each call.
        /// </summary>
        private static bool StartProcess(string parameter, out int exitcode, out string message, string name = "netsh")
        {
            bool ret = false;
            var procInfo = new ProcessStartInfo(name, parameter);
            procInfo.Verb = "runas"; // run with admin
                                     // Read output.
            procInfo.RedirectStandardOutput = true;
            procInfo.CreateNoWindow = true;
            procInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // UseShellExecute must be false for output redirection to work.
            procInfo.UseShellExecute = false;

            using (var process = new Process())
            {
                process.StartInfo = procInfo;

                databufSb.Clear();
                // DataReceived is static and appends to the shared buffer.
                process.OutputDataReceived += new DataReceivedEventHandler(DataReceived);

                process.Start();

                // Read output.
                process.BeginOutputReadLine();

                // On timeout a TimeoutException is thrown, which the callers' catch blocks report.
                if (!process.WaitForExit(10000))
                {
                    throw new TimeoutException(name + " process wait timeout");
                }

                if (process.ExitCode == 0)
                {
                    ret = true;
                }

                exitcode = process.ExitCode;
                message = databufSb.ToString();

                return ret;
            }
        }

        private static void DataReceived(object sender, DataReceivedEventArgs e)
        {
            // Lines are appended without separators, so the message is all output lines joined
            // together; the final null Data that marks the end of the stream appends nothing.
            databufSb.Append(e.Data);
        }

        /// <summary>
        /// LampのDevice設定値を検証する
        /// </summary>
        /// <returns></returns>
        private bool CheckLampValue()
        {
            // CQ1のときのみチェックを行う
            if (this.source.CurrentMachineType == EMachineType.ICM)
            {
                // LightSourceListにLampがあるか
                var lamp_lightSourceList = this.source.CurrentEquipmentInfo.Config.LightSourceList.SingleOrDefault(item => item is Lamp) != null ? true : false;

                // オプション設定
                var optionUnitsICM = this.source.CurrentEquipmentInfo.Config.OptionUnitsICM;
                // A lamp counts as enabled when either the bright-field or the phase lamp unit
                // option is on.
                var isLampOption = optionUnitsICM.IsBrightFieldLampUnit || optionUnitsICM.IsPhaseLampUnit;

                // It is an error when only one side has a lamp: a Lamp in the light source list
                // with both lamp options off, or a lamp option on with no Lamp in the list.
                var isError = lamp_lightSourceList != isLampOption;

                if (isError)
                {
                    MessageBox.Show(Application.Current.MainWindow, "Please check Light Source and Lamp option.", "Lamp Validation Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                return !isError;
            }
            // Other machine types skip this check.
            return true;
        }

        /// <summary>
        /// 外部制御設定の値を検証する
        /// </summary>
        /// <returns></returns>
        private bool CheckExternalControlSettingValue()
        {
            // CQ1のときのみチェックを行う
            if (this.source.CurrentMachineType == EMachineType.ICM)
            {
                var serviceUri = this.source.CurrentEquipmentInfo.ExternalControlSetting.ServiceURI;
                var crlSerialNumber = this.source.CurrentEquipmentInfo.ExternalControlSetting.CrlSerialNumberOfEventReceiver;

                // serviveUriが空でないなら
                if (!string.IsNullOrEmpty(serviceUri))
                {
                    Uri uri = null;
                    // Rules: http is accepted whatever CrlSerialNumberOfEventReceiver holds; https
                    // needs a non-empty serial number; any other scheme or an unparsable string
                    // fails. An empty ServiceURI skips the check and passes.
                    var success = Uri.TryCreate(serviceUri, UriKind.Absolute, out uri);
                    
                    // httpだったらcrlSerialNumberはキーでも空でも反応しない
                    var isSuccessServiceUri = success ?
                        (uri.Scheme == Uri.UriSchemeHttp ? true:
                        (uri.Scheme == Uri.UriSchemeHttps ? !string.IsNullOrEmpty(crlSerialNumber) : false))
                        : false;
                    var isError = !isSuccessServiceUri;
                    
                    if (isError)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Inputted value is invalid.\nPlease check External Control Setting.", "External Control Setting Validation Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }


                    return !isError;
                }
            }
            return true;
        }


        /// <summary>
        /// Tries each port in mainList with the item's check function and baud rate. The first port
        /// that passes gets the item's caption in both lists and is recorded on the item; if none
        /// passes, the item keeps its earlier state.
        /// </summary>
        private void CheckSerialConnectedCommunication(ObservableCollection<COMPort> mainList, ObservableCollection<COMPort> subList, COMPortChecker.CheckPortItem checkerItem)
        {
            foreach (var serialComport in mainList)
            {
                if (checkerItem.CheckConnectionFunc.Invoke(serialComport.Name, serialComport.Caption, checkerItem.BaudRate))
                {
                    this.ChangeCaptionName(subList, serialComport, checkerItem.TargetCaption);
                    checkerItem.ConnectedCOMPort = serialComport.Name;
                    checkerItem.IsSerialComConnected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Finds the port with the same Name in the other list and sets its caption, then sets the
        /// caption on the matched port itself; if no name matches, only the matched port changes.
        /// </summary>
        private void ChangeCaptionName(ObservableCollection<COMPort> optionTabComPortLists, COMPort serial, string changedCaption)
        {
            //①  オプション側のポート情報を対象の情報に変更し保存 →設定に反映されない
            foreach (var left in optionTabComPortLists)
            {
                if (serial.Name.Equals(left.Name))
                {
                    left.Caption = changedCaption;
                    break;
                }
            }

            //②  対象情報をオプション側の情報に変更し保存
            serial.Caption = changedCaption;
        }

        /// <summary>
        /// Runs only with the gas mixer unit enabled. It looks up the check item whose caption
        /// equals the caption of the option tab's selected port and, if that item was found
        /// connected, sends a format query.
        /// </summary>
        private void ChangeCommandFormatOfCQGASX()
        {
            if (!this.optionUnitSettingViewModel.IsGasMixerUnit) return;

            var gasMixerPortSetting = this.OptionUnitSettingViewModel.ComPortSettingViewModel.SelectComPort;
            var checkItem = this.comPortCheckList.FirstOrDefault(item => item.TargetCaption == gasMixerPortSetting.Caption);

            if (checkItem != null && checkItem.IsSerialComConnected)
            {
                var checker = new COMPortChecker();

                // The reply is tested with CheckReceiveString; a null reply means no answer, and
                // nothing more is sent.
                var currentFormat = checker.SendCommand(checkItem, "GM_CMDRTNFMT,1,?");

                if (currentFormat != null && this.CheckReceiveString(currentFormat, "0"))
                {
                    // Sent only when the reply value is "0"; the last command is sent with 2000 as
                    // an extra argument, the others with the checker's default.
                    checker.SendCommand(checkItem, "GM_CMDRTNFMT,1,1");

                    checker.SendCommand(checkItem, "GM_SAVEMEM,1", 2000);
                }
            }
        }

        /// <summary>
        /// Takes the text from the first OK onward, splits it on commas and compares the second
        /// field. For example, the reply "xOK,0" gives ["OK","0"] and matches "0". An OK at index
        /// 0, or no OK at all, gives false.
        /// </summary>
        private bool CheckReceiveString(string receiveString, string targetValue = "1")
        {
            var firstIndex = receiveString.IndexOf("OK", StringComparison.Ordinal);
            var receiveStrings = firstIndex > 0 ? receiveString.Substring(firstIndex).Split(',') : null;
            return receiveStrings != null && receiveStrings.Length > 1 && receiveStrings[1] == targetValue;
        }

        #endregion

        #region Command

        /// <summary>
        /// メンテナンスモード変更コマンド
        /// </summary>
        public ICommand ChangeMaintenanceModeCommand
        {
            get
            {
                // Each command is created on first access and cached, so bindings always get the
                // same instance.
                if (this.changeMaintenanceModeCommand == null)
                {
                    this.changeMaintenanceModeCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
                    {
                        var canChange = true;

                        // 通常モード時，パスワードが設定されている時のみダイアログを表示する
                        if (!this.IsMaintenanceMode && this.CurrentDeploySetting?.Password != null && this.CurrentDeploySetting?.Password.Length != 0)
                        {
                            var window = new PasswordDialogA();
                            window.Owner = Application.Current.MainWindow;

                            var result = window.ShowDialog();
                            // A dialog result with a wrong password blocks the toggle; a matching
                            // password lets it proceed.
                            if (result.HasValue)
                            {
                                if (this.CurrentDeploySetting.Password != window.InputText)
                                {
                                    // パスワード不正
                                    canChange = false;

                                    MessageBox.Show(
                                       "The password is incorrect. It will start in the normal mode.",
                                       "Information",
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Asterisk);
                                }
                            }
                            window.Close();
                        }

                        if (canChange)
                        {
                            // Goes through the property, so the title and both child view models
                            // are updated.
                            this.IsMaintenanceMode = !this.IsMaintenanceMode;
                        }
                    });
                }
                return this.changeMaintenanceModeCommand;
            }
        }

        /// <summary>
        /// 初期値の入力
        /// </summary>
        public ICommand DefaultCommand
        {
            get
            {
                if (this.defaultCommand == null)
                {
                    // Restores defaults into the model and refreshes the views; nothing is written
                    // until OK.
                    this.defaultCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => this.Default());
                }
                return this.defaultCommand;
            }
        }

        /// <summary>
        /// MS CODEシート画面の表示
        /// </summary>
        public ICommand MsCodeCommand
        {
            get
            {
                if (this.msCodeCommand == null)
                {
                    // Enabled only for EMachineType.CV1000, matching the guard inside ShowMsCode.
                    this.msCodeCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => this.ShowMsCode(), () => this.MachineType != null && this.MachineType.Value == EMachineType.CV1000);
                }
                return this.msCodeCommand;
            }
        }

        /// <summary>
        /// OKボタンのコマンド
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                if (this.okCommand == null)
                {
                    // The gas mixer step runs first, then Save. The window closes with true only
                    // if Save returns true; otherwise it stays open. The command is enabled only
                    // while the light source, emission filter and objective lens lists are all
                    // valid.
                    this.okCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
                        () =>
                        {
                            //右側ポートがSharedならserial通信の先にプロトコル更新
                            this.ChangeCommandFormatOfCQGASX();

                            // 保存処理
                            if (this.Save())
                            {
                                this.CloseAction(true);
                            }
                        },
                        () =>
                        {
                            // バリデーションエラーは表示ポートの選択には含まれないので、
                            // ウィンドウを直接バインドして検証結果を取得する
                            return this.EquipmentConfigurationViewModel.LightSourceListViewModel.IsValid &&
                                this.EquipmentConfigurationViewModel.EmissionFilterListViewModel.IsValid &&
                                this.EquipmentConfigurationViewModel.ObjectiveLenses.IsValid;
                        });
                }
                return this.okCommand;
            }
        }

        /// <summary>
        /// キャンセルボタンのコマンド
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (this.cancelCommand == null)
                {
                    // Closes with false without UpdateConfig or Save, so edits stay only in
                    // memory.
                    this.cancelCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => this.CloseAction(false));
                }
                return this.cancelCommand;
            }
        }

        /// <summary>
        /// メンテナンスモード変更コマンド
        /// </summary>
        private RelayCommand changeMaintenanceModeCommand;

        /// <summary>
        /// 初期値入力
        /// </summary>
        private RelayCommand defaultCommand;

        /// <summary>
        /// MS CODE
        /// </summary>
        private RelayCommand msCodeCommand;

        /// <summary>
        /// OK
        /// </summary>
        private RelayCommand okCommand;

        /// <summary>
        /// キャンセルコマンド
        /// </summary>
        private RelayCommand cancelCommand;

        #endregion
    }
}
