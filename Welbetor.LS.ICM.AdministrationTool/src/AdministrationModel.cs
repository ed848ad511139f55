/*
 * Builds the editable settings for each supported machine type from the saved equipment
 * configuration and system settings, falling back to defaults where needed. Initialize reads both
 * files, turning any load failure into null. It then fills EditItemDic with one target per type
 * through CreateTarget. Only the type that matches the saved configuration takes the file values;
 * the other type is built from defaults. CurrentEquipmentInfo reads the entry for
 * CurrentMachineType, so it returns null until Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.Robot;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// Administration Tool のシーケンスモデル。装置種別ごとの編集対象(今の設定ファイル、
    /// なければ既定値)を持つ。
    /// </summary>
    public class AdministrationModel : IDisposable
    {
        /// <summary>
        /// 選択可能な光源・フィルタ・対物レンズのファイルを置くフォルダ
        /// </summary>
        public static string WorkFolder { get; set; }

        /// <summary>
        /// サイレントモード(画面を出さずに設定を作成・更新する)
        /// </summary>
        public bool IsSilentMode { get; set; }

        /// <summary>
        /// fsutil 8dot3name set に渡す値(-1 なら変えない)
        /// </summary>
        public int Setting8dot3Value { get; set; } = -1;

        /// <summary>
        /// 装置種別ごとの編集対象
        /// </summary>
        public Dictionary<EMachineType, TargetEquipmentInfo> EditItemDic { get; } = new Dictionary<EMachineType, TargetEquipmentInfo>();

        /// <summary>
        /// 編集中の装置種別
        /// </summary>
        public EMachineType CurrentMachineType { get; set; } = EMachineType.ICM;

        /// <summary>
        /// 編集中の装置の設定
        /// </summary>
        public TargetEquipmentInfo CurrentEquipmentInfo
        {
            // Returns null until Initialize has filled EditItemDic, or when CurrentMachineType
            // names a type that has no entry.
            get { return EditItemDic.TryGetValue(CurrentMachineType, out var info) ? info : null; }
        }

        /// <summary>
        /// 配備設定
        /// </summary>
        public DeploySetting CurrentDeploySetting { get; set; }

        /// <summary>
        /// 配備設定の既定値(読むたびに新しく作る)
        /// </summary>
        public DeploySetting DefaultDeploySetting
        {
            // Calls GenDefault on every read instead of caching a value.
            get { return DeploySetting.GenDefault(); }
        }

        /// <summary>
        /// 今の設定ファイルの装置種別で初期化する(設定ファイルが無ければ ICM)
        /// </summary>
        public void Initialize()
        {
            Initialize(null);
        }

        /// <summary>
        /// 設定ファイルを読んで編集対象を作る
        /// </summary>
        /// <param name="machineType">編集する装置種別(null なら設定ファイルのもの)</param>
        public void Initialize(EMachineType? machineType)
        {
            // WorkFolder is static, so the last Initialize call on any instance sets it for all
            // instances.
            WorkFolder = FolderUtil.GetAdministrationTool();

            string settingFolder = FolderUtil.GetSystemSettingFolder(true);
            // Both loads go through LoadOrNull, so a missing or unreadable file gives null instead
            // of an exception, and the rest of Initialize builds from defaults.
            EquipmentConfiguration config = LoadOrNull(() => EquipmentConfiguration.Load(Path.Combine(settingFolder, EquipmentConfiguration.File_Name)));
            SystemSetting system = LoadOrNull(() => SystemSetting.Load(Path.Combine(settingFolder, SystemSetting.File_Name)));

            // Clearing first makes a repeated Initialize rebuild both entries instead of keeping
            // targets from an earlier run.
            EditItemDic.Clear();
            EditItemDic[EMachineType.ICM] = CreateTarget(EMachineType.ICM, config, system);
            EditItemDic[EMachineType.CV1000] = CreateTarget(EMachineType.CV1000, config, system);

            // An explicit machineType wins; otherwise the saved configuration's type is used, and
            // ICM when no configuration loaded. Example: Initialize(EMachineType.CV1000) with an
            // ICM file on disk edits CV1000, whose target was built from defaults because
            // isCurrent was false for it.
            CurrentMachineType = machineType ?? (config != null ? config.MachineType : EMachineType.ICM);
            CurrentDeploySetting = system?.DeploySetting ?? DeploySetting.GenDefault();
        }

        /// <summary>
        /// Runs the loader and turns any exception into null, which callers treat as "use the
        /// default". The class constraint lets null stand for failure.
        /// </summary>
        private static T LoadOrNull<T>(Func<T> load) where T : class
        {
            try
            {
                return load();
            }
            catch (Exception)
            {
                // 無い・読めないファイルは既定値から作り直す
                return null;
            }
        }

        /// <summary>
        /// 装置種別の編集対象を作る。その種別の設定ファイルがあればその値を、なければ既定値を使う。
        /// </summary>
        private static TargetEquipmentInfo CreateTarget(EMachineType type, EquipmentConfiguration config, SystemSetting system)
        {
            bool isICM = type == EMachineType.ICM;
            // When config is null, both types are built entirely from defaults.
            bool isCurrent = config != null && config.MachineType == type;
            var target = new TargetEquipmentInfo
            {
                MachineType = type,
                MachineData = isICM ? MachineDataDefine.ICM : MachineDataDefine.CV1000,
                GetDefaultConfig = isICM ? (Func<EquipmentConfiguration>)EquipmentProvider.GenDefaultEquipmentConfigurationICM : EquipmentProvider.GenDefaultEquipmentConfigurationCV1000,
                GetDefaultSerialCommunication = isICM ? (Func<SerialCommunication>)SerialCommunication.GenDefaultICM : SerialCommunication.GenDefaultCV1000,
                GetDefaultGasMixerParameter = GasMixerParameter.GenDefault,
                GenDefaultLaserCalibrationList = isICM ? (Func<decimal, LaserCalibrationList>)(ratio => LaserCalibrationList.GenDefault_ICM(ratio)) : (ratio => LaserCalibrationList.GenDefault_CV1000(ratio)),
                GenAdjustmentParameter = isICM ? (Func<CameraName, AdjustmentParameter>)AdjustmentParameter.GenDefault_ICM : AdjustmentParameter.GenDefault_CV1000,
            };
            // This default configuration is captured by the two lambdas below, so they read this
            // one object instead of asking for the default again.
            var defaultConfig = target.DefaultConfig;
            target.GetDeafultLightSourceList = () => DefaultLightSources(defaultConfig);
            target.GetDeafultEmissionFiltersList = () => defaultConfig.EmissionFilters;
            // Makes a fresh list of the two built-in lenses on each call.
            target.GetDeafultObjectiveLensList = () => new List<ObjectiveLens> { ObjectiveLens.GenDefault_UPLSAPO10X2(), ObjectiveLens.GenDefault_UPLXAPO10X() };

            target.Config = isCurrent ? config : target.DefaultConfig;
            // Serial settings come from the system file only for the current type and only when
            // the file has them; otherwise the type's default is used.
            target.SerialCommunication = isCurrent && system?.SerialCommunication != null ? system.SerialCommunication : target.DefaultSerialCommunication;
            // The gas mixer, external control and CV metadata settings come from the system file
            // whenever it has them, whatever the type; otherwise their defaults are used.
            target.GasMixerParameter = system?.GasMixerParameter ?? target.DefaultGasMixerParameter;
            target.ExternalControlSetting = system?.ExternalControlSetting ?? ExternalControlSetting.GenDefaultICM();
            target.CVMetadataSystemParameter = system?.CVMetadataSystemParameter ?? CV8kMetadataSystemParameter.GenDefault();
            target.UsableCameraList = new List<CameraPortInformation>();
            // Must follow the Config assignment, because the startup camera is derived from the
            // chosen configuration's camera ports.
            target.CameraNameAtStartup = EquipmentProvider.GetCurrentCameraName(target.Config.CameraPortInfos);

            // カメラ機種ごとのレーザー校正値と調整パラメータ: 起動時のカメラはファイルの値、他は既定値
            target.LaserCalibrationDic = new Dictionary<CameraName, LaserCalibrationList>();
            target.AdjustmentParameterDic = new Dictionary<CameraName, AdjustmentParameter>();
            // Every CameraName value gets an entry in both dictionaries, so later lookups by
            // camera find one.
            foreach (CameraName camera in Enum.GetValues(typeof(CameraName)))
            {
                LaserCalibrationList laser = null;
                AdjustmentParameter adjustment = null;
                // Only the startup camera of the current machine type reads the two files. Every
                // other camera, and any file that fails to load, gets a default generated for that
                // camera.
                if (isCurrent && camera == target.CameraNameAtStartup)
                {
                    laser = LoadOrNull(() => LaserCalibrationList.Load(Path.Combine(FolderUtil.GetSystemCondition(), LaserCalibrationList.File_Name)));
                    adjustment = LoadOrNull(() => AdjustmentParameter.Load(Path.Combine(FolderUtil.GetSystemCondition(), "AdjustmentParameter.xml")));
                }
                // The default calibration is generated with the ratio that
                // GetLaserCalibrationRatio gives for this camera.
                target.LaserCalibrationDic[camera] = laser ?? target.GenDefaultLaserCalibrationList(LaserCalibrationList.GetLaserCalibrationRatio(camera));
                target.AdjustmentParameterDic[camera] = adjustment ?? target.GenAdjustmentParameter(camera);
            }
            return target;
        }

        /// <summary>
        /// 選択可能な光源の既定値: 既定構成の光源(どの光源番号にも置けるよう番号 0)と、ICM ではランプ
        /// </summary>
        private static LightSourceList DefaultLightSources(EquipmentConfiguration defaultConfig)
        {
            // Builds a new list of clones on each call, so editing it leaves the default
            // configuration's light sources unchanged.
            var list = new LightSourceList();
            foreach (var source in defaultConfig.LightSourceList)
            {
                var clone = (ILightSource)source.Clone();
                clone.LightSourceIndex = 0;
                list.Add(clone);
            }
            if (defaultConfig.MachineType == EMachineType.ICM)
            {
                list.Add(new Lamp { Name = "Lamp" });
            }
            return list;
        }

        public void Dispose()
        {
            // Only empties the dictionary; the targets themselves are not disposed here.
            EditItemDic.Clear();
        }
    }
}
