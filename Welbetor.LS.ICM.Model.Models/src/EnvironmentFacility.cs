/*
 * Selects and drives an environment controller from parameter files.
 * EnvironmentControllerProvidor, usually reached through its Instace singleton, prepares a
 * per-user parameter folder by copying or updating files from the application startup folder. It
 * then searches that folder for parameters that match a cover type, attachment type and table
 * type, and wraps the chosen parameter in an EnvironmentController together with error and warning
 * flags. EnvironmentController uses the parameter's selected temperature table to stop, configure
 * and restart SSR PID channels on an ITemperature2 device, read sensors, raise an alarm exception
 * on a shutdown status and estimate the sample temperature. Settings changed through its
 * properties stay in the parameter object and reach disk only through SaveSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Essential informations to select a controller.
    /// </summary>
    public class EnvironmentControlInfo
    {
        public ECParam.ECoverType CoverType { get; set; }
        public int AttachmentType { get; set; }
        public int EnvironmentControlTableType { get; set; }
    }

    /// <summary>
    /// Compare by CoverType, AttachmentType, EnvironmentControlTableType.
    /// </summary>
    public class EnvironmentControlInfoComparer : IEqualityComparer<EnvironmentControlInfo>
    {
        /// <summary>
        /// Returns true only when all three fields are equal. Both arguments must be non-null,
        /// since their fields are read without a check.
        /// </summary>
        public bool Equals(EnvironmentControlInfo x, EnvironmentControlInfo y)
        {
            if(x.CoverType != y.CoverType)
            {
                return false;
            }
            if(x.AttachmentType != y.AttachmentType)
            {
                return false;
            }
            if(x.EnvironmentControlTableType != y.EnvironmentControlTableType)
            {
                return false;
            }

            return true;
        }

        public int GetHashCode(EnvironmentControlInfo obj)
        {
            return this.GetHashCode();
        }
    }

    /// <summary>
    /// Essential information to select a attachment.
    /// </summary>
    public class EnvironmentControllerGetterArgments
    {
        public ECParam.ECoverType CoverType { get; set; }

        public int AttachmentType { get; set; }

        public int EnvironmentControlTableType { get; set; }

        /// <summary>
        /// Maps the housing flag to a cover type: false gives White and true gives BlueWhite.
        /// </summary>
        public static ECParam.ECoverType ConvertToECoverType(bool isOfficialHousingMounted)
        {
            if (isOfficialHousingMounted == false)
            {
                return ECParam.ECoverType.White;
            }
            return ECParam.ECoverType.BlueWhite;
        }
    }

    /// <summary>
    /// Essential result of select a attachment.
    /// </summary>
    public class EnvironmentControllerGetterResult
    {
        public EnvironmentController Controller { get; set; }

        /// <summary>
        /// Exposes the same object as Controller, typed as the interface, so it is null whenever
        /// Controller is.
        /// </summary>
        public IEnvironmentController ControllerInterface { get { return this.Controller; } }

        public string Message { get; set; }

        public bool HasError { get; set; }

        public bool HasWarning { get; set; }
    }

    public class EnvironmentControllerProvidor
    {
        /// <summary>
        /// Real working directory for parameters. Initialize if it is null.
        /// </summary>
        DirectoryInfo workingDirectory = null;
        /// <summary>
        /// On first read the getter builds the folder path under the user settings folder, named
        /// after the EnvironmentController class. It stores that folder on the shared instance,
        /// then copies or updates files into it from the folder of the same name under the startup
        /// folder. Later reads return the stored value without touching the disk.
        /// </summary>
        public DirectoryInfo WorkingDirectory
        {
            get
            {
                if (this.workingDirectory == null)
                {
                    var user = Path.Combine(FolderUtil.GetUserSettingFolder(), EnvironmentController.ClassName);
                    EnvironmentControllerProvidor.Instace.WorkingDirectory = new DirectoryInfo(user);
                    var original = Path.Combine(FolderUtil.GetAppStartupFolder(), EnvironmentController.ClassName);
                    UpdateEnvironmentController(original, user);
                }
                return this.workingDirectory;
            }
            set { this.workingDirectory = value; }
        }

        /// <summary>
        /// Converter: From EnvironmentControlParameter to EnvironmentControllerGetterArgments.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public EnvironmentControllerGetterArgments ConvertToTemperatureControllerGetterArgments(EnvironmentControlParameter param)
        {
            //--------------------//
            // Getter Arguments   //
            //--------------------//
            EnvironmentControllerGetterArgments args = new EnvironmentControllerGetterArgments();
            args.CoverType = param.CoverType;
            args.AttachmentType = param.AttachmentType;
            args.EnvironmentControlTableType = param.EnvironmentControlTableType;

            return args;
        }
        /// <summary>
        /// Get parameter set that match to input framework.
        /// </summary>
        /// <param name="arg"></param>
        /// <param name="comparer"></param>
        /// <returns></returns>
        List<EnvironmentControlParameterSearchedResult> GetParameters(EnvironmentControllerGetterArgments arg, IEqualityComparer<EnvironmentControlParameter> comparer)
        {
            // The target carries only the three selection fields; the comparer decides which of
            // them, and of the stored parameters' other fields, take part in the match.
            EnvironmentControlParameter target = new EnvironmentControlParameter()
            {
                CoverType = arg.CoverType,
                AttachmentType = arg.AttachmentType,
                EnvironmentControlTableType = arg.EnvironmentControlTableType,
            };
            // Loads every parameter found in the working directory, so reading WorkingDirectory
            // here may first trigger the folder copy and update.
            var query = EnvironmentControlParameterIO.SearchAll(this.WorkingDirectory.FullName)
                          .Where(p => comparer.Equals(target, p.Parameter));
            if(query == null)
            {
                return null;
            }
            var list = query.ToList();
            // An empty match is turned into null, so callers test for null rather than for an
            // empty list.
            if(list.Count <= 0)
            {
                return null;
            }
            return list;
        }
        /// <summary>
        /// Get the parameter for an unknown attachment, or the internal default parameter if it cannot be determined.
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public EnvironmentControlParameterSearchedResult GetUnknownAttachmentParameter(EnvironmentControllerGetterArgments arg)
        {
            // Keeps the caller's cover type but replaces the attachment and table values with
            // fixed ones, then searches with the second comparer.
            var unknownArgsForTemperatureTable = new EnvironmentControllerGetterArgments()
            {
                CoverType = arg.CoverType,
                AttachmentType = -1,
                EnvironmentControlTableType = 1,
            };

            var noNeedExtraSettingComparer = new EnvironmentControlParameterAbstractComparer2();
            var results = GetParameters(unknownArgsForTemperatureTable, noNeedExtraSettingComparer);

            // The fallback needs exactly one match: no match or several matches give a freshly
            // generated default parameter instead.
            if(results == null || results.Count != 1)
            {
                return new EnvironmentControlParameterSearchedResult()
                {
                    Message = "Internal default parameter has been selected.",
                    Parameter = EnvironmentControlParameter.GenDefault(),
                };
            }
            else
            {
                var result = results.Single();
                // The message is written onto the searched result itself, and GetController later
                // prefixes it with "Error: ".
                result.Message = "Unknown-attachment parameter has been selected.";
                return result;
            }
        }

        /// <summary>
        /// Runs two searches. The first, with EnvironmentControlParameterAbstractComparer1, decides
        /// whether anything matches at all. The second, with
        /// EnvironmentControlParameterAbstractComparer2, decides among the outcomes. One match from
        /// both searches gives a normal result. No match from the second gives a warning with the
        /// newest released table. No first match, or several second matches, gives an error with
        /// the unknown-attachment parameter.
        /// </summary>
        public EnvironmentControllerGetterResult GetController(EnvironmentControllerGetterArgments arg)
        {
            EnvironmentControllerGetterResult result = new EnvironmentControllerGetterResult();

            //*****************//
            // Get candidates  //
            //*****************//
            IEqualityComparer<EnvironmentControlParameter> noNeedExtraSettingComparer
                = new EnvironmentControlParameterAbstractComparer2();

            IEqualityComparer<EnvironmentControlParameter> ignoreExtraSettingComparer
                = new EnvironmentControlParameterAbstractComparer1();
            var ignoreExtraSetting =GetParameters(arg, ignoreExtraSettingComparer);

            //***********//
            // Errors    //
            //***********//
            if (ignoreExtraSetting==null)
            {
                // Nothing matched the first search, so the unknown-attachment parameter is used.
                // This branch calls SetDefaultParameter itself because it returns before the
                // shared call at the end.
                var unknownParam =GetUnknownAttachmentParameter(arg);
                result.Controller = new EnvironmentController(unknownParam.Parameter);
                result.Message = "Error: " + unknownParam.Message;
                result.HasError = true;
                result.HasWarning = false;
                result.Controller.Parameter.SetDefaultParameter();
                return result;

            }
            // Runs only after the first search found something. The second search's result decides
            // between the warning path, the single-match path and the ambiguous path.
            var noNeedExtra = GetParameters(arg, noNeedExtraSettingComparer);
            if (noNeedExtra==null)
            {
                //***********//
                // Warnnings //
                //***********//
                #region Warning
                var alertParameter=SelectRecentReleasedTable(arg, ignoreExtraSetting);
                result.Controller = new EnvironmentController(alertParameter.Parameter);
                result.Message = "Warning: " + alertParameter.Message;
                result.HasError = false;
                result.HasWarning = true;
                #endregion
            }
            else
            {
                //***********//
                // Normal    //
                //***********//
                #region OK
                if(noNeedExtra.Count>1)
                {
                    var unknownParam = GetUnknownAttachmentParameter(arg);
                    result.Controller = new EnvironmentController(unknownParam.Parameter);
                    result.Message = "Error: " + unknownParam.Message;
                    result.HasError = true;
                    result.HasWarning = false;
                }
                else
                {
                    var searchedParam = noNeedExtra.Single();
                    result.Controller = new EnvironmentController(searchedParam.Parameter);
                    result.Message = searchedParam.Message;
                    result.HasError = false;
                    result.HasWarning = false;
                }
                #endregion
            }

            // Reached by the warning and normal paths, so every returned controller has had
            // SetDefaultParameter applied to its parameter.
            result.Controller.Parameter.SetDefaultParameter();

            return result;
        }

        EnvironmentControlParameterSearchedResult SelectRecentReleasedTable(EnvironmentControllerGetterArgments arg, List<EnvironmentControlParameterSearchedResult> results)
        {
            // Select released tables.
            var releasedResults = results.Where((r) =>
            {
                // Only tables whose format type is Release are considered; any other format type
                // is dropped before the maximum is taken.
                if(r.Parameter.FormatType==EFormatType.Release)
                {
                    return true;
                }
                return false;
            });
            // Search max-version-number from released tables.
            var tblTypes = releasedResults.Select((r) =>
            {
                return r.Parameter.EnvironmentControlTableType;
            }
            );
            // Select the tables which have max-version-number.
            var recentResults = releasedResults.Where((r) =>
            {
                return r.Parameter.EnvironmentControlTableType == tblTypes.Max();
            });
            var list = recentResults.ToList();
            if(list.Count != 1)
            {
                return GetUnknownAttachmentParameter(arg);
            }
            // Single requires exactly one released table at the highest table type. No tables, or
            // a tie, fall back to the unknown parameter above.
            var newest = list.Single();
            // Overwrites the message on the chosen search result, and GetController then prefixes
            // it with "Warning: ".
            newest.Message = $"Recent temperature-table type '{newest.Parameter.EnvironmentControlTableType.ToString()}' has been selected.";
            return newest;
        }


        //*************//
        // Singletone  //
        //*************//
        #region Singleton
        /// <summary>
        /// Singleton pattern.
        /// </summary>
        public EnvironmentControllerProvidor() { }
        static object syncRoot = new object();
        /// <summary>
        /// The volatile field and the second null check inside the lock let concurrent first
        /// callers of Instace share one instance. The public constructor still allows separate
        /// instances outside this property.
        /// </summary>
        static volatile EnvironmentControllerProvidor instance = null;
        public static EnvironmentControllerProvidor Instace
        {
            get
            {
                if(instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new EnvironmentControllerProvidor();
                        }
                    }
                }

                return instance;
            }
        }
        #endregion

        /// <summary>
        /// Copies the top-level files of src into dst, the per-user folder. Files missing in dst
        /// are copied, and files already present are loaded, updated and saved, so a user's edited
        /// parameters are kept where possible.
        /// </summary>
        void UpdateEnvironmentController(string src, string dst)
        {
            // If directory not exists.
            if (!Directory.Exists(dst))
            {
                Directory.CreateDirectory(dst);
                // A newly created folder takes its file attributes from the source folder.
                File.SetAttributes(dst, File.GetAttributes(src));
            }

            // The separator is appended because destination file paths below are built by string
            // concatenation, not Path.Combine.
            if (dst[dst.Length - 1] != Path.DirectorySeparatorChar)
            {
                dst += Path.DirectorySeparatorChar;
            }

            // Directory.GetFiles without a search option lists only the top level, so subfolders
            // of src are not copied.
            string[] files = Directory.GetFiles(src);
            foreach (string file in files)
            {
                string dstFilePath = dst + System.IO.Path.GetFileName(file);

                // If copy destination does not exist.
                if (!File.Exists(dstFilePath))
                {
                    File.Copy(file, dstFilePath, true);
                }
                else
                {
                    UpdateEnvironmentControllerFile(file, dstFilePath);
                }
            }
        }

        /// <summary>
        /// Tries to bring the existing user file up to date in place. Any failure while loading,
        /// updating or saving replaces it with the source file, and a failed copy is swallowed, so
        /// the caller never sees an exception from this method.
        /// </summary>
        void UpdateEnvironmentControllerFile(string src, string dst)
        {
            // DST
            try
            {
                //Conveter to the temporary type: Internal.
                var p = EnvironmentControlParameterIO.Load(dst);
                // The file is rewritten only when Update reports true, which leaves unchanged
                // files untouched on disk.
                var res = EnvironmentParameterUpdator.Update(p);
                if (res == true)
                {
                    EnvironmentControlParameterIO.Save(p, dst);
                }
            }
            catch
            {
                // SRC
                try
                {
                    //Copy the specified file.
                    File.Copy(src, dst, true);
                }
                catch
                {
                    //Ignore this exception because it means not to exist a specified parameter.
                }
            }
        }
    }

    /// <summary>
    /// Unification of environment controller. Contain multi board and multi sample, that is search by specified frame-work.
    /// </summary>
    public class EnvironmentController : IEnvironmentController
    {
        #region Properties
        /// <summary>
        /// Class name.
        /// </summary>
        public static string ClassName 
        { 
            // Builds a throwaway instance just to read its type name, which is also the folder
            // name used for both the startup and user parameter folders.
            get 
            { 
                return new EnvironmentController().GetType().Name; 
            } 
        }

        /// <summary>
        /// Set only through the constructor. The parameterless constructor leaves it null, so
        /// members that read the selected table need a parameter-carrying instance.
        /// </summary>
        public EnvironmentControlParameter Parameter { get; private set; }   
        #endregion

        #region Constructor
        public EnvironmentController()
        {}

        public EnvironmentController(EnvironmentControlParameter param)
        {
            this.Parameter = param;
        }     
        #endregion

        #region Privates
        /// <summary>
        /// The list is rebuilt from the selected table on each access, keeping only PID controllers
        /// whose device type is SSR.
        /// </summary>
        List<PIDController> SsrPidController { get { return this.Parameter.SelectedTemperatureTable.TemperatureControllerBoard.PIDControllers.Where((PIDController ctrl) => { return ctrl.DeviceType == EPIDControlDeviceType.SSR; }).ToList<PIDController>(); } }

        void StopAllDevice()
        {
            // Sends 0 to each SSR channel; StartAllDevice sends the controller's own ControlOn
            // value instead.
            this.SsrPidController.ForEach((PIDController pid) => { TemperatureControllerDevice.SetSSRControlOn(pid.Ch, 0); });
        }

        void StartAllDevice()
        {
            this.SsrPidController.ForEach((PIDController pid) => { TemperatureControllerDevice.SetSSRControlOn(pid.Ch, pid.ControlOn); });
        }


        void SetAllDeviceParameter()
        {
            // The board is read, but only the SSR target temperatures are sent.
            var board = this.Parameter.SelectedTemperatureTable.TemperatureControllerBoard;
            SendSsrTargetTemperasureSetCommand();
        }

        /// <summary>
        /// Converts the decimal chamber setting to double, the input type the formula functions
        /// take.
        /// </summary>
        double CorrectedSettingChamberTemperature
        {
            get
            {
                double val = Convert.ToDouble(SettingChamberTemperature_degree);

                return val;
            }
        }
        void SendSsrTargetTemperasureSetCommand()
        {
            // For each SSR formula chosen by the selector, the formula is applied to the chamber
            // setting and the result is sent as a float target to that formula's channel.
            this.FormulaSelector.SsrFormula.ForEach
                         ((TemperatureFormulaSelectionQuery q) =>
                         {
                            TemperatureControllerDevice.SetSSRTargetTemperature(q.Ch, (float)(q.Formula.ExpressionFunc(this.CorrectedSettingChamberTemperature)));
                         });
        }

        /// <summary>
        /// A new selector is built on each access from the table's formula queries and the current
        /// setting, so it always reflects the latest SetTemperature.
        /// </summary>
        TemperatureFormulaSelector FormulaSelector 
        {
            get 
            {
                TemperatureFormulaSelector selector = new TemperatureFormulaSelector();
                selector.OriginalQuerys = this.Parameter.SelectedTemperatureTable.TemperatureFormulaQuerys;
                selector.SettingTemperature_degree = this.SettingChamberTemperature_degree; 
                return selector;
            } 
        }

        SampleTemperatureEstimatorSelector EstimatorSelector
        {
            get 
            {
                SampleTemperatureEstimatorSelector selector = new SampleTemperatureEstimatorSelector();
                // The immersion type is fixed to Dry whenever estimators are selected.
                selector.LensImmersion = Welbetor.LS.ICM.Models.ModelData.Schema.ImmersionType.Dry;
                selector.OriginalQueries =  this.Parameter.SelectedTemperatureTable.SampleTemperatureEstimatorQuerys;
                return selector;
            } 
        }
        #endregion

        #region IEnvironmentController interface.
        /// <summary>
        /// Stores the target in the selected table, which converts float to decimal, then restarts
        /// every SSR channel so the new target is sent.
        /// </summary>
        public void SetTemperature(float targetTemp_degree)
        {
            this.SettingChamberTemperature_degree = Convert.ToDecimal(targetTemp_degree);

            this.RestartAll();
        }

        public IUtility DevUtil { get; set; }
        public ITemperature2 TemperatureControllerDevice { get; set; }
        public IUtility UtilityDevice
        {
            get { return this.DevUtil; }
            set { this.DevUtil = value; }
        }
    
        /// <summary>
        /// The order matters: channels are switched off before new targets are written and switched
        /// on afterwards, so no channel keeps heating toward an old target while others change.
        /// </summary>
        public void RestartAll()
        {
            // Stop
            this.StopAllDevice();
            // Set params
            this.SetAllDeviceParameter();        
            // Restart
            this.StartAllDevice();
        }

        public void StopAll()
        {
            this.StopAllDevice();
        }

        /// <summary>
        /// detect the temperature alarm
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsTemperatureControlShutDownOccerd(EThermoSensorStatus status)
        {
            // NotFound, Emergency and Fatal count as a shutdown; every other status returns false.
            if (status == EThermoSensorStatus.NotFound
                || status == EThermoSensorStatus.Emergency
                || status == EThermoSensorStatus.Fatal)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reads every sensor of the selected board and stores its temperature and status. On the
        /// first sensor with a shutdown status it throws a RiseErrorException that carries this
        /// method's name and a detail message, which stops the loop, so later sensors keep their
        /// previous values.
        /// </summary>
        void UpdateCurrentTemperature()
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            this.Parameter.SelectedTemperatureTable.TemperatureControllerBoard.TemperatureSensors.ForEach((TemperatureSensor sensor) =>
            {
                float neoValue = 0.0f;
                // The status starts as a cast placeholder value and is overwritten only when
                // status checking is enabled.
                EThermoSensorStatus status = (EThermoSensorStatus)9999;

                if (IsStatusCheckEnabled)
                {
                    // Read from hw
                    TemperatureControllerDevice.GetCurrentTemperature(sensor.Ch, out neoValue, out status);
                }
                else
                {
                    // Alternative way to control vaporizer
                    EThermoSensorStatus status_ = (EThermoSensorStatus)9999;
                    // Read from hw
                    TemperatureControllerDevice.GetCurrentTemperature(sensor.Ch, out neoValue, out status_);
                }

                sensor.CurrentTemperature_degree = Convert.ToDecimal(neoValue);

                // detect the temperature alarm
                sensor.ThermoSensorStatus = status;
                if (EnvironmentController.IsTemperatureControlShutDownOccerd(sensor.ThermoSensorStatus))
                {
                    string alarmDetailedMsg = "\t"
                    + "Alarm of thermo sensor has been detected."
                    + Environment.NewLine
                    + "\t"
                    + "#Type: " + ((EICMThermoSensorChNum)sensor.Ch).ToString()
                    + ", " + "#Status: " + status.ToString()
                    + Environment.NewLine
                    + "\t"
                    + "All temperature controllers shut down."
                    + Environment.NewLine
                    ;

                    Welbetor.LS.ICM.FrameWorkService.RiseErrorException exc
                               = new Welbetor.LS.ICM.FrameWorkService.RiseErrorException(
                                   AlarmDefines.ENVIRON_TEMPERATURE_CONTROLLER_IS_OUT_OF_RANGE, string.Empty, null);
                    exc.MsgArgs = new string[] { alarmDetailedMsg };
                    exc.CauseCommand = methodName;
                    throw exc;
                }
            });
        }

        /// <summary>
        /// Only SSR controllers ask the device for a reference channel; any other device type
        /// returns 0.
        /// </summary>
        private int GetRefTemperatureChannel(PIDController ctrl)
        {
            int materialTempChNum = 0;
            switch (ctrl.DeviceType)
            {
                case EPIDControlDeviceType.SSR:
                    materialTempChNum = TemperatureControllerDevice.GetSSRRefTemperatureChannel(ctrl.Ch);
                    break;
                default:
                    break;
            }

            return materialTempChNum;
        }
        #endregion


        /// <summary>
        /// Reading this property reads hardware through UpdateCurrentTemperature and can throw the
        /// alarm exception. With temperature control enabled it returns the estimate. Otherwise it
        /// returns the material sensor's reading, and Single throws unless exactly one sensor has
        /// that channel.
        /// </summary>
        public decimal CurrentSampleEstimationTemperature_degree
        {
            get
            {
                this.UpdateCurrentTemperature();

                decimal neoValue = new decimal();
                if (IsTemperatureControlEnabled)
                {
                    neoValue = this.GetEstimationResultTemperature();
                }
                else
                {
                    neoValue = this.Parameter.SelectedTemperatureTable.TemperatureControllerBoard.TemperatureSensors.Where
                        ((TemperatureSensor s) => { return s.Ch == (int)EICMThermoSensorChNum.EICM_THERMOCONT_MATERIAL; }).Single().CurrentTemperature_degree;
                }

                return neoValue;
            }
        }

        /// <summary>
        /// Sums one correction for each SSR estimator and adds the total to the chamber setting.
        /// For example, a setting of 37 with corrections of 0.4 and -0.1 returns 37.3. It reads
        /// sensor values stored by the latest UpdateCurrentTemperature, so callers read sensors
        /// first.
        /// </summary>
        decimal GetEstimationResultTemperature()
        {
            // SSR requires the original formula.
            List<TemperatureFormulaSelectionQuery> formras = new List<TemperatureFormulaSelectionQuery>();
            formras.AddRange(this.FormulaSelector.SsrFormula);

            // Select estimator
            List<SampleTemperatureEstimatorSelectionQuery> estimators = new List<SampleTemperatureEstimatorSelectionQuery>();
            estimators.AddRange(this.EstimatorSelector.SsrEstimator);

            decimal totalAddValue = new decimal();

            // Calculate adding temperature.
            estimators.ForEach((SampleTemperatureEstimatorSelectionQuery estimator) =>
            {
                // Each estimator must match exactly one PID controller by device type and channel,
                // or Single throws.
                var est_query = this.Parameter.SelectedTemperatureTable.TemperatureControllerBoard.PIDControllers.Where
                ((PIDController pid) =>
                    { return pid.DeviceType == estimator.Estimator.DeviceType
                            && pid.Ch == estimator.Estimator.Ch; });

                var pidCtrl = est_query.Single();
                // The reference channel is fetched from the device again and written onto the
                // controller, then used to find the sensor whose reading is the material
                // temperature.
                pidCtrl.ReferenceThermometerCh = GetRefTemperatureChannel(pidCtrl);

                var ref_query
                    = this.Parameter.SelectedTemperatureTable.TemperatureControllerBoard.TemperatureSensors.Where
                    ((TemperatureSensor s) => { return s.Ch == pidCtrl.ReferenceThermometerCh; });

                // The target is the same formula value sent by SendSsrTargetTemperasureSetCommand
                // for this device type and channel.
                decimal targetTemp = Convert.ToDecimal(formras.Where((TemperatureFormulaSelectionQuery c) => { return c.DeviceType == estimator.Estimator.DeviceType && c.Ch == estimator.Estimator.Ch; }).Single().Formula.ExpressionFunc(this.CorrectedSettingChamberTemperature));
                decimal materialTemp = ref_query.Single().CurrentTemperature_degree;

                totalAddValue += estimator.Estimator.AddTargetTempEstimateValue(targetTemp, materialTemp);
            });

            return this.SettingChamberTemperature_degree + totalAddValue;
        }

        /// <summary>
        /// Returns a new object holding the parameter's three selection fields, which
        /// EnvironmentControlInfoComparer can compare.
        /// </summary>
        public EnvironmentControlInfo GetInfo()
        {
            return new EnvironmentControlInfo()
            {
                CoverType = this.Parameter.CoverType,
                AttachmentType = this.Parameter.AttachmentType,
                EnvironmentControlTableType = this.Parameter.EnvironmentControlTableType,
            };
        }

        public IEnvironmentControlParameterAccessor GetAccessor()
        {
            return this.Parameter;
        }

        public ITemperatureControlHeater TemperatureControlHeater { get; set; }
        public ITemperatureControlSensor TemperatureContorolSensor { get; set; }
        public ITemperatureControlBoard TemperatureControlBoard { get; set; }
        public MinMax<double> ConcentrationMinMax { get; set; }

        /// <summary>
        /// The selected table's CO2 control formula of (gas flow, concentration); a table without
        /// one sends the target as it is.
        /// </summary>
        public double GetControlConcentration_pct(int gasflow_mlPerMin, double concentration_percent)
        {
            var formula = this.Parameter.SelectedTemperatureTable.CO2ConcentrationFormula;
            // A null ControlExpression means the table has no formula, so the target is returned
            // unchanged.
            return formula.ControlExpression == null ? concentration_percent : formula.ControlExpressionFunc(gasflow_mlPerMin, concentration_percent);
        }

        /// <summary>
        /// The selected table's CO2 estimate formula of (gas flow, measured concentration); a table
        /// without one takes the reading as it is.
        /// </summary>
        public double GetEstimateConcentration_pct(int gasflow_mlPerMin, double measured_percent)
        {
            var formula = this.Parameter.SelectedTemperatureTable.CO2ConcentrationFormula;
            return formula.EstimateExpression == null ? measured_percent : formula.EstimateExpressionFunc(gasflow_mlPerMin, measured_percent);
        }
        public void SaveSetting()
        {
            // Writes to the path stored in the parameter, so any change made through the property
            // wrappers is persisted here.
            EnvironmentControlParameterIO.Save(this.Parameter, this.Parameter.FilePath);
        }
        public void SaveSetting(string path)
        {
            // Saves into the given folder under a file named after the parameter type with an .xml
            // extension, without changing the stored FilePath.
            string conf_path = Path.Combine(path, typeof(EnvironmentControlParameter).Name + ".xml");
            EnvironmentControlParameterIO.Save(this.Parameter, conf_path);
        }

        #region Attributes Wrapper
        public bool IsTemperatureControlEnabled
        {
            // These wrappers read and write the selected table's value holders directly, so
            // changes affect the in-memory parameter at once and later formula and estimate calls
            // use them.
            get { return this.Parameter.SelectedTemperatureTable.IsTemperatureControlEnabled.Value; }
            set { this.Parameter.SelectedTemperatureTable.IsTemperatureControlEnabled.Value = value; }
        }

        public decimal SettingChamberTemperature_degree
        {
            get { return this.Parameter.SelectedTemperatureTable.SettingChamberTemperature_degree.Value; }
            set { this.Parameter.SelectedTemperatureTable.SettingChamberTemperature_degree.Value = value; }
        }

        public bool IsCO2ControlEnabled
        {
            get { return this.Parameter.SelectedTemperatureTable.IsCO2ControlEnabled.Value; }
            set { this.Parameter.SelectedTemperatureTable.IsCO2ControlEnabled.Value = value; }
        }

        public decimal SettingCO2Concentration_percent
        {
            get { return this.Parameter.SelectedTemperatureTable.SettingCO2Concentration_percent.Value; }
            set { this.Parameter.SelectedTemperatureTable.SettingCO2Concentration_percent.Value = value; }
        }

        /// <summary>
        /// Starts true, so sensor statuses are checked until a caller turns this off.
        /// </summary>
        private bool isStatusCheckEnabled = true;
        public bool IsStatusCheckEnabled
        {
            get { return this.isStatusCheckEnabled; }
            set { this.isStatusCheckEnabled = value; }
        }  
        #endregion
    }
}
