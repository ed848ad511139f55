/*
 * Defines the method names, parameter names and status values used by external control, and two
 * checkers that look a name up in a dictionary of check functions and return a SiLAReturnValue.
 * Both dictionaries start empty, and an unknown or null name yields InvalidData rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.IRobotService;

namespace Welbetor.LS.ICM.Model.Models.Robot
{
    /// <summary>
    /// 外部制御で ExecuteMethod に渡せるメソッド名
    /// </summary>
    public enum EMethodName
    {
        GetStatus,
        RefreshSampleHolder,
        GetDoorStatus,
        GetMesurementProtocols,
        LoadMeasurementProtocol,
        GetFolderPath,
        SampleSearch,
        SetCurrentField,
        SetCurrentWell,
        SetOutPutPath,
        SetZCenter,
        SetPlateID,
        SetFolderSuffix,
        SetPostAcquisitionSetting,
        Rec,
        StartProgram,
    }

    /// <summary>
    /// 外部制御で SetParameters に渡せるパラメーター名(ParameterHolder の項目と同じ)
    /// </summary>
    public enum EParameterName
    {
        outputpath,
        plateid,
        plateid_addpath,
        foldersuffix,
        file_move_action,
        folder_destination,
        synchronization_waiting,
        protocolname,
        fieldnumber,
        wellnumber,
        channelnumber,
        StartProgram_fileName,
        StartProgram_argments,
        StartProgram_createNoWindow,
        StartProgram_waitForExit,
    }

    /// <summary>
    /// 外部制御に返す試料ホルダーの有無
    /// </summary>
    public enum ESampleHolderStatus
    {
        Present,
        Absent,
    }

    /// <summary>
    /// 外部制御に返す装置のカバー(扉)の状態
    /// </summary>
    public enum ECoverDoorStatus
    {
        Open,
        Close,
    }

    /// <summary>
    /// メソッド名と、そのメソッドに要るパラメーターがそろっているかの確認。
    /// SetParameters で受けたパラメーターは Paramholder に持つ。
    /// </summary>
    public class MethodInfoChecker : InfoChecker
    {
        /// <summary>メソッド名ごとの、パラメーターの確認</summary>
        public Dictionary<string, Func<SiLAReturnValue>> Chekers { get; set; } = new Dictionary<string, Func<SiLAReturnValue>>();

        /// <summary>受けたパラメーター</summary>
        public ParameterHolder Paramholder { get; private set; } = new ParameterHolder();

        /// <summary>受けたパラメーターを捨てる</summary>
        public void ResetParamHolder()
        {
            // Swaps in a new holder instead of clearing the old one, so code still holding the old
            // instance keeps its values.
            Paramholder = new ParameterHolder();
        }

        /// <summary>知っているメソッド名か</summary>
        public SiLAReturnValue CheckMethodName(string methodName)
        {
            // The null test comes first because Dictionary.ContainsKey throws on a null key.
            // Lookup uses the default ordinal, case-sensitive comparer. A null name gives the
            // message "unknown method " with nothing after it.
            return methodName != null && Chekers.ContainsKey(methodName)
                ? ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok, OK)
                : ReturnValueMaker.MakeReturnValue(ReturnCodes.InvalidData, ERROR + ": unknown method " + methodName);
        }

        /// <summary>メソッドに要るパラメーターがそろっていて正しいか</summary>
        public SiLAReturnValue CheckMethodParameter(string methodName)
        {
            Func<SiLAReturnValue> checker;
            // Gives the same error as CheckMethodName for an unknown name, so this method can be
            // called without checking the name first.
            if (methodName == null || !Chekers.TryGetValue(methodName, out checker))
            {
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.InvalidData, ERROR + ": unknown method " + methodName);
            }
            // The registered checker's result is returned unchanged.
            return checker();
        }
    }

    /// <summary>
    /// SetParameters で受けたパラメーターの名前と値の確認
    /// </summary>
    public class ParamInfoChecker : InfoChecker
    {
        /// <summary>パラメーター名ごとの、値の確認</summary>
        public Dictionary<string, Func<Parameter, SiLAReturnValue>> Chekers { get; set; } = new Dictionary<string, Func<Parameter, SiLAReturnValue>>();

        /// <summary>
        /// すべてのパラメーターが知っている名前で、値が正しいか(最初に見つけた誤りを返す)
        /// </summary>
        public SiLAReturnValue CheckParameter(ParameterSet ps)
        {
            // A null set, a null array and an empty array all give the same "no parameter" error.
            if (ps?.Parameter == null || ps.Parameter.Length == 0)
            {
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.InvalidData, ERROR + ": no parameter");
            }
            foreach (var parameter in ps.Parameter)
            {
                Func<Parameter, SiLAReturnValue> checker;
                // A null entry or a null name is reported as an unknown parameter with an empty
                // name.
                if (parameter?.name == null || !Chekers.TryGetValue(parameter.name, out checker))
                {
                    return ReturnValueMaker.MakeReturnValue(ReturnCodes.InvalidData, ERROR + ": unknown parameter " + parameter?.name);
                }
                var result = checker(parameter);
                // Checking stops at the first failure, so parameters after it are never checked.
                if (result.returnCode != (int)ReturnCodes.Ok)
                {
                    return result;
                }
            }
            // Ok only when every parameter had a checker and passed it.
            return ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok, OK);
        }
    }
}
