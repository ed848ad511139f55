/*
 * Holds the equipment settings screen. Assigning Source builds the child view models for light
 * sources, emission filters, objective lenses, camera ports and the COM port. UpdateSource later
 * copies the edited values back into the same Source objects. Children are replaced whole on each
 * assignment, so references taken from the old children stop reflecting the screen.
 * IsMaintenanceMode is forwarded to the emission filter, objective lens and camera selector
 * children. Because of that, Source must be set first, so that those children exist.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using CameraProviderItems = Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 機器情報のViewmodel　
    /// </summary>
    public class EquipmentConfigurationViewModel : ViewModelBase
    {
        #region プロパティ

        /// <summary>
        /// ソース
        /// 
        /// 対応　対象機器情報　対象機器一覧
        /// </summary>
        private TargetEquipmentInfo source;

        /// <summary>
        /// ソース
        /// 
        /// 対応　対象機器情報　対象機器一覧
        /// </summary>
        public TargetEquipmentInfo Source
        {
            get { return source; }
            set
            {
                // The child view models are rebuilt before Source's change is raised, so bindings
                // that react to Source already see the new children.
                source = value;
                SetSource();
                RaisePropertyChanged("Source");
            }
        }

        private LightSourceListViewModel lightSourceListViewModel;

        /// <summary>
        /// ライトソースリストのViewModel
        /// </summary>
        public LightSourceListViewModel LightSourceListViewModel
        {
            get { return lightSourceListViewModel; }
            set
            {
                lightSourceListViewModel = value;
                RaisePropertyChanged("LightSourceListViewModel");
            }
        }

        private EmissionFilterListViewModel emissionFilterListViewModel;
        /// <summary>
        /// 透過フィルタリストのViewModel
        /// </summary>
        public EmissionFilterListViewModel EmissionFilterListViewModel
        {
            get { return emissionFilterListViewModel; }
            set
            {
                emissionFilterListViewModel = value;
                RaisePropertyChanged("EmissionFilterListViewModel");
            }
        }
        /// <summary>
        /// 対物レンズ一覧ViewModel
        /// </summary>
        private ObjectiveLensListViewModel objectiveLenses;
        /// <summary>
        /// 対物レンズ一覧ViewModel
        /// </summary>
        public ObjectiveLensListViewModel ObjectiveLenses
        {
            get { return objectiveLenses; }
            set
            {
                objectiveLenses = value;
                RaisePropertyChanged("ObjectiveLenses");
            }
        }
        /// <summary>
        ///カメラポート情報のViewModel 
        /// </summary>
        private ObservableCollection<CameraPortInformationViewModel> cameraPortInfos;

        /// <summary>
        ///カメラポート情報のViewModel 
        /// </summary>
        public ObservableCollection<CameraPortInformationViewModel> CameraPortInfos
        {
            get { return cameraPortInfos; }
            set
            {
                cameraPortInfos = value;
                RaisePropertyChanged("CameraPortInfos");
            }
        }

        private COMPortSettingViewModel comPortSettingViewModel;
        /// <summary>
        /// COMポートのViewmodel
        /// </summary>
        public COMPortSettingViewModel ComPortSettingViewModel
        {
            get
            {
                return comPortSettingViewModel;
            }
            set
            {
                comPortSettingViewModel = value;
                RaisePropertyChanged("ComPortSettingViewModel");
            }
        }

        private bool isMaintenanceMode;
        /// <summary>
        /// メンテナンスモード機能
        /// </summary>
        public bool IsMaintenanceMode
        {
            get
            {
                return isMaintenanceMode;
            }
            set
            {
                isMaintenanceMode = value;
                RaisePropertyChanged("IsMaintenanceMode");
                // The flag is forwarded to the children. Each of EmissionFilterListViewModel,
                // ObjectiveLenses and CameraPortInfos must already exist, which SetSource ensures.
                EmissionFilterListViewModel.IsMaintenanceMode = isMaintenanceMode;
                ObjectiveLenses.IsMaintenanceMode = isMaintenanceMode;
                foreach (var cameraPortInfo in cameraPortInfos)
                {
                    cameraPortInfo.CameraSelectorViewModel.IsMaintenanceMode = isMaintenanceMode;
                }
            }
        }
        #endregion

        #region メソッド

        /// <summary>
        /// 設定ファイルから機器設定画面を初期化する
        /// </summary>
        public void SetSource()
        {
            // A null source keeps the child view models from the previous source.
            if (source == null)
            {
                return;
            }

            //  LightSourceを初期化
            LightSourceListViewModel = new LightSourceListViewModel();
            // The light source rows are sized from the machine's maximum. The configuration, the
            // allowed types, the defaults and the shared light source catalog are passed in.
            LightSourceListViewModel.InitializeLightSource(source.Config, source.MachineData.MaxLightSource, source.MachineData.SettingLightSourceTypeList, source.DefaultConfig.LightSourceList
             , source.SelectableLightSourceList);

            //  EmissionFilterを初期化
            EmissionFilterListViewModel = new EmissionFilterListViewModel { IsMaintenanceMode = isMaintenanceMode };
            // Only wheel 1 is loaded. UpdateSource replaces Config.EmissionFilters with this
            // list's enabled rows, which all carry wheel number 1.
            EmissionFilterListViewModel.InitializeEmissionFilter(source.Config, 1, source.MachineData.MaxEmissionFilter, source.DefaultConfig.EmissionFilters, source.SelectableEmissionFilterList);

            //  ObjectiveLensを初期化
            ObjectiveLenses = new ObjectiveLensListViewModel { IsMaintenanceMode = isMaintenanceMode };
            // Objective lenses follow the same pattern: the configuration, the machine maximum,
            // the defaults and a shared catalog.
            ObjectiveLenses.InitializeObjectiveLens(source.Config, source.MachineData.MaxObjectiveLens, source.DefaultConfig.ObjectiveLenses, source.SelectableObjectiveLensList);

            // カメラポート情報を取得
            SetCameraPortInformation(source.Config, source.MachineData.MaxCameraPort, source.UsableCameraList);

            // The COM port selection is seeded from the stored serial port name and its caption.
            var comPort = new COMPort { Name = source.SerialCommunication.SerialPort, Caption = source.SerialCommunication.Name};
            ComPortSettingViewModel = new COMPortSettingViewModel(comPort);
        }

        /// <summary>
        /// 画面の変更　を　機器設定ファイルにセットする
        /// 
        /// </summary>
        /// <param name="isSilent">サイレントモードの場合true』</param>
        public void UpdateSource(bool isSilent)
        {
            if (source == null)
            {
                return;
            }

            // LightSourceList
            source.Config.LightSourceList = LightSourceListViewModel.GetLightSourceList();
            // The possibly edited catalogs are written back as well, so new or renamed entries are
            // kept alongside the configuration.
            source.SelectableLightSourceList = LightSourceListViewModel.SelectableLightSourceList;

            // EmissionFilters
            source.Config.EmissionFilters = EmissionFilterListViewModel.GetEmissionFilter();
            source.SelectableEmissionFilterList = EmissionFilterListViewModel.SelectableEmissionFilterList;

            // ObjectiveLenses
            source.Config.ObjectiveLenses = ObjectiveLenses.GetObjectiveLensList();
            source.SelectableObjectiveLensList = ObjectiveLenses.SelectableObjectiveLensList;

            // CameraPortInfos
            if (!isSilent)
            {
                // In silent mode the camera port list is left as it was in the configuration, and
                // the screen's camera rows are ignored.
                source.Config.CameraPortInfos = GetCameraPortInformation();
            }

            // CommunicationSetting
            source.SerialCommunication.SerialPort = ComPortSettingViewModel.SelectComPort.Name;
            source.SerialCommunication.Name = ComPortSettingViewModel.SelectComPort.Caption;
        }

        /// <summary>
        /// カメラポート情報のViewModelを生成する
        /// 
        /// カメラポート情報から生成する　足りない場合は、空で作る。
        /// 
        /// </summary>
        /// <param name="econfig">機器設定</param>
        /// <param name="portCount">最大カメラポート数</param>
        /// <param name="cameraList">登録してるカメラ情報</param>
        private void SetCameraPortInformation(EquipmentConfiguration econfig, int portCount, List<CameraPortInformation> cameraList)
        {
            var cameraPortInfos = new ObservableCollection<CameraPortInformationViewModel>();
            // One row is built for each port, numbered 1 to portCount. For each port, the first
            // configured entry with that number whose camera is neither Silent nor CameraLink is
            // used. For example, if port 2 is configured with a Silent camera, it gets an empty
            // row and has is false.
            for (var cameraPortIndex = 0; cameraPortIndex < portCount; cameraPortIndex++)
            {
                //機器設定からカメラ情報を作る
                bool has = false;
                var tempCameraPortInformation = new CameraPortInformation();
                // econfig.CameraPortInfos must be non-null, and each entry must carry a
                // CameraParameter with a Camera, because the loop reads Camera.Name.
                foreach (var aCameraPortInformation in econfig.CameraPortInfos)
                {
                    // サイレント以外のカメラ
                    if (aCameraPortInformation.CameraParameter.Camera.Name != CameraProviderItems.CameraName.Silent 
                     && aCameraPortInformation.CameraParameter.Camera.Name != CameraProviderItems.CameraName.CameraLink 
                     && aCameraPortInformation.Number == cameraPortIndex + 1)
                    {
                        tempCameraPortInformation = aCameraPortInformation;
                        has = true;
                        break;
                    }
                }

                if (!has)
                {
                    //機器設定からカメラ情報を作る 空
                    tempCameraPortInformation = new CameraPortInformation
                    {
                        CameraParameter = new CameraParameter()
                    };
                }

                // has tells the row whether a usable configured camera was found for this port.
                cameraPortInfos.Add(new CameraPortInformationViewModel(tempCameraPortInformation, cameraPortIndex + 1, has, cameraList));
            }
            CameraPortInfos = cameraPortInfos;
        }

        /// <summary>
        /// カメラポート情報のViewModelから、機器設定用のカメラポート一覧を取得する
        /// 
        /// </summary>
        private List<CameraPortInformation> GetCameraPortInformation()
        {
            List<CameraPortInformation> temp = new List<CameraPortInformation>();
            foreach (var cameraPortInfo in CameraPortInfos)
            {
                // Only rows marked IsUse are written. Unused ports are left out rather than stored
                // empty.
                if (cameraPortInfo.IsUse)
                {
                    temp.Add(cameraPortInfo.GetSource);
                }
            }
            return temp;
        }
        #endregion
    }
}
