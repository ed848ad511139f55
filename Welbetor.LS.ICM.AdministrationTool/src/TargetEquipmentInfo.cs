/*
 * Gathers the settings of the target equipment for the administration tool: machine type,
 * configuration objects, camera settings and three selectable lists of light sources, emission
 * filters and objective lenses. Each default comes from a replaceable delegate, so a caller can
 * plug in machine-specific defaults while the built-in delegates return empty objects. The
 * selectable lists load lazily on their first property read, from XML files under
 * AdministrationModel.WorkFolder. They fall back to generated defaults when a file is missing, is
 * for another machine type or fails to load. MachineType and the default delegates should
 * therefore be set before that first read. The save methods write a list only once it has been
 * loaded or assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.Robot;
using Welbetor.LS.ICM.Util;


namespace Welbetor.LS.ICM.AdministrationTool
{
    public class TargetEquipmentInfo
    {
        private EMachineType machineType;
        private EquipmentConfiguration config;
        private MachineDataDefine machineData;
        private SerialCommunication serialCommunication;
        private GasMixerParameter gasMixerParameter;
        private ExternalControlSetting externalControlSetting;
        private CV8kMetadataSystemParameter cvMetadataSystemParameter;
        private SelectableLightSourceList selectableLightSourceList;
        /// <summary>
        /// Laser correction values, one LaserCalibrationList per camera name.
        /// </summary>
        private Dictionary<CameraName, LaserCalibrationList> laserCalibrationDic;
        private SelectableEmissionFilterList selectableEmissionFilterList;
        private SelectableObjectiveLensList selectableObjectiveLensList;
        private List<CameraPortInformation> usableCameraList;
        private CameraName cameraNameAtStartup;
        private Dictionary<CameraName, AdjustmentParameter> adjustmentParameterDic;

        /// <summary>
        /// Compared with the Target stored in each list file when loading; changing it after a list
        /// is loaded does not reload that list.
        /// </summary>
        public EMachineType MachineType
        {
            get { return machineType; }
            set { machineType = value; }
        }

        public EquipmentConfiguration Config
        {
            get { return config; }
            set { config = value; }
        }

        /// <summary>
        /// デフォルトの値.
        /// 読み取り専用.
        /// プロパティは若干取得コストが大きくなるが簡単のため実装, 許容する.
        /// </summary>
        public EquipmentConfiguration DefaultConfig
        {
            // Each read calls the delegate again, so with the built-in delegate every read yields
            // a new EquipmentConfiguration instead of a cached one.
            get { return GetDefaultConfig(); }
        }

        private Func<EquipmentConfiguration> getDefaultConfig = () => { return new EquipmentConfiguration(); };

        /// <summary>
        /// デフォルトのEquipmentConfigurationを返す関数.
        /// </summary>
        public Func<EquipmentConfiguration> GetDefaultConfig
        {
            get { return getDefaultConfig; }
            set { getDefaultConfig = value; }
        }

        public MachineDataDefine MachineData
        {
            get { return machineData; }
            set { machineData = value; }
        }

        /// <summary>
        /// ICMのシリアル通信設定値。
        /// </summary>
        public SerialCommunication SerialCommunication
        {
            get { return serialCommunication; }
            set { serialCommunication = value; }
        }

        /// <summary>
        /// デフォルトのSerialCommunication.
        /// 読み取り専用.
        /// プロパティは若干取得コストが大きくなるが簡単のため実装, 許容する.
        /// </summary>
        public SerialCommunication DefaultSerialCommunication
        {
            get { return GetDefaultSerialCommunication(); }
        }

        private Func<SerialCommunication> getDefaultSerialCommunication = () => { return new SerialCommunication(); };

        /// <summary>
        /// デフォルトのSerialCommnunicationを返す関数.
        /// </summary>
        public Func<SerialCommunication> GetDefaultSerialCommunication
        {
            get { return getDefaultSerialCommunication; }
            set { getDefaultSerialCommunication = value; }
        }

        /// <summary>
        /// ICMのガスミキサパラメータ。
        /// </summary>
        public GasMixerParameter GasMixerParameter
        {
            get { return gasMixerParameter; }
            set { gasMixerParameter = value; }
        }

        /// <summary>
        /// デフォルトのGasMixerParameter.
        /// 読み取り専用.
        /// プロパティは若干取得コストが大きくなるが簡単のため実装, 許容する.
        /// </summary>
        public GasMixerParameter DefaultGasMixerParameter
        {
            get { return GetDefaultGasMixerParameter(); }
        }

        private Func<GasMixerParameter> getDefaultGasMixerParameter = () => { return new GasMixerParameter(); };

        /// <summary>
        /// デフォルトのGasMixerParameterを返す関数.
        /// </summary>
        public Func<GasMixerParameter> GetDefaultGasMixerParameter
        {
            get { return getDefaultGasMixerParameter; }
            set { getDefaultGasMixerParameter = value; }
        }

        /// <summary>
        /// ICMの外部制御設定値。
        /// </summary>
        public ExternalControlSetting ExternalControlSetting
        {
            get { return externalControlSetting; }
            set { externalControlSetting = value; }
        }

        /// <summary>
        /// デフォルトのExternalControlSetting.
        /// 読み取り専用.
        /// プロパティは若干取得コストが大きくなるが簡単のため実装, 許容する.
        /// </summary>
        public ExternalControlSetting DefaultExternalControlSetting
        {
            // Unlike the other Default properties, this passes the current ExternalControlSetting
            // to the delegate. The built-in delegate edits that same object in place and returns
            // it, so reading this property also changes ExternalControlSetting. It yields null
            // when ExternalControlSetting is null.
            get { return GetDefaultExternalControlSetting(externalControlSetting); }
        }

        private Func<ExternalControlSetting, ExternalControlSetting> getDefaultExternalControlSetting =
            (target) =>
            {
                if (target == null) { return null; }
                // Only these three fields are reset from the generated defaults; every other field
                // of target keeps its current value.
                var generated = ExternalControlSetting.GenDefaultICM();
                target.ServiceURI = generated.ServiceURI;
                target.CrlSerialNumberOfEventReceiver = generated.CrlSerialNumberOfEventReceiver;
                target.AutoSuppressAlarmMode = generated.AutoSuppressAlarmMode;
                return target;
            };


        /// <summary>
        /// デフォルトのExternalControlSettingを返す関数.
        /// </summary>
        public Func<ExternalControlSetting, ExternalControlSetting> GetDefaultExternalControlSetting
        {
            get { return getDefaultExternalControlSetting; }
            set { getDefaultExternalControlSetting = value; }
        }

        /// <summary>
        /// ICMのメタデータシステムパラメータ。
        /// </summary>
        public CV8kMetadataSystemParameter CVMetadataSystemParameter
        {
            get { return cvMetadataSystemParameter; }
            set { cvMetadataSystemParameter = value; }
        }

        /// <summary>
        /// デフォルトのCV8kMetadataSystemParameter.
        /// 読み取り専用.
        /// プロパティは若干取得コストが大きくなるが簡単のため実装, 許容する.
        /// </summary>
        public CV8kMetadataSystemParameter DefaultCVMetadataSystemParameter
        {
            // Same in-place pattern: with the built-in delegate, reading this property resets
            // OutputTarget on CVMetadataSystemParameter itself and returns that object.
            get { return GetDefaultCVMetadataSystemParameter(CVMetadataSystemParameter); }
        }

        private Func<CV8kMetadataSystemParameter, CV8kMetadataSystemParameter> getDefaultCVMetadataSystemParameter =
             (target) =>
             {
                 if (target == null) { return null; }
                 var generated = CV8kMetadataSystemParameter.GenDefault();
                 target.OutputTarget = generated.OutputTarget;
                 return target;
             };

        /// <summary>
        /// デフォルトのCV8kMetadataSystemParameterを返す関数.
        /// </summary>
        public Func<CV8kMetadataSystemParameter, CV8kMetadataSystemParameter> GetDefaultCVMetadataSystemParameter
        {
            get { return getDefaultCVMetadataSystemParameter; }
            set { getDefaultCVMetadataSystemParameter = value; }
        }

        /// <summary>
        /// 選択可能な光源データへのファイルパス
        /// </summary>
        private string SelectableLightSourceListPath { get { return CreateAdministrationsFilesPath(SelectableLightSourceList.Suffix_File_Name); } }

        /// <summary>
        /// 選択可能な光源
        /// </summary>
        public SelectableLightSourceList SelectableLightSourceList
        {
            get
            {
                // Loads on first read only; assigning null through the setter makes the next read
                // load from the file again.
                if (selectableLightSourceList == null)
                {
                    selectableLightSourceList = LoadSelectableLightSourceList();
                }
                return selectableLightSourceList;
            }
            set { selectableLightSourceList = value; }
        }

        /// <summary>
        /// The built-in delegate yields an empty list, so the generated default selection has no
        /// light sources unless it is replaced.
        /// </summary>
        private Func<LightSourceList> getDeafultLightSourceList = () => { return new LightSourceList(); };

        /// <summary>
        /// デフォルトのLightSourceListを返す関数.
        /// </summary>
        public Func<LightSourceList> GetDeafultLightSourceList
        {
            get { return getDeafultLightSourceList; }
            set { getDeafultLightSourceList = value; }
        }

        /// <summary>
        /// カメラ機種毎のレーザー光源の補正値.
        /// </summary>
        public Dictionary<CameraName, LaserCalibrationList> LaserCalibrationDic
        {
            get
            {
                return laserCalibrationDic;
            }
            set
            {
                laserCalibrationDic = value;
            }
        }

        /// <summary>
        /// The built-in delegate ignores the ratio argument and returns an empty list.
        /// </summary>
        private Func<decimal, LaserCalibrationList> genDefaultLaserCalibrationList = (ratio) => { return new LaserCalibrationList(); };

        /// <summary>
        /// デフォルトのLaserCalicurationListを生成する関数
        /// </summary>
        public Func<decimal, LaserCalibrationList> GenDefaultLaserCalibrationList
        {
            get { return genDefaultLaserCalibrationList; }
            set { genDefaultLaserCalibrationList = value; }
        }

        /// <summary>
        /// 選択可能な放出用フィルタへのファイルパス
        /// </summary>
        private string SelectableFilterListPath { get { return CreateAdministrationsFilesPath("SelectableEmissionFilterList.xml"); } }

        /// <summary>
        /// 選択可能な放出用フィルタ
        /// </summary>
        public SelectableEmissionFilterList SelectableEmissionFilterList
        {
            get
            {
                // Lazy load, as for the light source list; the result depends on MachineType at
                // the time of the first read.
                if (selectableEmissionFilterList == null)
                {
                    selectableEmissionFilterList = LoadSelectableEmissionFilterList();
                }
                return selectableEmissionFilterList;
            }
            set { selectableEmissionFilterList = value; }
        }

        private Func<EmissionFilterList> getDeafultEmissionFiltersList = () => { return new EmissionFilterList(); };

        /// <summary>
        /// デフォルトのEmissionFilterListを返す関数.
        /// </summary>
        public Func<EmissionFilterList> GetDeafultEmissionFiltersList
        {
            get { return getDeafultEmissionFiltersList; }
            set { getDeafultEmissionFiltersList = value; }
        }

        /// <summary>
        /// 選択可能な対物レンズへのファイルパス
        /// </summary>
        private string SelectableObjectiveListPath { get { return CreateAdministrationsFilesPath("SelectableObjectiveLensList.xml"); } }

        /// <summary>
        /// 選択可能な対物レンズ
        /// </summary>
        public SelectableObjectiveLensList SelectableObjectiveLensList
        {
            get
            {
                // Lazy load, as for the other selectable lists.
                if (selectableObjectiveLensList == null)
                {
                    selectableObjectiveLensList = LoadSelectableObjectiveLensList();
                }
                return selectableObjectiveLensList;
            }
            set { selectableObjectiveLensList = value; }
        }

        private Func<List<ObjectiveLens>> getDeafultObjectiveLensList = () => { return new List<ObjectiveLens>(); };

        /// <summary>
        /// デフォルトのObjectiveLensListを返す関数.
        /// </summary>
        public Func<List<ObjectiveLens>> GetDeafultObjectiveLensList
        {
            get { return getDeafultObjectiveLensList; }
            set { getDeafultObjectiveLensList = value; }
        }

        /// <summary>
        /// 使用するカメラリスト
        /// </summary>
        public List<CameraPortInformation> UsableCameraList
        {
            get { return usableCameraList; }
            set { usableCameraList = value; }
        }

        /// <summary>
        /// スタートアップカメラ
        /// </summary>
        public CameraName CameraNameAtStartup
        {
            get { return cameraNameAtStartup; }
            set { cameraNameAtStartup = value; }
        }

        /// <summary>
        /// 調整パラメータ
        /// </summary>
        public Dictionary<CameraName, AdjustmentParameter> AdjustmentParameterDic
        {
            get { return adjustmentParameterDic; }
            set { adjustmentParameterDic = value; }
        }

        /// <summary>
        /// カメラ毎のデフォルトの調整パラメータを返す関数
        /// </summary>
        public Func<CameraName, AdjustmentParameter> GenAdjustmentParameter
        {
            get { return genAdjustmentParameter; }
            set { genAdjustmentParameter = value; }
        }

        /// <summary>
        /// The built-in delegate ignores the camera argument, so every camera gets an empty
        /// AdjustmentParameter.
        /// </summary>
        private Func<CameraName, AdjustmentParameter> genAdjustmentParameter = (camera) => { return new AdjustmentParameter(); };

        /// <summary>
        /// Administrationsパスを作成する
        /// </summary>
        /// <param name="fileSuffix">ファイル名</param>
        /// <returns>指定したファイルのパス</returns>
        public string CreateAdministrationsFilesPath(string fileSuffix)
        {
            // WorkFolder is read on each call, so every list path follows the current work folder.
            return Path.Combine(AdministrationModel.WorkFolder, fileSuffix);
        }

        /// <summary>
        /// 選択可能な光源をロードする
        /// </summary>
        public SelectableLightSourceList LoadSelectableLightSourceList()
        {
            SelectableLightSourceList selectableLightSourceList = null;
            try
            {
                var path = SelectableLightSourceListPath;
                // A missing file is not an error; defaults are generated for the current
                // MachineType.
                if (File.Exists(path))
                {
                    var loadSelectableLightSource = SelectableLightSourceList.Load(path);
                    // A file saved for another machine type is discarded whole, not merged, and
                    // defaults take its place.
                    selectableLightSourceList = MachineType == loadSelectableLightSource.Target ? loadSelectableLightSource : SelectableLightSourceList.GenDefault(MachineType, GetDeafultLightSourceList());
                }
                else
                {
                    selectableLightSourceList = SelectableLightSourceList.GenDefault(MachineType, GetDeafultLightSourceList());
                }
            }
            catch
            {
                // Any failure while reading or parsing the file, such as an unknown Target name,
                // is swallowed and defaults are returned.
                selectableLightSourceList = SelectableLightSourceList.GenDefault(MachineType, GetDeafultLightSourceList());
            }
            return selectableLightSourceList;
        }

        /// <summary>
        /// 選択可能な光源をファイルに保存する
        /// </summary>
        public void SaveSelectableLightSourceList()
        {
            // Tests the field rather than the property, so a list that was never read or assigned
            // is not loaded just to be saved; the property on the next line then returns that same
            // field.
            if (selectableLightSourceList != null)
            {
                SelectableLightSourceList.Save(SelectableLightSourceListPath);
            }
        }

        /// <summary>
        /// 選択可能な放出用フィルタをロードする
        /// </summary>
        public SelectableEmissionFilterList LoadSelectableEmissionFilterList()
        {
            // Unlike the light source list, this starts from the defaults and merges entries from
            // the file into them.
            var selectableEmissionFilterList = SelectableEmissionFilterList.GenDefault(MachineType, GetDeafultEmissionFiltersList());
            try
            {
                var path = SelectableFilterListPath;
                if (File.Exists(path))
                {
                    var loadList = SelectableEmissionFilterList.Load(path);
                    // When the file's Target differs from MachineType, the file is ignored and
                    // only the defaults remain.
                    if (loadList.Target == MachineType)
                    {
                        foreach (var loadEM in loadList.EmissionFilterList)
                        {
                            // A file entry is added only when no entry with the same Name is
                            // already present, so defaults win on a name clash. Later duplicates
                            // within the file are also skipped because the list grows as it is
                            // checked. For example, defaults {A, B} and file {B', C} give {A, B,
                            // C}, with B taken from the defaults.
                            if (selectableEmissionFilterList.EmissionFilterList.Where(val => loadEM.Name == val.Name).Count() == 0)
                            {
                                selectableEmissionFilterList.EmissionFilterList.Add(loadEM);
                            }
                        }
                    }
                }
            }
            catch
            {
                // A failure discards any partial merge and regenerates the defaults from scratch.
                selectableEmissionFilterList = SelectableEmissionFilterList.GenDefault(MachineType, GetDeafultEmissionFiltersList());
            }
            return selectableEmissionFilterList;
        }

        /// <summary>
        /// 選択可能な放出用フィルタをファイルに保存する
        /// </summary>
        public void SaveSelectableFilterList()
        {
            if (selectableEmissionFilterList != null)
            {
                SelectableEmissionFilterList.Save(SelectableFilterListPath);
            }
        }

        /// <summary>
        /// 選択可能な対物レンズをロードする
        /// </summary>
        public SelectableObjectiveLensList LoadSelectableObjectiveLensList()
        {
            SelectableObjectiveLensList selectableObjectiveLensList = null;
            try
            {
                var path = SelectableObjectiveListPath;
                if (File.Exists(path))
                {
                    var loadList = SelectableObjectiveLensList.Load(path);
                    // The loaded list is kept only when its Target matches; the version check
                    // below can still replace it.
                    selectableObjectiveLensList = MachineType == loadList.Target ? loadList : SelectableObjectiveLensList.GenDefault(MachineType, GetDeafultObjectiveLensList());
                    // Any FileVersion other than "3.0", including a missing one, rebuilds the
                    // result as defaults plus the file's extra lenses. This check runs whether or
                    // not Target matched.
                    if (loadList.FileVersion != "3.0")
                    {
                        var defaultList = SelectableObjectiveLensList.GenDefault(MachineType, GetDeafultObjectiveLensList());
                        // Keeps the file lenses whose ProductInformation.Name matches no default
                        // lens. For example, defaults {10x, 20x} and file {20x, 40x} give {10x,
                        // 20x, 40x}, with 20x from the defaults. SingleOrDefault throws when the
                        // defaults hold the same name twice, and a null ProductInformation throws
                        // as well; in both cases the catch falls back to plain defaults.
                        var addLensList = loadList.ObjectiveLensList.Where(lens => defaultList.ObjectiveLensList.SingleOrDefault(defaultLens => defaultLens.ProductInformation.Name == lens.ProductInformation.Name) == null).ToList();
                        if (addLensList != null)
                        {
                            foreach (var lens in addLensList)
                            {
                                defaultList.ObjectiveLensList.Add(lens);
                            }
                        }
                        selectableObjectiveLensList = defaultList;
                    }

                }
                else
                {
                    selectableObjectiveLensList = SelectableObjectiveLensList.GenDefault(MachineType, GetDeafultObjectiveLensList());
                }
            }
            catch
            {
                selectableObjectiveLensList = SelectableObjectiveLensList.GenDefault(MachineType, GetDeafultObjectiveLensList());
            }
            return selectableObjectiveLensList;
        }

        /// <summary>
        /// 選択可能な対物レンズをファイルに保存する
        /// </summary>
        public void SaveSelectableObjectiveLensList()
        {
            // Uses the field directly, so nothing is loaded; a list that was never read or
            // assigned is not written.
            if (selectableObjectiveLensList != null)
            {
                selectableObjectiveLensList.Save(SelectableObjectiveListPath);
            }
        }
    }
}
