/*
 * Holds per-lens Z upper limits for the manual operation screen and reads or writes them through
 * Serializer<CommandServiceSetting> in a given folder. The static DefaultPath is set just before
 * each call, because the calls take no path. Load logs any exception and returns null. GenDefault
 * gives a setting with a single limit that covers lenses with no name.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// 手動操作画面の設定(ツールフォルダに保存する)
    /// </summary>
    [Serializable]
    public class CommandServiceSetting
    {
        /// <summary>
        /// 対物レンズごとの Z の上限[pulse](レンズ名が空の項目は、名前の無いレンズすべての上限)
        /// </summary>
        public List<ZMoveLimit> ZMoveLimitList { get; set; } = new List<ZMoveLimit>();

        /// <summary>
        /// 読めなければ null を返す
        /// </summary>
        public static CommandServiceSetting Load(string folderPath)
        {
            Serializer<CommandServiceSetting>.DefaultPath = folderPath;
            try
            {
                return Serializer<CommandServiceSetting>.Load();
            }
            catch (Exception ex)
            {
                // Any exception from Load is logged with the folder path and becomes a null
                // result; Save below catches nothing and lets a write failure reach the caller.
                Provider.Current.WriteLog(new HandledException
                {
                    InnerException = ex,
                    Information = "CommandServiceSettingのdeSerializeに失敗, " + folderPath
                });
                return null;
            }
        }

        public void Save(string folderPath)
        {
            Serializer<CommandServiceSetting>.DefaultPath = folderPath;
            new Serializer<CommandServiceSetting>(this).Save();
        }

        /// <summary>
        /// すべてのレンズで、層合わせの AF サーチ上限と同じ 210000 pulse までとする
        /// </summary>
        public static CommandServiceSetting GenDefault()
        {
            // The single entry has an empty lens name, so by the list's rule it covers every lens
            // with no name.
            return new CommandServiceSetting
            {
                ZMoveLimitList = new List<ZMoveLimit> { new ZMoveLimit { LensName = string.Empty, Limit_pulse = 210000 } }
            };
        }
    }

    /// <summary>
    /// 対物レンズ1つの Z の上限
    /// </summary>
    [Serializable]
    public class ZMoveLimit
    {
        public string LensName { get; set; }

        /// <summary>
        /// Upper Z position in pulses for the lens named by LensName.
        /// </summary>
        public int Limit_pulse { get; set; }
    }
}
