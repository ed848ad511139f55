using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using Welbetor.LS.ICM.Utility;


namespace Welbetor.LS.ICM.AdministrationTool
{
	/// <summary>
	/// Display option unit setting.
	/// </summary>
	public class OptionUnitSettingViewModel : ViewModelBase
	{
		/// <summary>
		/// Maximum length of product name.
		/// </summary>
		private const int MAX_PRODUCTNAME_LENGTH = 32;


		/// <summary>
		/// Maximum length of manufacturer name.
		/// </summary>
		private const int MAX_MANUFACTURER_LENGTH = 32;


		#region Fields

		/// <summary>
		/// Target equipment information.
		/// </summary>
		private TargetEquipmentInfo source;

		/// <summary>
		/// Deployment setting.
		/// </summary>
		private DeploySetting sourceDeploy;

		/// <summary>
		/// Gas mixer ComPort setting.
		/// </summary>
		private COMPortSettingViewModel gasMixerComPortSettingViewModel = null;

		/// <summary>
		/// Auto focus unit.
		/// </summary>
		private bool? isAutoFocusUnit = null;

		/// <summary>
		/// Temperature control unit.
		/// </summary>
		private bool? isTemperatureControlUnit = null;

		/// <summary>
		/// External service URI.
		/// </summary>
		private string externalControlURI;

		/// <summary>
		/// CRL serial number of event receiver.
		/// </summary>
		private string crlSerialNumberOfEventReceiver;

		/// <summary>
		/// Automatic suppress alarm mode.
		/// </summary>
		private bool? isAutoSuppressAlarm;

		/// <summary>
		/// A value indicating whether it is maintenance mode.
		/// </summary>
		private bool isMaintenanceMode;

		/// <summary>
		/// Analysis software enabled setting.
		/// </summary>
		private bool? isAnalysisEnabled;

		/// <summary>
		/// Product name.
		/// </summary>
		private string productName;

		/// <summary>
		/// Manufacturer name.
		/// </summary>
		private string manufacturer;

		/// <summary>
		/// Password.
		/// </summary>
		private string password;

		/// <summary>
		/// List of resource.
		/// </summary>
		private List<Resource> resourceSet;

		/// <summary>
		/// CV format setting visibility.
		/// </summary>
		private bool isVisibleCVFormatSetting;

		/// <summary>
		/// CV format setting ViewModel.
		/// </summary>
		private CVFormatSettingViewModel cvFormatSettingViewModel = new CVFormatSettingViewModel();

		/// <summary>
		/// Indicate where gas mixer unit is mounted.
		/// </summary>
		private bool isGasMixerUnit;

		/// <summary>
		/// Indicate whether it is possible to edit the gas mixer unit.
		/// </summary>
		private bool isEditGasMixerUnit;

		/// <summary>
		/// Indciate whether phase lamp unit is mounted.
		/// </summary>
		private bool isPhaseLampUnit;

		/// <summary>
		/// Indciate whether bright field lamp unit is mounted.
		/// </summary>
		private bool isBrightFieldLampUnit;

		/// <summary>
		/// Indciate whether it is possible to edit the lamp unit.
		/// </summary>
		private bool isEditLampUnit;

		/// <summary>
		/// Lamp unit sources.
		/// </summary>
		private List<RadioButtonData> lampUnitSources;

		/// <summary>
		/// Display lamp option notation assist.
		/// </summary>
		private RelayCommand<ELampUnit> lampCommand;

		/// <summary>
		/// Indicate whether it is possible to edit external control setting.
		/// </summary>
		private bool isEditExternalControlSetting;

		/// <summary>
		/// Pinhole disk control ViewModel.
		/// </summary>
		private PinholeDiskControlViewModel pinholeDiskViewModel = new PinholeDiskControlViewModel();

		/// <summary>
		/// Indicate whether it is possible to edit pinhole disk.
		/// </summary>
		private bool isEditPinholeDisk;

		/// <summary>
		/// Indicate CO2 control unit is mounted.
		/// </summary>
		private bool co2ControlUnitMounted;

		/// <summary>
		/// Indecate whether Editable CO2 concentration.
		/// </summary>
		private bool isEditableCO2Concentration;

