/*
 * Holds the instrument's loaded equipment setup and builds default setups for the ICM and CV1000
 * machine types. LoadEquipmentFiles is the entry point: it reads the equipment configuration XML,
 * writing a default when the file is missing or backing up and migrating a file whose version is
 * not "1.0". It can swap in a dummy camera, then loads attachments, containers, lens calibrations,
 * autofocus parameters, laser calibrations and the environment calibration from the given paths.
 * Setting Config derives the machine type and option-unit wrapper, and setting AFParamList hands
 * the list and a lens lookup to AFConditionProvider, so both must be assigned before autofocus
 * lookups run. Static helpers build default camera port entries and load or create calibration
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.CaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using CameraProviderItems = Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

namespace Welbetor.LS.ICM.Model.Models
{
    public class EquipmentProvider
    {
        private EquipmentConfiguration config;
        private AutoFocusParameterList afParamList;
        private LaserCalibrationList laserCalibrationList;
        /// <summary>
        /// Comes from the last non-null Config; setting Config to null leaves the previous value,
        /// which starts as the enum default.
        /// </summary>
        private EMachineType machineType;
        private OptionUnitsWrapper optionUnits;
        /// <summary>
        /// Maps an objective lens product name to the autofocus parameter entry with the same
        /// ProductName; filled by LoadEquipmentFiles and read by both GetAutoFocusParameterOfLens
        /// overloads.
        /// </summary>
        private Dictionary<string, AutoFocusParameter> afParameterOfLensDic = new Dictionary<string, AutoFocusParameter>();

        public Dictionary<string, AutoFocusParameter> AfParameterOfLensDic
        {
            get { return afParameterOfLensDic; }
        }

        public EquipmentConfiguration Config
        {
            get { return config; }
            set
            {
                config = value;
                if (config != null)
                {
                    machineType = config.MachineType;
                }
                // The wrapper is rebuilt on every assignment, including null, using the machine
                // type kept from the last non-null configuration.
                OptionUnits = new OptionUnitsWrapper(config, machineType);
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        public AttachmentsInformation AttachmentsInformation { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public ContainersInformation ContainersInformation { get; set; }

        public ObjectiveLensCalibrationList ObjectiveLensCalibrationList { get; set; }

        public EnvironmentCalibration EnvironmentCalibration { get; set; }
        public AutoFocusParameterList AFParamList
        {
            get
            {
                return afParamList;
            }

            set
            {
                // Stores the list, then gives it and this instance's GetAutoFocusParameterOfLens
                // to AFConditionProvider, so the provider that assigned the list most recently is
                // the one consulted.
                afParamList = value;
                AFConditionProvider.AFParamList = AFParamList;
                AFConditionProvider.GetAutoFocusParameterOfLensFunc = GetAutoFocusParameterOfLens;
            }
        }
        public LaserCalibrationList LaserCalibrationList
        {
            get { return laserCalibrationList; }
            set { laserCalibrationList = value; }
        }
        public EMachineType MachineType
        {
            get { return machineType; }
        }

        /// <summary>CQ1(ICM)か</summary>
        public bool IsCQ1 => MachineType == EMachineType.ICM;

        /// <summary>CQV か</summary>
        public bool IsCQV => MachineType == EMachineType.CQV;

        /// <summary>SS2000 のハンドリング装置が付いているか</summary>
        public bool IsSS2000 => HandlingMachineType.IsSS2000();

        /// <summary>
        /// 付いているハンドリング装置(装置構成の値、構成が無ければ無し)
        /// </summary>
        public EHandlingMachineType HandlingMachineType
        {
            get { return Config?.HandlingMachineType ?? EHandlingMachineType.NotExist; }
        }

        /// <summary>
        /// ハンドリング装置が付いているか
        /// </summary>
        public bool HasHandling
        {
            get { return HandlingMachineType != EHandlingMachineType.NotExist; }
        }
        public OptionUnitsWrapper OptionUnits
        {
            get { return optionUnits; }
            set { optionUnits = value; }
        }
        /// <summary>
        /// Set only from the optional LoadEquipmentFiles argument; GetZBottomLimit reads it when an
        /// autofocus unit is present.
        /// </summary>
        private ZPositions ZPositions { get; set; }



        public static EquipmentConfiguration GenDefaultEquipmentConfigurationICM()
        {
            // Starts from the EquipmentConfiguration ICM default and replaces its camera port list
            // with a single Zyla 5.5 entry.
            var equipmentConfiguration = EquipmentConfiguration.GenDefaultICM();
            SetDefaultICMEquipmentConfig(ref equipmentConfiguration);
            return equipmentConfiguration;
        }
        public static EquipmentConfiguration GenDefaultEquipmentConfigurationCV1000()
        {
            // Starts from the CV1000 default and replaces its camera port list with a single
            // C9100-13 entry.
            var equipmentConfiguration = EquipmentConfiguration.GenDefaultCV1000();
            SetDefaultCV1000EquipmentConfig(ref equipmentConfiguration);
            return equipmentConfiguration;
        }

        private static void SetDefaultICMEquipmentConfig(ref EquipmentConfiguration config)
        {
            // Replaces rather than appends to whatever port list the configuration already holds.
            config.CameraPortInfos = new List<CameraPortInformation> { GetCameraZyla_55() };
        }
        private static void SetDefaultCV1000EquipmentConfig(ref EquipmentConfiguration config)
        {
            config.CameraPortInfos = new List<CameraPortInformation> { GetCameraC9100_13() };
        }

        /// <summary>
        /// Order matters: Config must be set before attachments are filtered by MachineType and
        /// before config.ObjectiveLenses is read. AFParamList must be assigned before lenses are
        /// paired with parameters, and the camera name must be read before the dummy swap. Only the
        /// equipment configuration, laser calibration and environment calibration files are
        /// explicitly written here when missing.
        /// </summary>
        public void LoadEquipmentFiles(string equipmentConfigPath,
                                       string systemAttachmentFolder,
                                       string systemContainerFolder,
                                       string userContainerFolder,
                                       string lensCalibrationFilePath,
                                       string afParameterFilePath,
                                       string laserCalibrationFilePath,
                                       bool useDummyCamera,
                                       ZPositions zPositions = null,
                                       bool doCreateDefaultFile = false)
        {
            // Captured before the read so the branch below knows whether the file was on disk
            // beforehand.
            var exist = File.Exists(equipmentConfigPath);
            var equipmentConfiguration = Welbetor.LS.ICM.Util.ICMSchemaUtil.ReadAndCreateDefaultFile<EquipmentConfiguration>(equipmentConfigPath, false);
            if (exist is false)
            {
                // A file that did not exist always gets the ICM camera default, whatever machine
                // type the read configuration carries, and is saved at once.
                SetDefaultICMEquipmentConfig(ref equipmentConfiguration);
                equipmentConfiguration.Save(equipmentConfigPath);
            }
            else if (equipmentConfiguration.FileInformation.Version != "1.0")
            {
                // Only an existing file whose version is not "1.0" reaches here. For version "0.9"
                // the copy is EquipmentConfiguration_0.9.xml.bak in the same folder, overwriting
                // an earlier backup of that version.
                Provider.Current.WriteLog(new OperationLog { Information = $"EquipmentConfiguration.xml version missmatch. \tFile=" + equipmentConfiguration.FileInformation.Version + "\tCurrent=1.0" });

                string bkFilePath = Path.Combine(Path.GetDirectoryName(equipmentConfigPath), nameof(EquipmentConfiguration) + "_" + equipmentConfiguration.FileInformation.Version + ".xml.bak");
                File.Copy(equipmentConfigPath, bkFilePath, true);
                Provider.Current.WriteLog(new OperationLog { Information = $"Backup file [" + bkFilePath + "] has made." });
                try
                {
                    // A migration failure is rethrown with the cause kept as the inner exception,
                    // and the file is not re-saved in that case.
                    new EquipmentConfigurationUpdater().Update(equipmentConfiguration);
                }
                catch (Exception e)
                {
                    throw new Exception("EquipmentConfiguration.xml version update failure.", e);
                }
                equipmentConfiguration.Save(equipmentConfigPath);
                Provider.Current.WriteLog(new OperationLog { Information = $"EquipmentConfiguration.xml version updated." });
            }
            // Read before the dummy swap, so laser calibration defaults follow the configured
            // camera, or Zyla 5.5 when no port is listed.
            var cameraName = GetCurrentCameraName(equipmentConfiguration.CameraPortInfos);

            if (useDummyCamera)
            {
                // All configured ports are dropped and one port-1 entry is added, keyed "Port1,"
                // followed by the dummy camera's name.
                equipmentConfiguration.CameraPortInfos.Clear();
                var cParameter = new CameraPortInformation() { Number = 1, CameraParameter = CameraParameterFactory.CreateDummyCameraParameter() };
                cParameter.CameraParameterKey = "Port" + cParameter.Number.ToString() + "," + cParameter.CameraParameter.Camera.Name.ToString();
                equipmentConfiguration.CameraPortInfos.Add(cParameter);
            }

            // Assigning through the property sets machineType and OptionUnits. The dummy camera
            // change stays in memory only, because saving happened earlier.
            Config = equipmentConfiguration;
            //実行フォルダ上のAttachmentsへのパスを生成
            var attachmentsInformation = Model.Models.AttachmentsInformation.GenDefault(systemAttachmentFolder);
            attachmentsInformation.LoadAttachments(systemAttachmentFolder);
            attachmentsInformation.LoadAdditionalAttachments(systemAttachmentFolder);
            // Attachments are filtered by the machine type just taken from Config.
            attachmentsInformation.FilterMode = MachineType;
            AttachmentsInformation = attachmentsInformation;

            var containersInformation = Model.Models.ContainersInformation.GenDefault(doCreateDefaultFile, systemContainerFolder);
            // System containers load first, then user containers from their own folder, each
            // tagged with its origin.
            containersInformation.LoadContaineres(systemContainerFolder, ETargetFolder.System);
            containersInformation.LoadContaineres(userContainerFolder, ETargetFolder.User);
            ContainersInformation = containersInformation;

            ObjectiveLensCalibrationList = ICMSchemaUtil.ReadAndCreateDefaultFile<ObjectiveLensCalibrationList>(lensCalibrationFilePath, true);
            // Assigning through the property also registers the list with AFConditionProvider.
            AFParamList = ICMSchemaUtil.ReadAndCreateDefaultFile<AutoFocusParameterList>(afParameterFilePath, true);
            // Pairs every objective lens with every AF parameter entry and keeps the pairs whose
            // names match. For example, lenses A and B against entries A and C yield only (A, A).
            foreach (var item in config.ObjectiveLenses
                                      .SelectMany((lens) => { return AFParamList; }, (lens, pram) => { return new { lens, pram }; })
                                      .Where((a) => { return a.lens.ProductInformation.Name == a.pram.ProductName; })
                                      .Select((a) => { return new { Lens = a.lens, Param = a.pram }; }))
            {
                // Add throws if two matching pairs share a lens name, for example two lenses with
                // the same product name or two entries for one name.
                afParameterOfLensDic.Add(item.Lens.ProductInformation.Name, item.Param);
            }

            // Loaded from disk or generated for the pre-swap camera, then copied by name into the
            // configuration's laser light sources.
            LaserCalibrationList = LoadLaserCalibrationList(laserCalibrationFilePath, MachineType, cameraName, true);
            SetLaserCalibrationParameter(config, LaserCalibrationList);

            ZPositions = zPositions;

            // An existing file at the calibration's path replaces the default; otherwise the
            // default is written there.
            EnvironmentCalibration = EnvironmentCalibration.GenDefault();
            string envCalPath = EnvironmentCalibration.GetFilePath();
            if (File.Exists(envCalPath))
            {
                EnvironmentCalibration = EnvironmentCalibration.Load(envCalPath);
            }
            else
            {
                EnvironmentCalibration.Save(envCalPath);
            }
        }

        /// <summary>
        /// Reads the configuration stored in a measurement folder with no version check or
        /// migration. Each camera's DataForlder, and its CameraLink grabber's when present, is set
        /// to that folder.
        /// </summary>
        public static EquipmentConfiguration LoadEquipmentConfigurationFromMeasurementData(string measurementFolderPath)
        {
            var equipmentConfig  = EquipmentConfiguration.Load(Path.Combine(measurementFolderPath, "EquipmentConfiguration.xml"));
            foreach (var c in equipmentConfig.CameraPortInfos)
            {
                var param = c.CameraParameter;

                param.Camera.DataForlder = measurementFolderPath;
                if (param.Grabber != null && param.Grabber.CameraLink != null)
                {
                    param.Grabber.CameraLink.DataForlder = measurementFolderPath;
                }
            }
            return equipmentConfig;
        }

        [Obsolete("使用しないで下さい")]
        public AutoFocusPeakParameter GetAutoFocusParameterOfLens(ObjectiveLens lens, int peakNum)
        {
            // Peak 1 gives Peak1AnyShortParameter and peak 2 gives Peak2LiqShortParameter. Any
            // other number, a null entry or an unknown lens throws KeyNotFoundException.
            if (afParameterOfLensDic.ContainsKey(lens.ProductInformation.Name))
            {
                var af = afParameterOfLensDic[lens.ProductInformation.Name];
                AutoFocusPeakParameter peak = null;
                if (peakNum == 1)
                {
                    peak = af.Peak1AnyShortParameter;
                }
                else if (peakNum == 2)
                {
                    peak = af.Peak2LiqShortParameter;
                }
                if (peak == null) { throw new KeyNotFoundException("Not exists AF parametar."); }
                return peak;
            }
            throw new KeyNotFoundException("Not exists AF parametar.");
        }
        public AutoFocusPeakParameter GetAutoFocusParameterOfLens(ObjectiveLens lens, int peakNum, bool isLongRange, bool isBottomDetect, SampleContainer sampleContainer)
        {
            // Bottom detection or peak 1 selects Peak1AnyShortParameter. Peak 2 at short range
            // selects Peak2LiqShortParameter. Peak 2 at long range selects Peak2AirLongParameter
            // for a PreparedSlide and Peak2LiqLongParameter otherwise, including a null container.
            if (afParameterOfLensDic.ContainsKey(lens.ProductInformation.Name))
            {
                var af = afParameterOfLensDic[lens.ProductInformation.Name];
                AutoFocusPeakParameter peak = null;
                if (peakNum == 1 | isBottomDetect)
                {
                    peak = af.Peak1AnyShortParameter;
                }
                else if (peakNum == 2 && !isLongRange)
                {
                    peak = af.Peak2LiqShortParameter;
                }
                else if (peakNum == 2 & isLongRange)
                {
                    if (sampleContainer is PreparedSlide)
                    {
                        peak = af.Peak2AirLongParameter;
                    }
                    else
                    {
                        peak = af.Peak2LiqLongParameter;
                    }
                }
                // Any other peak number, say 3 without bottom detection, or a null selected entry
                // falls back to Peak2LiqShortParameter; only an unknown lens name throws.
                if (peak == null)
                {
                    return af.Peak2LiqShortParameter;
                }
                return peak;
            }
            throw new KeyNotFoundException("Not exists AF parametar.");
        }

        public bool CheckAFAvailable(SampleContainer container, ObjectiveLens lens)
        {
            // Lenses named in AFDisableLensNameList never get AF. Other lenses get it when they
            // are not oil immersion, and oil lenses only when the container can detect the second
            // AF peak.
            if (AFParamList.AFDisableLensNameList != null && AFParamList.AFDisableLensNameList.ToList().Any(name => { return name == lens.ProductInformation.Name; }))
            {
                return false;
            }
            return container.IsAF2ndPeekDetectable || !(lens.Immersion == ImmersionType.Oil);
        }

        /// <summary>
        /// An existing file is loaded as is. Otherwise a default is built from the camera's
        /// calibration ratio, using ICM defaults for ICM and CV1000 defaults for any other machine
        /// type, and it is saved when isCreate is true.
        /// </summary>
        public static LaserCalibrationList LoadLaserCalibrationList(string path,EMachineType machineType,Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName cameraName,bool isCreate = true)
        {
            LaserCalibrationList laserCalibrationList = null;
            if (File.Exists(path))
            {
                laserCalibrationList = LaserCalibrationList.Load(path);
            }
            else
            {
                var ratio = LaserCalibrationList.GetLaserCalibrationRatio(cameraName);

                laserCalibrationList = machineType == EMachineType.ICM ? LaserCalibrationList.GenDefault_ICM(ratio) : LaserCalibrationList.GenDefault_CV1000(ratio);
                if (isCreate && laserCalibrationList != null)
                {
                    laserCalibrationList.Save(path);
                }
            }
            return laserCalibrationList;
        }
        /// <summary>
        /// Only Laser light sources whose Name is a key of the list are updated; other lights and
        /// unmatched lasers keep their settings, and a null argument does nothing.
        /// </summary>
        public static void SetLaserCalibrationParameter(EquipmentConfiguration config, LaserCalibrationList parameter)
        {
            if (config == null || parameter == null) { return; }
            foreach (var light in config.LightSourceList)
            {
                if (light is Laser && parameter.ContainsKey(light.Name))
                {
                    (light as Laser).PowerCalibrationSetting = parameter[light.Name];
                }
            }
        }

        public static List<CameraPortInformation> GetCameraListICM()
        {
            // Both ICM choices are port-1 entries: Zyla 5.5 and ORCA-Flash 4.0.
            return new List<CameraPortInformation>
            {
                GetCameraZyla_55(),
                GetCameraORCA_Flash_40()
            };
        }
        public static List<CameraPortInformation> GetCameraListCV1000()
        {
            return new List<CameraPortInformation>
            {
                   GetCameraC9100_13()
            };
        }

        /// <summary>
        /// A null or empty list gives Zyla 5.5; otherwise only the first port's camera name counts.
        /// </summary>
        public static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName GetCurrentCameraName(List<CameraPortInformation> CameraPortInfos)
        {
            var firstCameraPortInformation = CameraPortInfos != null ? CameraPortInfos.FirstOrDefault() : null;
            if (firstCameraPortInformation == null)
            {
                return Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.Zyla_5_5;
            }
            else
            {
                return firstCameraPortInformation.CameraParameter.Camera.Name;
            }
        }

        private static CameraPortInformation GetCameraZyla_55()
        {
            var imagerotation = new ImageRotation() { Rotation=0, HorizontalFrip = true, VerticalFrip = true };
            var cParameter = new CameraPortInformation();
            cParameter.Number = 1;
            // Builds a port-1 CameraLink parameter using the Zyla 5.5 grabber, interface type and
            // interface name, high dynamic range gain, and no rotation with both flips.
            cParameter.CameraParameter = Welbetor.LS.ICM.ImageLib.CaptureDevice.CameraParameterFactory.CreateCameraLinkParameter
                                                                                    (Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.Zyla_5_5,
                                                                                    CameraParameter.ECameraGainType.HighDynamicRange,
                                                                                    FolderUtil.GetSystemConfiguration(true),
                                                                                    ImageLib.CaptureDevice.CameraParameterFactory.GetCameraDirectoryOfRelativePath(Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.Zyla_5_5),
                                                                                    CameraProviderItems.GrabberName.Zyla_5_5,
                                                                                    CameraProviderItems.DeviceInterfaceType.Zyla_5_5,
                                                                                    CameraProviderItems.DeviceInterfaceName.Zyla_5_5,
                                                                                    0,
                                                                                    1,
                                                                                    "",
                                                                                    "",
                                                                                    "",
                                                                                    new ImageRotation() { Rotation = 0, HorizontalFrip = true, VerticalFrip = true });

            // The key joins port, imaging device with resolution, camera name and the literal
            // S.No.xxx, giving "Port1,CMOS58 2560 x 2160,Zyla_5_5,S.No.xxx,".
            cParameter.CameraParameterKey = $"Port1," + Welbetor.LS.ICM.ImageLib.ICaptureDevice.EImagingDevice.CMOS58.ToString() + " 2560 x 2160," + Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.Zyla_5_5.ToString() + ",S.No.xxx,";
            return cParameter;
        }
        private static CameraPortInformation GetCameraORCA_Flash_40()
        {
            var cParameter = new CameraPortInformation();
            cParameter.Number = 1;
            // Uses the PCIe8G grabber over CameraLink, rotates 90 with a horizontal flip only, and
            // gives the key resolution 2048 x 2048.
            cParameter.CameraParameter = Welbetor.LS.ICM.ImageLib.CaptureDevice.CameraParameterFactory.CreateCameraLinkParameter
                                                                                    (Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.ORCA_Flash_40,
                                                                                     CameraParameter.ECameraGainType.HighDynamicRange,
                                                                                     FolderUtil.GetSystemConfiguration(true),
                                                                                     ImageLib.CaptureDevice.CameraParameterFactory.GetCameraDirectoryOfRelativePath(Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.ORCA_Flash_40),
                                                                                     CameraProviderItems.GrabberName.PCIe8G,
                                                                                     CameraProviderItems.DeviceInterfaceType.CameraLink,
                                                                                     CameraProviderItems.DeviceInterfaceName.ORCA_Flash_40,
                                                                                     0,
                                                                                     1,
                                                                                     "",
                                                                                     "",
                                                                                     "",
                                                                                     new ImageRotation() { Rotation = 90, HorizontalFrip=true, VerticalFrip = false });

            cParameter.CameraParameterKey = $"Port1," + Welbetor.LS.ICM.ImageLib.ICaptureDevice.EImagingDevice.CMOS58.ToString() + " 2048 x 2048," + Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.ORCA_Flash_40.ToString() + ",S.No.xxx,";
            return cParameter;
        }
        private static CameraPortInformation GetCameraC9100_13()
        {
            var cParameter = new CameraPortInformation();
            cParameter.Number = 1;
            // Uses QE gain, the SLE64 grabber on CL3 with port string COM5 and its C9100_13.dat
            // grabber file, and rotation Rotate270FlipNone.
            cParameter.CameraParameter = Welbetor.LS.ICM.ImageLib.CaptureDevice.CameraParameterFactory.CreateCameraLinkParameter
                                                                                    (Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.C9100_13,
                                                                                     CameraParameter.ECameraGainType.QE,
                                                                                     FolderUtil.GetSystemConfiguration(true),
                                                                                     CameraParameterFactory.GetCameraDirectoryOfRelativePath(CameraProviderItems.CameraName.C9100_13),
                                                                                     CameraProviderItems.GrabberName.SLE64,
                                                                                     CameraProviderItems.DeviceInterfaceType.CL3,
                                                                                     CameraProviderItems.DeviceInterfaceName.C9100_13,
                                                                                     0,
                                                                                     1,
                                                                                     "COM5",
                                                                                     FolderUtil.GetSystemConfiguration(true),
                                                                                     CameraParameterFactory.GetFrameGrabberDirectoryOfRelativePath(CameraProviderItems.GrabberName.SLE64,"C9100_13.dat"),
                                                                                     ImageRotation.CreateImageRotation(
                                                                                                                         System.Drawing.RotateFlipType.Rotate270FlipNone
                                                                                                                      )
                                                                                    );

            cParameter.CameraParameterKey = $"Port1," + Welbetor.LS.ICM.ImageLib.ICaptureDevice.EImagingDevice.CMOS58.ToString() + " 2560 x 2160," + Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.C9100_13.ToString() + ",S.No.xxx,";
            return cParameter;
        }

        /// <summary>
        /// Follows the same load-or-generate pattern as LoadLaserCalibrationList, but the defaults
        /// are built directly from the camera name and saved only when isCreate is true.
        /// </summary>
        public static AdjustmentParameter LoadAdjustmentParameter(string path, EMachineType machineType, Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName cameraName, bool isCreate)
        {
            AdjustmentParameter adjustmentparameter = null;
            if (File.Exists(path))
            {
                adjustmentparameter = AdjustmentParameter.Load(path);
            }
            else
            {
                var ratio = LaserCalibrationList.GetLaserCalibrationRatio(cameraName);

                adjustmentparameter = machineType == EMachineType.ICM ? AdjustmentParameter.GenDefault_ICM(cameraName) : AdjustmentParameter.GenDefault_CV1000(cameraName);
                if (isCreate && adjustmentparameter != null)
                {
                    adjustmentparameter.Save(path);
                }
            }

            return adjustmentparameter;
        }

        public Position GetZBottomLimit()
        {
            // Without an autofocus unit, Milli is a fixed 0.5. With one, the value comes from
            // ZPositions, which must have been given to LoadEquipmentFiles, and Config must not be
            // null.
            return new Position() { Milli = !Config.OptionUnitsICM.IsAutoFocusUnit ? 0.5m : ZPositions.ZeroPositionUnderMarginFromObsOrg };
        }
    }
}
