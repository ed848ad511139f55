/*
 * Builds and holds the device objects for every machine handled by the ICM device classes. All of
 * them share the one serial link passed to CreateDeviceObjects, and the ChakerBoard device gets a
 * second link through its own create call. Equipment and SystemSetting feed HasGasMixer, and
 * HasGasMixer decides whether a gas mixer is built, connected and returned by GetOtherDevices.
 * They should therefore be set before CreateDeviceObjects and left alone afterwards, so that all
 * three calls agree. The model objects exist from construction, and the two Init methods fill them
 * from an equipment configuration.
 */
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Devices.DeviceICM;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.Devices.StandIn;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// Device set for every machine type other than CV1000; Equipment and SystemSetting should be
    /// set before creating devices, because HasGasMixer reads them. Of the CQV's extended devices
    /// no file of this program drives one: they are stand-ins (stubs/Devices) that answer as not
    /// mounted.
    /// </summary>
    public class DeviceICMManager : IExtendedDeviceManageable
    {
        #region EquipmentConfiguration

        /// <summary>
        /// Read only through HasGasMixer; while it is null, no gas mixer is created, connected or
        /// listed.
        /// </summary>
        private EquipmentConfiguration equipment;
        public EquipmentConfiguration Equipment
        {
            get => equipment;
            set => equipment = value;
        }
        #endregion
        #region SystemSettings
        /// <summary>
        /// HasGasMixer needs GasMixerParameter here to be non-null, and CreateDeviceObjects takes
        /// the gas mixer's serial settings from it.
        /// </summary>
        private SystemSetting systemSetting;
        public SystemSetting SystemSetting
        {
            get => systemSetting;
            set => systemSetting = value;
        }

        #endregion
        #region Device Conmunication Properties
        /// <summary>
        /// Built over the shared link in CreateDeviceObjects; GetParameterFromDeviceXXX reads
        /// through it and fails with a null reference if it is called before that.
        /// </summary>
        public DeviceXXX DeviceXXX { get; private set; }
        public RemoteDeviceSerial RemoteDevice { get; private set; }
        /// <summary>
        /// Set only by CreateDeviceChakerBoardObjects, so it can differ from RemoteDevice and stays
        /// null until that call.
        /// </summary>
        public RemoteDeviceSerial RemoteDeviceForChakerBoard { get; private set; }
        public IFilterWheel DeviceFW { get; private set; }
        public IStage DeviceStage { get; private set; }
        public IZMotor DeviceZMotor { get; private set; }
        public ICSU DeviceCSU { get; private set; }
        public IBeam DeviceBeam { get; private set; }
        public IBrightField DeviceBF { get; private set; }
        public IMSRevolver DeviceMSRevolver { get; private set; }
        public IAttachment DeviceAttachment { get; private set; }
        public IUtilityBox DeviceUtilityBox { get; private set; }
        /// <summary>
        /// Owns no link of its own: it wraps the stage, Z motor and utility objects that exist at
        /// the moment CreateDeviceObjects builds it.
        /// </summary>
        public ISampleLoadable DeviceSampleLoader { get; private set; }
        /// <summary>
        /// Both are DeviceStub instances, so their reads return fixed values and their writes do
        /// nothing.
        /// </summary>
        public IStageIncubator DeviceStageIncubator { get; private set; }
        public ITemperature DeviceTemperatureControl { get; private set; }
        public ITemperature2 DeviceTemperatureControl2 { get; private set; }
        public ITopStageHeater DeviceTopTopStageHeater { get; private set; }
        public ILaserPowerMonitor DeviceLaserPowerMonitor { get; private set; }
        /// <summary>The time-out of a device command once connected: the serial link's own default (120 s).</summary>
        public int DefaultCommandTimeOutMs => 120000;

        public IUtility DeviceUtility { get; private set; }
        public IAF DeviceAF { get; private set; }
        public IChakerBoard DeviceChakerBoard { get; private set; }


        #endregion
        #region Device Model
        //Single model
        private FilterWheelModel filterWheelModel = new FilterWheelModel();
        public FilterWheelModel FilterWheelModel
        {
            get => filterWheelModel;
            set => filterWheelModel = value;
        }
        private SelectedChannelModel selectedChannelModel = new SelectedChannelModel();
        public SelectedChannelModel SelectedChannelModel
        {
            get => selectedChannelModel;
            set => selectedChannelModel = value;
        }

        //Single model
        private StageModel stageModel = new StageModel();
        public StageModel StageModel
        {
            get => stageModel;
            set => stageModel = value;
        }
        //Single model
        private ZMotorModel zMotorModel = new ZMotorModel();
        public ZMotorModel ZMotorModel
        {
            get => zMotorModel;
            set => zMotorModel = value;
        }
        //Single model
        private PinholeDiskModel pinholeDiskModel = new PinholeDiskModel();
        public PinholeDiskModel PinholeDiskModel
        {
            get => pinholeDiskModel;
            set => pinholeDiskModel = value;
        }
        //Single model
        private BeamModel beamModel = new BeamModel();
        public BeamModel BeamModel { get => beamModel; set => beamModel = value; }
        //Single model
        private MSRevolverModel mSRevolverModel = new MSRevolverModel();
        public MSRevolverModel MSRevolverModel
        {
            get => mSRevolverModel;
            set => mSRevolverModel = value;
        }
        #endregion
        #region OtherUnit
        /// <summary>
        /// GasMixerユニットの有無で判定する
        /// </summary>
        public bool HasGasMixer
        {
            get
            {
                // Both the equipment and the gas mixer parameters must be present before the
                // option flag is even looked at. For example, equipment flagged with a gas mixer
                // but a null GasMixerParameter gives false. A null systemSetting also gives false,
                // through the null-conditional.
                if (equipment == null || systemSetting?.GasMixerParameter == null)
                {
                    return false;
                }

                return equipment.OptionUnitsICM.IsGasMixerUnit;
            }
        }

        public IGasMixer DeviceGasMixer { get; private set; }
        #endregion

        #region CQV extended devices (not mounted)
        /// <summary>
        /// These are built once with the manager and are get-only, so CreateDeviceObjects never
        /// replaces them. The three TemperatureControlBoard properties are three separate
        /// instances.
        /// </summary>
        public IWaterImmersionLens DeviceWaterImmersionLens { get; } = new WaterImmersionLensUnit();
        public ISystemUtility DeviceSystemUtility { get; } = new SystemUtility();
        public ITemperatureControlSensor DeviceTemperatureContorolSensor { get; } = new TemperatureControlBoard();
        public ITemperatureControlHeater DeviceTemperatureControlHeater { get; } = new TemperatureControlBoard();
        public ITemperatureControlBoard DeviceTemperatureControlBoard { get; } = new TemperatureControlBoard();
        public IFilterWheelExtended DeviceFWExtended { get; } = new ExtendedFilterWheel();
        public IDiskRefuge DeviceDiskRefuge { get; } = new DiskRefuge();
        public IWaterSupply DeviceWaterSupply { get; } = new WaterSupply();
        public ISolenoidValve DeviceSolenoidValve { get; } = new SolenoidValve();
        public ICoolingFan DeviceCoolingFan { get; } = new CoolingFan();
        #endregion

        #region CreateObject
        /// <summary>
        /// Each call replaces every device property with a new object over the given link. The old
        /// objects are dropped, not disconnected, by this method. Callers then connect them
        /// elsewhere, and connect the gas mixer through ConnectOtherDevice.
        /// </summary>
        public void CreateDeviceObjects(RemoteDeviceSerial remote, bool isDefaultDummyDevice)
        {
            RemoteDevice = remote;

            DeviceXXX = new DeviceXXX(remote);
            DeviceFW = new DeviceICMFW(remote);
            DeviceStage = new DeviceICMStage(remote);
            DeviceZMotor = new DeviceICMZMotor(remote);
            DeviceCSU = new DeviceICMCSU(remote);
            //Deviceでは無いが、DeviceICM_BFは管理大変なのでDeviceICM化
            DeviceBF = new DeviceICMBrightField(remote);
            DeviceMSRevolver = new DeviceICMLensChanger(remote);

            //AOTF&Shutter
            var deviceBeam = new DeviceICMBeamCombiner(remote); ;
            DeviceBeam = deviceBeam;

            //UtilBox
            var udeviceUtilityBox = new DeviceICMUtilityBox(remote);
            DeviceUtilityBox = udeviceUtilityBox;

            // The utility receives the same beam and utility-box instances that are exposed as
            // DeviceBeam and DeviceUtilityBox, so state changed through one is seen through the
            // other.
            var deviceUtility = new DeviceICMUtility(remote)
            {
                BeamUtility = deviceBeam,
                UtilityBox = udeviceUtilityBox,
            };
            DeviceUtility = deviceUtility;


            DeviceAF = new DeviceICMAF(remote);
            DeviceAttachment = new DeviceICMAttachment(remote);

            // This must come after DeviceStage, DeviceZMotor and DeviceUtility are assigned,
            // because it copies their current references; built earlier, it would hold the
            // previous call's objects or null.
            DeviceSampleLoader = new DeviceICMSampleLoader
            {
                DeviceStage = this.DeviceStage,
                DeviceZMotor = this.DeviceZMotor,
                DeviceUtility = this.DeviceUtility,
            };

            //Only stageが存在しない。　Dummy使っておけばどうせにしてくれるはず。
            DeviceStageIncubator = new DeviceStub();
            DeviceTemperatureControl = new DeviceStub();

            DeviceTemperatureControl2 = new DeviceICMTemperatureControl(remote);
            DeviceLaserPowerMonitor = new DeviceICMLaserPowerMonitor(remote);
            DeviceTopTopStageHeater = new DeviceICMTopStageHeater(remote);


            //ユニットの有無で作り分ける
            if (HasGasMixer)
            {
                var param = systemSetting.GasMixerParameter;
                // The gas mixer does not use the shared link; it is built from its own parameters,
                // with the dummy decision coming from its serial settings and isDefaultDummyDevice
                // passed as the fallback.
                var d = param.SerialCommunication.GetIsDummyDevice(isDefaultDummyDevice);
                DeviceGasMixer = new DeviceICMGasMixer(param, d);
            }

        }



        /// <summary>
        /// できたオブジェクトをここで実際に接続していきます。
        /// 私に判断できることではないので、しかるべきところで実際に接続して下さい。
        /// Wait処理とか処理時間が短いのでいれてありません。
        /// Check内容もぶっちゃけよアプリケーション依存しますが、その辺りは適当にみなさんで置いてください。
        /// </summary>
        public void ConnectOtherDevice()
        {
            //UIから疎通確認押下時に都度呼ばれる事想定
            if (HasGasMixer)
            {
                // HasGasMixer is evaluated again here rather than remembered from creation. Any
                // exception, including a null DeviceGasMixer when CreateDeviceObjects was never
                // called, is caught, written to the trace log, and not rethrown.
                try
                {
                    DeviceGasMixer.Connect();
                }
                catch
                {
                    Provider.Current.WriteLog(new TraceLog()
                    {
                        MethodName = GetType().Name + MethodBase.GetCurrentMethod().Name,
                        Information = "Failed to create connection.",
                    });
                }
            }

        }




        /// <summary>
        /// This is a lazy iterator that yields at most one device, and HasGasMixer is checked only
        /// when enumeration starts.
        /// </summary>
        public IEnumerable<ISerialDevice> GetOtherDevices()
        {
            //ユニットの有無で作り分ける
            if (HasGasMixer)
            {
                yield return DeviceGasMixer;
            }
        }
        /// <summary>
        /// Keeps only devices whose runtime type can be assigned to targetType. For example,
        /// typeof(IGasMixer) or typeof(ISerialDevice) returns the gas mixer when one exists, while
        /// an unrelated interface returns nothing.
        /// </summary>
        public IEnumerable<ISerialDevice> GetOtherDevices(Type targetType)
        {
            foreach (var device in GetOtherDevices())
            {
                if (targetType.IsAssignableFrom(device.GetType()))
                {
                    yield return device;
                }
            }
        }


        //Chakerボードはメンバが追加される毎にデバイスを増やしてるので、既存この処理を従来呼び出し位置で呼び出しても何もしないように注意
        //webからの要望で処理分割した関係から、呼ぶのをやる事にしました。
        public void CreateDeviceChakerBoardObjects(RemoteDeviceSerial remote)
        {
            // Independent of CreateDeviceObjects. Calling it again replaces both the link
            // reference and the ChakerBoard object.
            RemoteDeviceForChakerBoard = remote;
            DeviceChakerBoard = new DeviceICMChakerBoard(remote);
        }
        #endregion

        /// <summary>
        /// Call this function event after equipconfig changed
        /// </summary>
        /// <param name="eqConf"></param>
        public void InitDeviceModelObjects(EquipmentConfiguration eqConf)
        {
            //ICMって光源以外にないんだよね
            IinitBeammodel(eqConf.LightSourceList);
        }
        /// <summary>
        /// Copies references only, so later changes to eqConf.MotorsSpecification or to the retry
        /// object show through StageModel.
        /// </summary>
        public void InitDeviceModelStage(EquipmentConfiguration eqConf,
            AutoFocusRetryParameter autoFocusRetry)
        {
            this.StageModel.MotorsSpecification = eqConf.MotorsSpecification;
            this.StageModel.AutoFocusRetry = autoFocusRetry;

        }

        /// <summary>
        /// The caller's (ch, command) order is swapped to the (command, ch) order that
        /// GetParameterString takes.
        /// </summary>
        public string GetParameterFromDeviceXXX(int ch, string command)
        {
            return DeviceXXX.GetParameterString(command, ch);
        }

        /// <summary>
        /// Replaces the whole dictionary, so beams from an earlier configuration are dropped. Light
        /// sources that share an index collapse into one entry: indices 0, 1, 1 give keys 0 and 1.
        /// An empty list leaves the dictionary empty, and the emission time is recorded in every
        /// case.
        /// </summary>
        private void IinitBeammodel(List<ILightSource> lightSources)
        {
            BeamModel.Beams = new Dictionary<int, EachBeamModel>();
            foreach (var item in lightSources)
            {
                var i = item.LightSourceIndex;
                BeamModel.Beams[i] = new EachBeamModel();
            }
            BeamModel.RecordEmissionTime();
        }
    }
}