		/// <summary>
		/// Indicate whether CO2 Unit setting is editable.
		/// </summary>
		private bool isEditCO2Unit;

		/// <summary>
		/// Indicate Official housing is mounted.
		/// </summary>
		private bool officialHousingMounted;

		/// <summary>
		/// Indicate whether Official housing information is editable.
		/// </summary>
		private bool isEditOfficialHousing;

		#endregion


		#region Properties
		/// <summary>
		/// Gets or sets the target equipment information.
		/// </summary>
		/// <value>
		/// The target equipment information.
		/// </value>
		public TargetEquipmentInfo Source
		{
			get => source;
			set
			{
				source = value;
				// SetSource resets every edit flag and then reloads the fields from the new value,
				// so assigning Source is what fills the screen; it runs before the change
				// notification so that bindings read the refreshed fields.
				this.SetSource();
				this.RaisePropertyChanged("Source");
			}
		}


		/// <summary>
		/// Gets or sets the deployment setting.
		/// </summary>
		/// <value>
		/// The deployment setting.
		/// </value>
		public DeploySetting SourceDeploy
		{
			get => sourceDeploy;
			set
			{
				sourceDeploy = value;
				// SetSourceDeploy falls back to the default deployment setting when the value is
				// null, so the deployment fields are always filled after this assignment.
				this.SetSourceDeploy();
				this.RaisePropertyChanged("SourceDeploy");
			}
		}


