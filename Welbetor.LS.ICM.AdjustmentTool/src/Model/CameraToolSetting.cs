/*
 * Holds the camera tool's saved option and reads or writes it through
 * Serializer<CameraToolSetting> in a given folder. Neither the Load nor the Save call takes a
 * path, so both set the serializer's static DefaultPath just before calling. The folder set last
 * is the one used.
 */
using System;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// カメラツールの設定(ツールフォルダに保存する)
    /// </summary>
    [Serializable]
    public class CameraToolSetting
    {
        /// <summary>
        /// 装置のカメラの代わりにダミーカメラを使う
        /// </summary>
        public bool UseDummyCamera { get; set; }

        /// <summary>
        /// 読めなければ null を返す
        /// </summary>
        public static CameraToolSetting Load(string folderPath)
        {
            Serializer<CameraToolSetting>.DefaultPath = folderPath;
            try
            {
                return Serializer<CameraToolSetting>.Load();
            }
            catch (Exception ex)
            {
                // Any exception from Load is logged with the folder path and turned into a null
                // result, so callers must handle null.
                Provider.Current.WriteLog(new HandledException
                {
                    InnerException = ex,
                    Information = "CameraToolSettingのdeSerializeに失敗, " + folderPath
                });
                return null;
            }
        }

        public void Save(string folderPath)
        {
            Serializer<CameraToolSetting>.DefaultPath = folderPath;
            // Unlike Load, Save catches nothing, so a write failure reaches the caller.
            new Serializer<CameraToolSetting>(this).Save();
        }
    }
}
