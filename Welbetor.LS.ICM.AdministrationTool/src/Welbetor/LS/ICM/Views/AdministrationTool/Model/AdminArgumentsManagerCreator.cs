/*
 * Builds the argument manager for the administration tool. It starts from the generic manager and
 * registers three options with their expected parameter counts: "S" with none, "Macine" with one
 * and "S83" with one. Each handler first compares the number of parameters it received with its
 * registered count, then rejects a repeat by checking the model's Specify flag. Either kind of
 * error is added to the model's ExceptionList instead of being thrown, and the model is left
 * unchanged. Otherwise the handler writes the option onto the model.
 */
using System;
using Welbetor.LS.ICM.Util;
using static Welbetor.LS.ICM.Util.CQ1AdminToolLauncher;

namespace Welbetor.LS.ICM.Views.AdministrationTool.Model
{
    /// <summary>
    /// AdmintToolの引数管理機能を生成するファクトリクラス
    /// </summary>
    internal class AdminArgumentsManagerCreator
    {
  
        /// <summary>
        /// AdmintToolの引数管理機能を生成する
        /// </summary>
        /// <returns>AdmintToolの引数管理機能</returns>
        public static ArgumentsManager<AdminArgumentModel> Create()
        {
            ArgumentsManager<AdminArgumentModel> manager = ArgumentsManagerCreator<AdminArgumentModel>.Create();
            // The second argument is the parameter count each handler compares against
            // value.Info.ParameterCount; "S" is handled by SetArgumentModelFromAutoInitRetryCount,
            // which sets Silent.
            manager.ArgumentInfoList.Add(new ArgumentInfo<AdminArgumentModel>("S", 0, SetArgumentModelFromAutoInitRetryCount));
            manager.ArgumentInfoList.Add(new ArgumentInfo<AdminArgumentModel>("Macine", 1, SetArgumentModelFromMacineType));            
            manager.ArgumentInfoList.Add(new ArgumentInfo<AdminArgumentModel>("S83", 1, SetArgumentModelFromSetting8dot3));
            return manager;
        }

        /// <summary>
        /// 引数の値からAdminArgumentModelのMacineTypeを設定する
        /// </summary>
        /// <param name="model">詳細設定を行うAdminArgumentModel</param>
        /// <param name="value">引数の値</param>
        private static void SetArgumentModelFromMacineType(AdminArgumentModel model, ArgumentValue<AdminArgumentModel> value)
        {
            //パラメータが一つでなければ終了
            if (value.Param.Count != value.Info.ParameterCount)
            {
                // The error is only recorded; the caller decides what to do with ExceptionList.
                model.ExceptionList.Add(new ArgumentException("Parameter error:" + value.ToString()));
                return;
            }

            //すでにMacineTypeが設定されていれば終了
            if (model.SpecifyMacineType)
            {
                // Example: with two Macine arguments, the first value is applied and the second is
                // logged as "Overlap Arg" and ignored.
                model.ExceptionList.Add(new ArgumentException("Overlap Arg:" + value.ToString()));
                return;
            }

            //指定されていなければ引数の値を適用
            model.MacineType = value.Param[0];
        }

        /// <summary>
        /// 引数の値からAdminArgumentModelのサイレントを設定する
        /// </summary>
        /// <param name="model">詳細設定を行うAdminArgumentModel</param>
        /// <param name="value">引数の値</param>
        private static void SetArgumentModelFromAutoInitRetryCount(AdminArgumentModel model, ArgumentValue<AdminArgumentModel> value)
        {
            //パラメータ数が一致しなければ終了
            if (value.Param.Count != value.Info.ParameterCount)
            {
                // "S" is registered with zero parameters, so any value given with it ends up here.
                model.ExceptionList.Add(new ArgumentException("Parameter error:" + value.ToString()));
                return;
            }

            //すでにサイレントが設定されていれば終了
            if (model.SpecifySilent)
            {
                // A second "S" is logged and leaves Silent unchanged.
                model.ExceptionList.Add(new ArgumentException("Overlap Arg:" + value.ToString()));
                return;
            }

            //指定されていなければ引数の値を適用
            model.Silent = true;
        }

        /// <summary>
        /// 引数の値からAdminArgumentModelの8.3ファイル名設定値を設定する
        /// </summary>
        /// <param name="model">詳細設定を行うAdminArgumentModel</param>
        /// <param name="value">引数の値</param>
        private static void SetArgumentModelFromSetting8dot3(AdminArgumentModel model, ArgumentValue<AdminArgumentModel> value)
        {
            //パラメータが一つでなければ終了
            if (value.Param.Count != value.Info.ParameterCount)
            {
                // "S83" needs exactly one parameter; none or two are logged here.
                model.ExceptionList.Add(new ArgumentException("Parameter error:" + value.ToString()));
                return;
            }

            //すでに8.3ファイル名設定が設定されていれば終了
            if (model.SpecifySetting8dot3)
            {
                // The flag is raised by the first successful "S83", so any later one is logged
                // here.
                model.ExceptionList.Add(new ArgumentException("Overlap Arg:" + value.ToString()));
                return;
            }

            //指定されていなければ引数の値を適用
            model.Setting8dot3 = true;
            // Starts as the enum's default value, which is kept if parsing fails.
            Setting8dot3Option setting8dot3Option;
            // The TryParse result is not checked: text that does not parse leaves the default
            // value while Setting8dot3 is still true. Enum.TryParse is case-sensitive here and
            // also accepts numeric strings, even ones that name no defined member.
            Enum.TryParse(value.Param[0], out setting8dot3Option);
            model.Setting8dot3Value = setting8dot3Option;
        }
    }
}
