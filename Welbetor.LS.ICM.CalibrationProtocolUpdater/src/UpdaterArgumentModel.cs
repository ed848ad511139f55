/*
 * Parses the updater's command-line arguments into an UpdaterArgumentModel.
 * ArgumentsManagerCreator registers four switches, IN, OUT and EQ with one parameter each and NW
 * with none, and each switch's handler checks its value and stores it on the model. Errors are
 * collected in the model's ExceptionList rather than thrown, so one read reports every bad
 * argument.
 */
using System;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.CalibrationProtocolUpdater
{
    /// <summary>
    /// Each value has a Specify flag that its setter raises, so the flag shows whether the argument
    /// was given; the handlers use it to reject a repeated switch.
    /// </summary>
    public class UpdaterArgumentModel : ArgumentModel
    {
        public bool SpecifyIsWindowMode
        {
            get { return specifyIsWindowMode; }
            set { specifyIsWindowMode = value; }
        }
        public bool IsWindowMode
        {
            get { return isWindowMode; }
            set
            {
                isWindowMode = value;
                specifyIsWindowMode = true;
            }
        }
        /// <summary>
        /// Window mode stays on unless NW is given.
        /// </summary>
        private bool isWindowMode = true;

        public bool SpecifyBaseFolder
        {
            get { return specifyBaseFolder; }
            set { specifyBaseFolder = value; }
        }
        public string BaseFolder
        {
            get { return baseFolder; }
            set
            {
                baseFolder = value;
                SpecifyBaseFolder = true;
            }
        }
        private bool specifyIsWindowMode;
        private bool specifyBaseFolder;
        private string baseFolder;

        public bool SpecifyOutputFolder
        {
            get { return specifyOutputFolder; }
            set { specifyOutputFolder = value; }
        }
        public string OutputFolder
        {
            get { return outputFolder; }
            set
            {
                outputFolder = value;
                SpecifyOutputFolder = true;
            }
        }
        private bool specifyOutputFolder;
        private string outputFolder;

        public bool SpecifyEquipmentConfigPath
        {
            get { return specifyEquipmentConfigPath; }
            set { specifyEquipmentConfigPath = value; }
        }
        public string EquipmentConfigPath
        {
            get { return equipmentConfigPath; }
            set
            {
                equipmentConfigPath = value;
                specifyEquipmentConfigPath = true;
            }
        }
        private bool specifyEquipmentConfigPath;
        private string equipmentConfigPath;
    }

    internal class ArgumentsManagerCreator
    {
        /// <summary>
        /// The number given with each switch is the parameter count that CheckDefaultError requires
        /// it to carry.
        /// </summary>
        public static ArgumentsManager<UpdaterArgumentModel> Create()
        {
            var manager = ArgumentsManagerCreator<UpdaterArgumentModel>.Create();
            manager.ArgumentInfoList.Add(new ArgumentInfo<UpdaterArgumentModel>("IN", 1, SetBaseFolder));
            manager.ArgumentInfoList.Add(new ArgumentInfo<UpdaterArgumentModel>("OUT", 1, SetOutputFolder));
            manager.ArgumentInfoList.Add(new ArgumentInfo<UpdaterArgumentModel>("EQ", 1, SetEquipmentConfigPath));
            manager.ArgumentInfoList.Add(new ArgumentInfo<UpdaterArgumentModel>("NW", 0, SetIsWindow));
            return manager;
        }


        /// <summary>
        /// Builds a new manager on every call.
        /// </summary>
        public static UpdaterArgumentModel ReadArguments(string[] args)
        {
            return Create().ReadArguments(args);
        }

        /// <summary>
        /// Returns null when the value is acceptable. The parameter count is checked first and only
        /// a correct count goes on to the repeat check, so a repeated switch with the wrong count
        /// is reported as a parameter error.
        /// </summary>
        private static ArgumentException CheckDefaultError(UpdaterArgumentModel model, ArgumentValue<UpdaterArgumentModel> value, Func<bool> overlapCheckFunc)
        {
            ArgumentException exc = null;
            if (value.Param.Count == value.Info.ParameterCount)
            {
                if (overlapCheckFunc.Invoke() == true)
                {
                    exc = new ArgumentException("Overlap Arg:" + value.ToString());
                }
            }
            else
            {
                exc = new ArgumentException("Parameter error:" + value.ToString());
            }
            return exc;
        }

        private static void SetBaseFolder(UpdaterArgumentModel model, ArgumentValue<UpdaterArgumentModel> value)
        {
            // A second IN is rejected with an Overlap Arg error, and the first folder is kept.
            var e = CheckDefaultError(model, value, () => model.SpecifyBaseFolder);
            if (e == null)
            {
                model.BaseFolder = value.Param[0];
            }
            else
            {
                model.ExceptionList.Add(e);
            }
        }

        private static void SetOutputFolder(UpdaterArgumentModel model, ArgumentValue<UpdaterArgumentModel> value)
        {
            // Handled the same way as IN: a wrong parameter count or a repeat is recorded in
            // ExceptionList, and the output folder stays as first given.
            var e = CheckDefaultError(model, value, () => model.SpecifyOutputFolder);
            if (e == null)
            {
                model.OutputFolder = value.Param[0];
            }
            else
            {
                model.ExceptionList.Add(e);
            }
        }

        private static void SetEquipmentConfigPath(UpdaterArgumentModel model, ArgumentValue<UpdaterArgumentModel> value)
        {
            // EQ follows the same rule, so only the first valid equipment configuration path is
            // stored.
            var e = CheckDefaultError(model, value, () => model.SpecifyEquipmentConfigPath);
            if (e == null)
            {
                model.EquipmentConfigPath = value.Param[0];
            }
            else
            {
                model.ExceptionList.Add(e);
            }
        }

        /// <summary>
        /// NW carries no parameter; its presence alone turns window mode off, and the setter also
        /// marks it as given.
        /// </summary>
        private static void SetIsWindow(UpdaterArgumentModel model, ArgumentValue<UpdaterArgumentModel> value)
        {
            var e = CheckDefaultError(model, value, () => model.SpecifyIsWindowMode);
            if (e == null)
            {
                model.IsWindowMode = false;
            }
            else
            {
                model.ExceptionList.Add(e);
            }
        }
    }
}
