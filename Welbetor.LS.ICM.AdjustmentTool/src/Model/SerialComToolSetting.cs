/*
 * Holds serial communication settings for the tool and persists them through
 * Serializer<SerialComToolSetting>. The settings are two dummy-serial switches plus a baud rate
 * and port name for a second serial line. Field initialisers give the defaults: both flags off,
 * 115200 baud and port COM99. Load and Save set the static DefaultPath before use, and Load logs
 * and returns null on failure instead of throwing.
 */
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.FrameWorkService;
using System;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// シリアルコミュニケーションツール設定ファイルの定義(Serializeクラス)
    /// </summary>
    [Serializable]
    public class SerialComToolSetting
    {
        #region メンバー変数

        /// <summary>
        /// Backing fields start with defaults, so an instance created with new is usable without
        /// loading a file.
        /// </summary>
        private bool useDummySerial = false;

        /// <summary>
        /// DummySerialを使用するフラグ
        /// </summary>
        public bool UseDummySerial
        {
            get { return useDummySerial; }
            set { useDummySerial = value; }
        }

        private bool useDummySerialForEMT = false;

        /// <summary>
        /// DummySerialが来るEMTを使用するフラグ
        /// </summary>
        public bool UseDummySerialForEMT
        {
            get { return useDummySerialForEMT; }
            set { useDummySerialForEMT = value; }
        }

        /// <summary>
        /// ボーレート2
        /// </summary>
        private int baudRate2 = 115200;
        public int BaudRate2
        {
            get { return baudRate2; }
            set { baudRate2 = value; }
        }

        /// <summary>
        /// シリアルポート2
        /// </summary>
        private string serialPort2 = "COM99";
        public string SerialPort2
        {
            get { return serialPort2; }
            set { serialPort2 = value; }
        }

        #endregion

        #region ファイル操作

        /// <summary>
        /// ファイルをロードする
        /// </summary>
        /// <returns>ロードされたインスタンス</returns>
        public static SerialComToolSetting Load(string folderPath)
        {
            // DefaultPath is shared by every Serializer<SerialComToolSetting>, so it is set here
            // on each call before loading.
            Serializer<SerialComToolSetting>.DefaultPath = folderPath;

            SerialComToolSetting result = null;
            try
            {
                result = Serializer<SerialComToolSetting>.Load();
            }
            catch (Exception ex)
            {
                // Any failure to read or deserialise is logged with the folder path and reaches
                // the caller only as a null result.
                Provider.Current.WriteLog(new HandledException
                {
                    InnerException = ex,
                    Information = "MeasurementSettingのdeSerializeに失敗, " + folderPath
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
            Serializer<SerialComToolSetting>.DefaultPath = folderPath;
            var serializer = new Serializer<SerialComToolSetting>(this);
            serializer.Save();
        }
        #endregion
    }
}
