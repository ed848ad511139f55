/*
 * Builds and holds the CV1000 device set. CreateDeviceObjects gives each unit its own device class
 * over one shared serial link, and the manager keeps the model objects for the filter wheel,
 * channel, stage, Z motor, pinhole disk, beams, lens changer and correction collars. Each plain
 * Get method and each ITargetObjectProvider GetObject call hands back the current property or
 * field, so all of them return null until CreateDeviceObjects has run. This machine has no
 * optional serial devices. The interface members that belong only to the ICM set throw
 * NotImplementedException when read.
 */
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// The stage incubator and temperature controller are also served through
    /// ITargetObjectProvider, by the GetObject overloads further down.
    /// </summary>
    public class DeviceManager :
     Model.Primitive.ITargetObjectProvider<IStageIncubator>
    , Model.Primitive.ITargetObjectProvider<ITemperature>
    , IDeviceManageable
    {
        #region Devices
        /// <summary>
        /// Each property below is publicly settable over its own field, so a caller can swap in a
        /// single device after CreateDeviceObjects has run.
        /// </summary>
        private IFilterWheel deviceFW;
        private IStage deviceStage;
        private IZMotor deviceZMotor;
        private ICSU deviceCSU;
        private IBeam deviceBeam;
        private IBrightField deviceBF;
        private IMSRevolver deviceMSRevolver;
        private IMSCorrectionCollar deviceMSCorrectionCollar;
        private IStageIncubator deviceStageIncubator;
        private ITemperature deviceTemperatureControl;
        private IUtility deviceUtility;
        private IAF deviceAF;
        public IFilterWheel DeviceFW
        {
            get => deviceFW;
            set => deviceFW = value;
        }
        public IStage DeviceStage
        {
            get => deviceStage;
            set => deviceStage = value;
        }
        public IZMotor DeviceZMotor
        {
            get => deviceZMotor;
            set => deviceZMotor = value;
        }
        public ICSU DeviceCSU
        {
            get => deviceCSU;
            set => deviceCSU = value;
        }
        public IBeam DeviceBeam
        {
            get => deviceBeam;
            set => deviceBeam = value;
        }
        public IBrightField DeviceBF
        {
            get => deviceBF;
            set => deviceBF = value;
        }
        public IMSRevolver DeviceMSRevolver
        {
            get => deviceMSRevolver;
            set => deviceMSRevolver = value;
        }
        public IMSCorrectionCollar DeviceMSCorrectionCollar
        {
            get => deviceMSCorrectionCollar;
            set => deviceMSCorrectionCollar = value;
        }
        public IStageIncubator DeviceStageIncubator
        {
            get => deviceStageIncubator;
            set => deviceStageIncubator = value;
        }
        public ITemperature DeviceTemperatureControl
        {
            get => deviceTemperatureControl;
            set => deviceTemperatureControl = value;
        }
        /// <summary>The time-out of a device command once connected: the serial link's own default (120 s).</summary>
        public int DefaultCommandTimeOutMs => 120000;

        public IUtility DeviceUtility
        {
            get => deviceUtility;
            set => deviceUtility = value;
        }
        public IAF DeviceAF
        {
            get => deviceAF;
            set => deviceAF = value;
        }
        public ISampleLoadable DeviceSampleLoader { get; private set; }
        /// <summary>
        /// These getters return the same references as the properties, so a replaced property is
        /// seen by the getters too.
        /// </summary>
        public IFilterWheel GetFw()
        {
            return DeviceFW;
        }
        public IStage GetStage()
        {
            return DeviceStage;
        }
        public IZMotor GetZMotor()
        {
            return DeviceZMotor;
        }
        public ICSU GetCSU()
        {
            return DeviceCSU;
        }
        public IBeam GetBeam()
        {
            return DeviceBeam;
        }
        public IBrightField GetBf()
        {
            return DeviceBF;
        }
        public IMSRevolver GetMSRevolver()
        {
            return DeviceMSRevolver;
        }
        public IUtility GetUtility()
        {
            return DeviceUtility;
        }
        public IAF GetAF()
        {
            return DeviceAF;
        }
        public IMSCorrectionCollar GetMSCorrectionCollar()
        {
            return DeviceMSCorrectionCollar;
        }
        /// <summary>
        /// Publicly settable, unlike in the ICM manager; GetParameterFromDeviceXXX uses whichever
        /// instance is here when it is called.
        /// </summary>
        public DeviceXXX DeviceXXX { get; set; }
        public string GetParameterFromDeviceXXX(int ch, string command)
        {
            // The (ch, command) parameters are passed to GetParameterString in reversed order.
            return DeviceXXX.GetParameterString(command, ch);
        }
        public RemoteDeviceSerial RemoteDevice { get; set; }
        #endregion
        #region Device Model
        /// <summary>
        /// Call this function event after equipconfig changed
        /// </summary>
        /// <param name="eqConf"></param>
        public void InitDeviceModelObjects(EquipmentConfiguration eqConf)
        {
            // Both models are rebuilt from scratch, so call this again after every equipment
            // change. The beam step also records the emission time.
            IinitBeammodel(eqConf.LightSourceList);
            IinitCorrectionCollarModel(eqConf.ObjectiveLenses);
        }

        /// <summary>
        /// FilterWheelModel
        /// </summary>
        private FilterWheelModel filterWheelModel = new FilterWheelModel();
        public FilterWheelModel FilterWheelModel
        {
            get => filterWheelModel;
            set => filterWheelModel = value;
        }
        /// <summary>
        /// SelectedChannelModel
        /// </summary>
        private SelectedChannelModel selectedChannelModel = new SelectedChannelModel();
        public SelectedChannelModel SelectedChannelModel
        {
            get => selectedChannelModel;
            set => selectedChannelModel = value;
        }

        /// <summary>
        /// StageModel
        /// </summary>
        private StageModel stageModel = new StageModel();
        public StageModel StageModel
        {
            get => stageModel;
            set => stageModel = value;
        }
         public void InitDeviceModelStage(EquipmentConfiguration eqConf,
             AutoFocusRetryParameter autoFocusRetry)
        {
            // Stores references, not copies, of the motor specification and retry parameters.
            this.StageModel.MotorsSpecification = eqConf.MotorsSpecification;
            this.StageModel.AutoFocusRetry = autoFocusRetry;
           
        }




        /// <summary>
        /// ZMotorModel
        /// </summary>
        private ZMotorModel zMotorModel = new ZMotorModel();
        public ZMotorModel ZMotorModel
        {
            get => zMotorModel;
            set => zMotorModel = value;
        }
        /// <summary>
        /// PinholeDiskModel
        /// </summary>
        private PinholeDiskModel pinholeDiskModel = new PinholeDiskModel();
        public PinholeDiskModel PinholeDiskModel
        {
            get => pinholeDiskModel;
            set => pinholeDiskModel = value;
        }
        /// <summary>
        /// BeamModel
        /// </summary>
        private BeamModel beamModel = new BeamModel();
        public BeamModel BeamModel
        {
            get => beamModel;
            set => beamModel = value;
        }
        /// <summary>
        /// Duplicate LightSourceIndex values overwrite one another, so indices 2, 2, 3 produce two
        /// beam entries.
        /// </summary>
        public void IinitBeammodel(List<ILightSource> lightSources)
        {
            BeamModel.Beams = new Dictionary<int, EachBeamModel>();
            foreach (var item in lightSources)
            {
                var i = item.LightSourceIndex;
                BeamModel.Beams[i] = new EachBeamModel();
            }
            BeamModel.RecordEmissionTime();
        }
        private MSRevolverModel mSRevolverModel = new MSRevolverModel();
        public MSRevolverModel MSRevolverModel
        {
            get => mSRevolverModel;
            set => mSRevolverModel = value;
        }
        private CorrectionCollarModel correctionCollarModel = new CorrectionCollarModel();
        public CorrectionCollarModel CorrectionCollarModel
        {
            get => correctionCollarModel;
            set => correctionCollarModel = value;
        }
        /// <summary>
        /// A lens gets an entry only when its collar is mounted and its position list is non-null.
        /// Entries are keyed by the collar's motor channel, not by the lens, so two lenses on
        /// channel 1 yield a single entry. Lenses without a collar leave the dictionary empty.
        /// </summary>
        public void IinitCorrectionCollarModel(List<ObjectiveLens> objectiveLenses)
        {
            CorrectionCollarModel.CorrectionCollars = new Dictionary<int, EachCorrectionCollarModel>();
            foreach (var item in objectiveLenses)
            {
                if (item.IsCorrectionCollarMounted && item.CorrectionCollarPositionList != null)
                {
                    var i = item.CorrectionCollarPositionList.MotorChannelNumber;
                    CorrectionCollarModel.CorrectionCollars[i] = new EachCorrectionCollarModel();
                }
            }
        }
        #endregion

        #region Get and Create objects

        /// <summary>
        /// The type and indicator arguments are ignored; the current field is returned, and it is
        /// null before CreateDeviceObjects.
        /// </summary>
        public IStageIncubator GetObject(IStageIncubator type, object indicator)
        {
            return this.deviceStageIncubator;
        }

        public ITemperature GetObject(ITemperature type, object indicator)
        {
            return this.deviceTemperatureControl;
        }

        /// <summary>
        /// Every device is built over the same link, and each call replaces all of them.
        /// isDefaultDummyDevice is not used by this set.
        /// </summary>
        public void CreateDeviceObjects(RemoteDeviceSerial remote, bool isDefaultDummyDevice)
        {
            RemoteDevice = remote;

            DeviceXXX = new DeviceXXX(remote);
            DeviceFW = new DeviceFW(remote);
            DeviceStage = new DeviceStage(remote);
            DeviceZMotor = new DeviceZMotor(remote);
            DeviceCSU = new DeviceCSU(remote);
            DeviceBeam = new DeviceBeamCombiner(remote);
            DeviceBF = new DeviceBrightField(remote);
            DeviceMSRevolver = new DeviceMSRevolver(remote);
            DeviceMSCorrectionCollar = new DeviceMSCorrectionCollar(remote);
            DeviceStageIncubator = new DeviceStageIncubator(remote);
            DeviceTemperatureControl = new DeviceTemperatureControl(remote);
            DeviceUtility = new DeviceUtility(remote);
            DeviceAF = new DeviceAF(remote);

            // Unlike the ICM set, the sample loader gets only the stage and Z motor, and it must
            // be built after both are assigned.
            DeviceSampleLoader = new DeviceSampleLoader
            {
                DeviceStage = this.DeviceStage,
                DeviceZMotor = this.DeviceZMotor,
            };

        }

        /// <summary>
        /// There is nothing to connect, and both GetOtherDevices overloads return an empty array
        /// whatever the type argument.
        /// </summary>
        public void ConnectOtherDevice() { }
        public IEnumerable<ISerialDevice> GetOtherDevices()
        {
            return new ISerialDevice[0];
        }
        public IEnumerable<ISerialDevice> GetOtherDevices(Type targetType)
        {
            return new ISerialDevice[0];
        }
        #endregion

        #region Not implement part of interface
        /// <summary>
        /// Each of these members throws as soon as it is read, so code holding an IDeviceManageable
        /// must not touch them on the CV1000 manager.
        /// </summary>
        public IAttachment DeviceAttachment => throw new NotImplementedException();

        public IUtilityBox DeviceUtilityBox => throw new NotImplementedException();

        public ITemperature2 DeviceTemperatureControl2 => throw new NotImplementedException();

        public ILaserPowerMonitor DeviceLaserPowerMonitor => throw new NotImplementedException();

        public ITopStageHeater DeviceTopTopStageHeater => throw new NotImplementedException();

        public IGasMixer DeviceGasMixer => throw new NotImplementedException();
        #endregion
    }
}
