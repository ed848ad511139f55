/*
 * Persists one flag that chooses between the real serial port and an emulator, stored through the
 * shared Serializer helper under a fixed file name in a caller-given folder.
 */
using System;
using System.Xml.Serialization;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.PDCalibrationTool
{
    [Serializable]
    public class SerialComToolSetting
    {
        /// <summary>
        /// Defaults to false, which selects the real port.
        /// </summary>
        private bool useDummySerial = false;

        // ロードが失敗した場合はnullを返す
        public static SerialComToolSetting Load(string folderPath)
        {
            // ファイル名は決まってるので、保存フォルダの設定だけすれば良い
            Serializer<SerialComToolSetting>.DefaultPath = folderPath;

            SerialComToolSetting _setting = null;

            try
            {
                // DefaultPath is static on Serializer<SerialComToolSetting>, so Load and Save each
                // set it immediately before use.
                _setting = Serializer<SerialComToolSetting>.Load();
            }
            catch (Exception err)
            {
                // Failures are logged with the folder and returned as null instead of thrown,
                // which App treats as a cue to write defaults.
                FrameWorkService.Provider.Current.WriteLog(new HandledException
                {
                    InnerException = err,
                    Information = "SerialComToolSettingのdeSerializeに失敗, " + folderPath
                });

                return null;
            }

            return _setting;
        }

        public void Save(string folderPath)
        {
            // ファイル名は決まってるので、保存フォルダの設定だけすれば良い
            Serializer<SerialComToolSetting>.DefaultPath = folderPath;
            var _setting = new Serializer<SerialComToolSetting>(this);
            _setting.Save();
        }

        // シリアルの処理を行うかどうか
        public bool UseDummySerial
        {
            get { return this.useDummySerial; }
            set { this.useDummySerial = value; }

        }
    }
}