		/// <summary>
		/// Gets or sets Gas mixer ComPort setting.
		/// </summary>
		/// <value>
		/// Gas mixer ComPort setting.
		/// </value>
		public COMPortSettingViewModel ComPortSettingViewModel
		{
			get => this.gasMixerComPortSettingViewModel;
			set
			{
				this.gasMixerComPortSettingViewModel = value;
				this.RaisePropertyChanged("ComPortSettingViewModel");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether it is AF unit mounted.
		/// </summary>
		/// <value>
		///   <c>true</c> if it is AF unit mounted; otherwise, <c>false</c>.
		/// </value>
		public bool IsAfUnitMounted
		{
			// A null backing value reads as not mounted; ResetSharedItems returns the field to
			// null so that the next source loaded sets it afresh.
			get => this.isAutoFocusUnit.HasValue ? this.isAutoFocusUnit.Value : false;
			set
			{
				this.isAutoFocusUnit = value;
				this.RaisePropertyChanged("IsAfUnitMounted");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether it is temperature control unit mounted.
		/// </summary>
		/// <value>
		///   <c>true</c> if it is temperature control unit mounted; otherwise, <c>false</c>.
		/// </value>
		public bool IsTemperatureControlUnitMounted
		{
			get => this.isTemperatureControlUnit.HasValue ? this.isTemperatureControlUnit.Value : false;
			set
			{
				this.isTemperatureControlUnit = value;
				this.RaisePropertyChanged("IsTemperatureControlUnitMounted");
			}
		}


		/// <summary>
		/// Gets or sets the external control URI.
		/// </summary>
		/// <value>
		/// The externalControlURI.
		/// </value>
		public string ExternalControlURI
		{
			get => this.externalControlURI;
			set
			{
				this.externalControlURI = value;
				this.RaisePropertyChanged("ExternalControlURI");
			}
		}


		/// <summary>
		/// Gets or sets the CRL serial number of event receiver.
		/// </summary>
		/// <value>
		/// The CRL serial number of event receiver.
		/// </value>
		public string CrlSerialNumberOfEventReceiver
		{
			get => this.crlSerialNumberOfEventReceiver;
			set
			{
				this.crlSerialNumberOfEventReceiver = value;
				this.RaisePropertyChanged("CrlSerialNumberOfEventReceiver");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether it is auto suppress alarm mode.
		/// </summary>
		/// <value>
		///   <c>true</c> if it is auto suppress alarm mode; otherwise, <c>false</c>.
		/// </value>
		public bool IsAutoSuppressAlarm
		{
			get => this.isAutoSuppressAlarm ?? false;
			set
			{
				this.isAutoSuppressAlarm = value;
				this.RaisePropertyChanged("IsAutoSuppressAlarm");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether it is maintenance mode.
		/// </summary>
		/// <value>
		///   <c>true</c> if it is maintenance mode; otherwise, <c>false</c>.
		/// </value>
		public bool IsMaintenanceMode
		{
			get => this.isMaintenanceMode;
			set
			{
				this.isMaintenanceMode = value;
				this.RaisePropertyChanged("IsMaintenanceMode");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether analysis software enabled.
		/// </summary>
		public bool IsAnalysisEnabled
		{
			// Unlike the other optional flags, an unset analysis setting reads as enabled.
			get => this.isAnalysisEnabled ?? true;
			set
			{
				this.isAnalysisEnabled = value;
				this.RaisePropertyChanged("IsAnalysisEnabled");
			}
		}


		/// <summary>
		/// Gets or sets the product name.
		/// </summary>
		/// <value>
		/// The product name.
		/// </value>
		public string ProductName
		{
			get => this.productName;
			set
			{
				this.productName = value;
				// A null value throws here, because Length is read before any check; values longer
				// than 32 characters are cut to the first 32.
				if(this.productName.Length > MAX_PRODUCTNAME_LENGTH)
				{
					this.productName = value.Substring(0, MAX_PRODUCTNAME_LENGTH);
				}

				this.RaisePropertyChanged("ProductName");
			}
		}


		/// <summary>
		/// Gets or sets the manufacturer name.
		/// </summary>
		/// <value>
		/// The manufacturer name.
		/// </value>
		public string Manufacturer
		{
			get => this.manufacturer;
			set
			{
				this.manufacturer = value;
				// As with ProductName, a null value throws here, and names longer than 32
				// characters are cut to the first 32.
				if(this.manufacturer.Length > MAX_MANUFACTURER_LENGTH)
				{
					this.manufacturer = value.Substring(0, MAX_MANUFACTURER_LENGTH);					
				}
				this.RaisePropertyChanged("Manufacturer");
			}
		}


		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		/// <value>
		/// The password.
		/// </value>
		public string Password
		{
			get => this.password;
			set
			{
				// No change notification is raised, so a view bound to Password does not refresh
				// when the value is set from code.
				this.password = value;
			}
		}


		/// <summary>
		/// Gets or sets the set of resources.
		/// </summary>
		/// <value>
		/// The set of resources.
		/// </value>
		public List<Resource> ResourceSet
		{
			get => this.resourceSet;
			// The list is shared by reference with the deployment setting, so edits made through
			// it act on that setting directly.
			set => this.resourceSet = value;
		}


		/// <summary>
		/// A value indicating whether it is visible CV format setting.
		/// </summary>
		public bool IsVisibleCVFormatSetting
		{
			get => this.isVisibleCVFormatSetting;
			set
			{
				this.isVisibleCVFormatSetting = value;
				this.RaisePropertyChanged("IsVisibleCVFormatSetting");
			}
		}


		/// <summary>
		/// Gets or sets the CV format setting.
		/// </summary>
		/// <value>
		/// The CV format setting.
		/// </value>
		public CVFormatSettingViewModel CVFormatSettingViewModel
		{
			get => this.cvFormatSettingViewModel;
			set
			{
				this.cvFormatSettingViewModel = value;
				this.RaisePropertyChanged("CVFormatSettingViewModel");
			}
		}


		/// <summary>
		/// Gets a value indicating whether gas maixer unit is mounted.
		/// </summary>
		public bool IsGasMixerUnit
		{
			get => this.isGasMixerUnit;
			set
			{
				this.isGasMixerUnit = value;
				this.RaisePropertyChanged("IsGasMixerUnit");
			}
		}


		/// <summary>
		/// Gets a value indicating whether it is possible to edit the gas mixer unit.
		/// </summary>
		public bool IsEditGasMixerUnit
		{
			get => this.isEditGasMixerUnit;
			set
			{
				this.isEditGasMixerUnit = value;
				this.RaisePropertyChanged("IsEditGasMixerUnit");
			}
		}


		/// <summary>
		/// Gets a value indicating whether phase lamp unit is mounted.
		/// </summary>
		public bool IsPhaseLampUnit
		{
			get => this.isPhaseLampUnit;
			set
			{
				this.isPhaseLampUnit = value;
				this.RaisePropertyChanged("IsPhaseLampUnit");
			}
		}


		/// <summary>
		/// Gets a value indicating whether bright field lamp unit is mounted.
		/// </summary>
		public bool IsBrightFieldLampUnit
		{
			get=>this.isBrightFieldLampUnit;
			set
			{
				this.isBrightFieldLampUnit = value;
				this.RaisePropertyChanged("IsBrightFieldLampUnit");
			}
		}


		/// <summary>
		/// Gets a value indicating whether it is possible to edit the lamp unit.
		/// </summary>
		public bool IsEditLampUnit
		{
			get => this.isEditLampUnit;
			set
			{
				this.isEditLampUnit = value;
				this.RaisePropertyChanged("IsEditLampUnit");
			}
		}


		/// <summary>
		/// Gets or sets the lamp unit sources.
		/// </summary>
		/// <value> 
		/// The lamp unit sources.
		/// </value>
		public List<RadioButtonData> LampUnitSources
		{
			get => this.lampUnitSources;
			set => this.lampUnitSources = value;
		}


		/// <summary>
		/// Initialize the lamp unit.
		/// </summary>
		public void UpdateLampOption()
		{
			// The four options are built only once; each pairs a phase flag with a bright field
			// flag, and together they cover all four combinations.
			if(this.LampUnitSources == null)
			{
				this.LampUnitSources = new List<RadioButtonData>();
				this.LampUnitSources.Add(new RadioButtonData { Name = "Nothing",Enum = ELampUnit.Nothing, Command = this.LampCommand, IsBrightFieldEnabled = false, IsPhaseLampEnabled = false });
				this.LampUnitSources.Add(new RadioButtonData { Name = "Phase Contrast",Enum = ELampUnit.Phase, Command = this.LampCommand, IsBrightFieldEnabled = false, IsPhaseLampEnabled = true });
				this.LampUnitSources.Add(new RadioButtonData { Name = "Bright Field",Enum = ELampUnit.Bright, Command = this.LampCommand, IsBrightFieldEnabled = true, IsPhaseLampEnabled = false });
				this.LampUnitSources.Add(new RadioButtonData { Name = "Phase Contrast and Bright Field", Enum= ELampUnit.PhaseAndBright, Command = this.LampCommand, IsBrightFieldEnabled = true, IsPhaseLampEnabled = true });
				this.RaisePropertyChanged("LampUnitSources");
			
			}
			// Single always finds exactly one match, because the four options cover every
			// combination of the two flags.
			var source = this.LampUnitSources.Where(l => l.IsPhaseLampEnabled == this.IsPhaseLampUnit && l.IsBrightFieldEnabled == this.IsBrightFieldLampUnit).Single();

			source.IsSelected = true;

		}		


		/// <summary>
		/// Gets the lamp command.
		/// </summary>
		public ICommand LampCommand
		{
			get
			{
				if(this.lampCommand == null)
				{					
					this.lampCommand = new RelayCommand<ELampUnit>
					(
						currentOption =>
						{
							// The chosen option only copies its two flags into the mounted-lamp
							// properties; the source is written back later by UpdateSource.
							var source = this.LampUnitSources.Where(l => l.Enum == currentOption).Single();
								
							this.IsBrightFieldLampUnit = source.IsBrightFieldEnabled;
							this.IsPhaseLampUnit = source.IsPhaseLampEnabled;
						},
						par => true
					);
				}
				return this.lampCommand;
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether it is possible to edit external control setting.
		/// </summary>
		/// <value> 
		///   <c>true</c> if it is possible to edit external control setting; otherwise, <c>false</c>.
		/// </value>
		public bool IsEditExternalControlSetting
		{
			get => this.isEditExternalControlSetting;
			set
			{
				this.isEditExternalControlSetting = value;
				this.RaisePropertyChanged("IsEditExternalControlSetting");
			}
		}


		/// <summary>
		/// Gets or sets the pinhole disk source.
		/// </summary>
		/// <value> 
		/// The pinhole disk source.
		/// </value>
		public PinholeDiskControlViewModel PinholeDiskViewModel
		{
			get => this.pinholeDiskViewModel;
			set
			{
				this.pinholeDiskViewModel = value;
				this.RaisePropertyChanged("PinholeDiskViewModel");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether it is possible to edit pinhole disk.
		/// </summary>
		/// <value>
		///   <c>true</c> if it is possible to edit pinhole disk; otherwise, <c>false</c>.
		/// </value>
		public bool IsEditPinholeDisk
		{
			get=>this.isEditPinholeDisk;
			set
			{
				this.isEditPinholeDisk = value;
				this.RaisePropertyChanged("IsEditPinholeDisk");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating CO2 control unit is mounted.
		/// </summary>
		/// <value>
		///   <c>true</c> CO2 control unit is mounted; otherwise, <c>false</c>.
		/// </value>
		public bool Co2ControlUnitMounted
		{
			get => this.co2ControlUnitMounted;
			set
			{
				this.co2ControlUnitMounted = value;
				this.RaisePropertyChanged("Co2ControlUnitMounted");
			}
		}


		/// <summary>
		/// Gets or sets whether Editable CO2 concentration.
		/// </summary>
		/// <value>
		/// True if Edit CO2 concentration; otherwise, false.
		/// </value>
		public bool IsEditableCO2Concentration
		{
			get => this.isEditableCO2Concentration;
			set 
			{ 
				this.isEditableCO2Concentration = value;
				this.RaisePropertyChanged("IsEditableCO2Concentration");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether CO2 Unit setting is editable.
		/// </summary>
		/// <value>
		///   <c>true</c> if CO2 Unit setting is editable; otherwise, <c>false</c>.
		/// </value>
		public bool IsEditCO2Unit
		{
			get => this.isEditCO2Unit;
			set
			{
				this.isEditCO2Unit = value;
				this.RaisePropertyChanged("IsEditCO2Unit");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating Official housing is mounted.
		/// </summary>
		/// <value> 
		/// True is mounted; otherwise, false.</value>
		public bool OfficialHousingMounted
		{
			get => this.officialHousingMounted;
			set
			{
				this.officialHousingMounted = value;
				this.RaisePropertyChanged("OfficialHousingMounted");
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether Official housing information is editable.
		/// </summary>
		/// <value> 
		/// True if editable; otherwise, false.</value>
		public bool IsEditOfficialHousing
		{
			get => this.isEditOfficialHousing;
			set
			{
				this.isEditOfficialHousing = value;
				this.RaisePropertyChanged("IsEditOfficialHousing");
			}
		}
		#endregion


		/// <summary>
		/// Sets the source to create.
		/// </summary>
		public void SetSource()
		{
			// Every edit flag is cleared first so that nothing from the previous machine type
			// stays editable when the new source is null or of another type.
			this.IsEditGasMixerUnit = false;
			this.IsEditLampUnit = false;
			this.IsEditPinholeDisk = false;
			this.IsEditCO2Unit = false;
			this.IsEditOfficialHousing = false;
			this.IsEditExternalControlSetting = false;
			this.IsVisibleCVFormatSetting = false;
			if(this.source == null)
			{
				return;
			}

			// Only the ICM and CV1000 machine types fill the fields; for any other type every edit
			// flag stays false.
			if(this.source.MachineType == EMachineType.ICM)
			{
				this.SetSourceICM();
				return;
			}

			if(this.source.MachineType == EMachineType.CV1000)
			{
				this.SetSourceCV1000();
				return;
			}
		}


		/// <summary>
		/// Sets the source deploy.
		/// </summary>
		public void SetSourceDeploy()
		{
			DeploySetting sd;
			if(this.sourceDeploy == null)
			{
				// If no deployment setting, use default setting.
				sd = DeploySetting.GenDefault();
			}
			else
			{ 
				sd = this.sourceDeploy;					
			}

			this.IsAnalysisEnabled = sd.AnalysisEnabled;
			this.ProductName = sd.ProductName;
			this.Manufacturer = sd.Manufacturer;
			this.Password = sd.Password;			
			this.ResourceSet = sd.ResourceSet;

			// Throws if ResourceSet is null. Only the first resource named after the AlarmDefine
			// feature is used, and its file is published through Provider.
			foreach(Resource resource in this.ResourceSet)
			{
				if(resource.Name.Equals(EResourceFeature.AlmDef.ToString()))
				{
					Provider.AlarmDefineFile = resource.FileName;
					break;
				}
			}
		}


		/// <summary>
		/// Updates the source.
		/// </summary>
		public void UpdateSource()
		{
			if(this.source == null)
			{
				return;
			}

			if(this.source.MachineType == EMachineType.ICM)
			{
				this.UpdateSourceICM();
				return;
			}

			if(this.source.MachineType == EMachineType.CV1000)
			{
				this.UpdateSourceCV1000();
				return;
			}
		}


		/// <summary>
		/// Updates the source deploy.
		/// </summary>
		public void UpdateSourceDeploy()
		{
			// With no deployment setting there is nothing to write into; the defaults used by
			// SetSourceDeploy are never saved.
			if(this.sourceDeploy == null)
			{
				return;
			}

			this.sourceDeploy.AnalysisEnabled = this.IsAnalysisEnabled;
			this.sourceDeploy.ProductName = this.ProductName;
			this.sourceDeploy.Manufacturer = this.Manufacturer;
			this.sourceDeploy.Password = this.Password;
			this.sourceDeploy.ResourceSet = this.ResourceSet;

			foreach(Resource resource in this.ResourceSet)
			{
				if(resource.Name.Equals(EResourceFeature.AlmDef.ToString()))
				{
					Provider.AlarmDefineFile = resource.FileName;
					break;
				}
			}
		}


		/// <summary>
		/// Resets the shared items.
		/// </summary>
		public void ResetSharedItems()
		{
			// The backing fields are cleared without raising change notifications; the bindings
			// refresh on the next assignment through the properties.
			this.isTemperatureControlUnit = null;
			this.isAutoFocusUnit = null;
		}


		/// <summary>
		/// Sets the source with ICM.
		/// </summary>
		private void SetSourceICM()
		{
			if(this.source.Config.OptionUnitsICM == null)
			{
				// A default option set is created on the source itself, so the loaded
				// configuration changes even if it is never saved.
				this.source.Config.OptionUnitsICM = OptionUnitsICM.GenDefault();
			}

			// The selection list has to be replaced before SetPinholeDisk is called, because
			// SetPinholeDisk matches the configured disks against that list.
			this.PinholeDiskViewModel.PinholeDiskSetSelection = PinholeDiskCombiViewModel.MakePinholeDiskSelectionICM();
			this.PinholeDiskViewModel.SetPinholeDisk(this.source.Config, this.source.DefaultConfig);
			this.IsTemperatureControlUnitMounted = this.source.Config.OptionUnitsICM.IsTemperatureControlUnit;
			this.IsAfUnitMounted = this.source.Config.OptionUnitsICM.IsAutoFocusUnit;

			this.IsGasMixerUnit = this.source.Config.OptionUnitsICM.IsGasMixerUnit;
			this.IsEditGasMixerUnit = true;
			COMPort comPort = new COMPort()
			{
				Name = this.source.GasMixerParameter.SerialCommunication.SerialPort,
				Caption = this.source.GasMixerParameter.SerialCommunication.Name
			};
			this.ComPortSettingViewModel = new COMPortSettingViewModel(comPort);
			this.IsPhaseLampUnit = this.source.Config.OptionUnitsICM.IsPhaseLampUnit;
			this.IsBrightFieldLampUnit = this.source.Config.OptionUnitsICM.IsBrightFieldLampUnit;
			this.IsEditLampUnit = true;
			// The lamp flags must be set before this call, because UpdateLampOption selects the
			// option matching them.
			this.UpdateLampOption();

			// The current URI is kept in TempServiceURI before it is edited, so the value as
			// loaded stays available.
			this.source.ExternalControlSetting.TempServiceURI = this.source.ExternalControlSetting.ServiceURI;
			this.ExternalControlURI = this.source.ExternalControlSetting.ServiceURI;
			this.CrlSerialNumberOfEventReceiver = this.source.ExternalControlSetting.CrlSerialNumberOfEventReceiver;
			this.IsAutoSuppressAlarm = this.source.ExternalControlSetting.AutoSuppressAlarmMode;
			this.IsEditExternalControlSetting = true;

			this.CVFormatSettingViewModel.Initialize(this.source.CVMetadataSystemParameter);
			this.IsVisibleCVFormatSetting = true;
		}
			

		/// <summary>
		/// Updates the source with ICM.
		/// </summary>
		private void UpdateSourceICM()
		{
			// Nothing is written unless SetSourceICM has run, since that is where a missing option
			// set gets created.
			if(this.source.Config.OptionUnitsICM == null)
			{
				return;
			}

			this.source.Config.PinholeDisks = this.PinholeDiskViewModel.GetPiholeDisk();

			this.source.Config.OptionUnitsICM.IsTemperatureControlUnit = this.IsTemperatureControlUnitMounted;
			this.source.Config.OptionUnitsICM.IsAutoFocusUnit = this.IsAfUnitMounted;

			this.source.Config.OptionUnitsICM.IsGasMixerUnit = this.IsGasMixerUnit;
			this.source.Config.OptionUnitsICM.IsPhaseLampUnit = this.IsPhaseLampUnit;
			this.source.Config.OptionUnitsICM.IsBrightFieldLampUnit = this.IsBrightFieldLampUnit;

			this.source.ExternalControlSetting.ServiceURI = this.ExternalControlURI;
			this.source.ExternalControlSetting.CrlSerialNumberOfEventReceiver = this.CrlSerialNumberOfEventReceiver;
			this.source.ExternalControlSetting.AutoSuppressAlarmMode = this.IsAutoSuppressAlarm;

			this.CVFormatSettingViewModel.UpdateSource(this.source.CVMetadataSystemParameter);

			// The serial port is written only when the gas mixer is both editable and mounted;
			// otherwise the stored port is left unchanged.
			if(this.isEditGasMixerUnit && this.IsGasMixerUnit)
			{
				this.source.GasMixerParameter.SerialCommunication.SerialPort = this.ComPortSettingViewModel.SelectComPort.Name;
			}
		}


		/// <summary>
		/// Sets the source with CV1000.
		/// </summary>
		private void SetSourceCV1000()
		{
			if(this.source.Config.OptionUnitsCV1000 == null)
			{
				this.source.Config.OptionUnitsCV1000 = OptionUnitsCV1000.GenDefault();
			}

			this.PinholeDiskViewModel.PinholeDiskSetSelection = PinholeDiskCombiViewModel.MakePinholeDiskSelectionCV1000();
			this.PinholeDiskViewModel.SetPinholeDisk(this.source.Config, this.source.DefaultConfig);
			this.IsEditPinholeDisk = true;

			this.IsTemperatureControlUnitMounted = this.source.Config.OptionUnitsCV1000.IsTemperatureControlUnit;
			this.IsAfUnitMounted = this.source.Config.OptionUnitsCV1000.IsAutoFocusUnit;
			this.Co2ControlUnitMounted = this.source.Config.OptionUnitsCV1000.IsCO2ControlUnit;
			this.IsEditableCO2Concentration = this.source.Config.OptionUnitsCV1000.IsEditableCO2Concentration;
			this.IsEditCO2Unit = true;

			this.OfficialHousingMounted = this.source.Config.OptionUnitsCV1000.OfficialHousing;
			this.IsEditOfficialHousing = true;
		}


		/// <summary>
		/// Updates the source with CV1000.
		/// </summary>
		private void UpdateSourceCV1000()
		{
			if(this.source.Config.OptionUnitsCV1000 == null)
			{
				return;
			}

			this.source.Config.PinholeDisks = this.PinholeDiskViewModel.GetPiholeDisk();
			// The selector counts as mounted when the chosen set holds more than one disk.
			this.source.Config.OptionUnitsCV1000.IsPinholeDiskSelecterUnit = this.PinholeDiskViewModel.IsPinholeDiskSelecterMounted;

			this.source.Config.OptionUnitsCV1000.IsTemperatureControlUnit = this.IsTemperatureControlUnitMounted;
			this.source.Config.OptionUnitsCV1000.IsAutoFocusUnit = this.IsAfUnitMounted;
			this.source.Config.OptionUnitsCV1000.IsCO2ControlUnit = this.Co2ControlUnitMounted;
			this.source.Config.OptionUnitsCV1000.IsEditableCO2Concentration = this.IsEditableCO2Concentration;			
			this.source.Config.OptionUnitsCV1000.OfficialHousing = this.OfficialHousingMounted;
		}
			
	}
}
