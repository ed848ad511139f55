/*
 * Holds the motor setting values, currently one auto-focus search limit in pulses, and persists
 * them through the shared Serializer<T> helper. Load and Save both set the static
 * Serializer<MotorSetting>.DefaultPath first. The folder given to the latest call therefore
 * decides where later serializers of this type read and write. GenDefault builds an instance with
 * the built-in default.
 */
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.FrameWorkService;
using System;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// モーター設定ファイルの定義(Serializeクラス)
    /// </summary>
    [Serializable]
    public class MotorSetting
    {
        #region メンバー変数

        #region 層合わせ

        /// <summary>
        /// AF制御 - ラフスキャン方向の移動限界パルス数値
        /// </summary>
        public int AfSearchTopLimit_pulse { get; set; }

        #endregion

        #endregion

        #region ファイル操作

        /// <summary>
        /// ファイルをロードする
        /// </summary>
        /// <returns>ロードされたインスタンス</returns>
        public static MotorSetting Load(string folderPath)
        {
            // DefaultPath is static and shared by every Serializer<MotorSetting>, so it is set on
            // each call before loading.
            Serializer<MotorSetting>.DefaultPath = folderPath;

            MotorSetting result = null;
            try
            {
                result = Serializer<MotorSetting>.Load();
            }
            catch (Exception ex)
            {
                // Deserialisation errors are logged together with the folder path and become a
                // null result, so callers must check for null.
                Provider.Current.WriteLog(new HandledException
                {
                    InnerException = ex,
                    Information = "CommandServiceSettingのdeSerializeに失敗, " + folderPath
                });
                return null;
            }

            return result;
        }

        /// <summary>
        /// インスタンスをセーブする
        /// </summary>
        /// <param name="folderPath">フォルダ名(フルパスでない場合は機器メニューのフォルダを参照する)</param>
        public void Save(string folderPath)
        {
            // Save catches nothing, so I/O and serialisation errors reach the caller.
            Serializer<MotorSetting>.DefaultPath = folderPath;
            var serializer = new Serializer<MotorSetting>(this);
            serializer.Save();
        }
        #endregion

        #region Dafault

        /// <summary>
        /// 本ツールデフォルト値を含めて規定クラスを作成する
        /// </summary>
        /// <returns>生成したクラス</returns>
        public static MotorSetting GenDefault()
        {
            return new MotorSetting
            {
                AfSearchTopLimit_pulse = 210000
            };
        }
        #endregion
    }
}
