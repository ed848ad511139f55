using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 一つのレーザーの積算照射時間の記録
    /// </summary>
    [Serializable]
    public class LaserLog
    {
        /// <summary> 光源番号 </summary>
        public int LightSourceIndex { get; set; }

        /// <summary> レーザー名 </summary>
        public string Name { get; set; }

        /// <summary> 積算照射時間[ms] </summary>
        public long TotalEmissionTime { get; set; }

        /// <summary> 記録した日時 </summary>
        public DateTime Time { get; set; }

        /// <summary> 装着中か(交換で外したレーザーの記録は false) </summary>
        public bool IsMounted { get; set; }

        /// <summary> 交換で外したレーザーの記録(古い順) </summary>
        public List<LaserLog> ResetHistory { get; set; } = new List<LaserLog>();
    }

    /// <summary>
    /// レーザーごとの積算照射時間の記録(レーザー交換の管理)。システム設定フォルダの LaserLog.xml に保存する。
    /// </summary>
    [Serializable]
    public class LaserLogList : List<LaserLog>
    {
        /// <summary> ファイル名 </summary>
        public const string File_Name = "LaserLog.xml";

        /// <summary> 保存先 </summary>
        public static string FilePath => Path.Combine(FolderUtil.GetSystemSettingFolder(), File_Name);

        /// <summary>
        /// 装置構成のレーザーごとに、照射時間 0 の記録を作る(保存はしない)
        /// </summary>
        public static LaserLogList GenDefault(EquipmentConfiguration config)
        {
            var list = new LaserLogList();
            list.AddRange(config.LightSourceList
                .Where(l => l.ToLightSourceParameter().Type == LightSourceType.Laser)
                .Select(l => new LaserLog { LightSourceIndex = l.LightSourceIndex, Name = l.Name, Time = DateTime.Now, IsMounted = true }));
            return list;
        }

        /// <summary>
        /// ファイルから読む(ファイルが無い、または読めなければ空の記録)
        /// </summary>
        public static LaserLogList Load(string path)
        {
            return Serializer<LaserLogList>.Load(path) ?? new LaserLogList();
        }

        /// <summary>
        /// ファイルに書く
        /// </summary>
        public void Save(string path)
        {
            XMLUtil.SerializeXML(path, this, "", "");
        }
    }
}
