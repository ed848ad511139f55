/*
 * Holds the main program's startup arguments and registers how each command-line switch fills
 * them. Every value setter also raises a Specify flag, so a flag tells a given value from a
 * default even when the value given is false or null. CQ1ArgumentsManagerCreator registers six
 * switches with their parameter counts. Each handler goes through Apply, which records a wrong
 * parameter count or a repeated switch in ExceptionList instead of throwing, and sets the value
 * otherwise. A COM switch given with COM3 and again with COM4 keeps COM3 and records an overlap.
 */
using System;
using Welbetor.LS.ICM.OperationWindowICM.Commands.Robot;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.StartUpView
{
    /// <summary>
    /// メインプログラムの起動引数。値を設定すると、その Specify フラグも立つ
    /// (LoaderICM.SetArgumentValue は、フラグの立った値だけを設定に反映する)。
    /// </summary>
    public class CQ1ArgumentModel : ArgumentModel
    {
        /// <summary>シリアルポートが指定されたか</summary>
        public bool SpecifyCOM { get; set; }

        /// <summary>シリアルポート名(COM3 など)</summary>
        public string COM
        {
            get { return com; }
            set
            {
                com = value;
                // The flag is raised for any value, null included.
                SpecifyCOM = true;
            }
        }
        private string com;

        /// <summary>メンテナンスモードが指定されたか</summary>
        public bool SpecifyMaintenanceMode { get; set; }

        /// <summary>メンテナンスモード</summary>
        public bool MaintenanceMode
        {
            get { return maintenanceMode; }
            set
            {
                maintenanceMode = value;
                // Setting false raises the flag too, so the flag, not the value, marks the switch
                // as given.
                SpecifyMaintenanceMode = true;
            }
        }
        private bool maintenanceMode;

        /// <summary>オフラインモードが指定されたか</summary>
        public bool SpecifyOfflineMode { get; set; }

        /// <summary>オフライン(装置に接続しないビューア)モード</summary>
        public bool OfflineMode
        {
            get { return offlineMode; }
            set
            {
                offlineMode = value;
                SpecifyOfflineMode = true;
            }
        }
        private bool offlineMode;

        /// <summary>ライセンスのアクティベーションがオフラインモードを与えたか</summary>
        public bool ActivationOfflineMode { get; set; }

        /// <summary>外部制御との連携が指定されたか</summary>
        public bool SpecifyExteralControl { get; set; }

        /// <summary>外部制御のプロセスID</summary>
        public string ProcessID
        {
            get { return processID; }
            set
            {
                processID = value;
                // ProcessID and PipeAddress raise one shared flag, so either of them marks
                // external control as given.
                SpecifyExteralControl = true;
            }
        }
        private string processID;

        /// <summary>外部制御のパイプのアドレス</summary>
        public string PipeAddress
        {
            get { return pipeAddress; }
            set
            {
                pipeAddress = value;
                SpecifyExteralControl = true;
            }
        }
        private string pipeAddress;

        /// <summary>高速タイムラプスが指定されたか</summary>
        public bool SpecifyFastTimeLaps { get; set; }

        /// <summary>高速タイムラプスを使う</summary>
        public bool FastTimeLapsMode
        {
            get { return fastTimeLapsMode; }
            set
            {
                fastTimeLapsMode = value;
                SpecifyFastTimeLaps = true;
            }
        }
        private bool fastTimeLapsMode;

        /// <summary>高速100タイムラプスが指定されたか</summary>
        public bool SpecifyFast100TimeLaps { get; set; }

        /// <summary>高速100タイムラプスを使う</summary>
        public bool Fast100TimeLapsMode
        {
            get { return fast100TimeLapsMode; }
            set
            {
                fast100TimeLapsMode = value;
                SpecifyFast100TimeLaps = true;
            }
        }
        private bool fast100TimeLapsMode;
    }

    /// <summary>
    /// メインプログラムの引数管理機能を生成する
    /// </summary>
    internal class CQ1ArgumentsManagerCreator
    {
        /// <summary>
        /// COM はポート名を1つ、外部制御(外部制御プログラムが再起動の時に渡すスイッチ)はプロセスIDと
        /// パイプのアドレスを取り、ほかはパラメータを取らない(指定されれば有効)。
        /// </summary>
        public static ArgumentsManager<CQ1ArgumentModel> Create()
        {
            // Starts from the manager built by ArgumentsManagerCreator and adds this program's six
            // switches.
            var manager = ArgumentsManagerCreator<CQ1ArgumentModel>.Create();
            manager.ArgumentInfoList.Add(new ArgumentInfo<CQ1ArgumentModel>("COM", 1, SetCOM));
            manager.ArgumentInfoList.Add(new ArgumentInfo<CQ1ArgumentModel>("Maintenance", 0, SetMaintenanceMode));
            manager.ArgumentInfoList.Add(new ArgumentInfo<CQ1ArgumentModel>("Offline", 0, SetOfflineMode));
            // The switch name is the robot command's external control argument with its leading
            // slashes trimmed, and its parameter count comes from the same class.
            manager.ArgumentInfoList.Add(new ArgumentInfo<CQ1ArgumentModel>(RobotCommand.EXTERNAL_CONTROL_ARGUMENT.TrimStart('/'), RobotCommand.EXTERNAL_CONTROL_ARGUMENT_COUNT, SetExternalControl));
            manager.ArgumentInfoList.Add(new ArgumentInfo<CQ1ArgumentModel>("FastTimeLapse", 0, SetFastTimeLaps));
            manager.ArgumentInfoList.Add(new ArgumentInfo<CQ1ArgumentModel>("Fast100TimeLapse", 0, SetFast100TimeLaps));
            return manager;
        }

        /// <summary>
        /// パラメータの数が合わなければパラメータの誤り、すでに指定されていれば重複を記録し、
        /// どちらでもなければ値を反映する
        /// </summary>
        private static void Apply(CQ1ArgumentModel model, ArgumentValue<CQ1ArgumentModel> value, bool isSpecified, Action apply)
        {
            // The count is checked first, so a repeated switch with a wrong count is recorded as a
            // parameter error, not as an overlap.
            if (value.Param.Count != value.Info.ParameterCount)
            {
                // Errors are collected rather than thrown and the model is left untouched, so the
                // flag stays down and a later correct use of the switch is still applied.
                model.ExceptionList.Add(new ArgumentException("Parameter error:" + value.ToString()));
            }
            else if (isSpecified)
            {
                model.ExceptionList.Add(new ArgumentException("Overlap Arg:" + value.ToString()));
            }
            else
            {
                apply();
            }
        }

        private static void SetCOM(CQ1ArgumentModel model, ArgumentValue<CQ1ArgumentModel> value)
        {
            // Param[0] is read only after Apply has matched the count of one.
            Apply(model, value, model.SpecifyCOM, () => model.COM = value.Param[0]);
        }

        private static void SetMaintenanceMode(CQ1ArgumentModel model, ArgumentValue<CQ1ArgumentModel> value)
        {
            // The flag switches take no parameter and can only set their mode to true.
            Apply(model, value, model.SpecifyMaintenanceMode, () => model.MaintenanceMode = true);
        }

        private static void SetOfflineMode(CQ1ArgumentModel model, ArgumentValue<CQ1ArgumentModel> value)
        {
            Apply(model, value, model.SpecifyOfflineMode, () => model.OfflineMode = true);
        }

        private static void SetExternalControl(CQ1ArgumentModel model, ArgumentValue<CQ1ArgumentModel> value)
        {
            // Both parameters are set under the one shared flag, so a second external control
            // switch is recorded as an overlap.
            Apply(model, value, model.SpecifyExteralControl, () =>
            {
                model.ProcessID = value.Param[0];
                model.PipeAddress = value.Param[1];
            });
        }

        private static void SetFastTimeLaps(CQ1ArgumentModel model, ArgumentValue<CQ1ArgumentModel> value)
        {
            Apply(model, value, model.SpecifyFastTimeLaps, () => model.FastTimeLapsMode = true);
        }

        private static void SetFast100TimeLaps(CQ1ArgumentModel model, ArgumentValue<CQ1ArgumentModel> value)
        {
            // Fast100TimeLapse has its own flag, so it and FastTimeLapse can both be given.
            Apply(model, value, model.SpecifyFast100TimeLaps, () => model.Fast100TimeLapsMode = true);
        }
    }
}
