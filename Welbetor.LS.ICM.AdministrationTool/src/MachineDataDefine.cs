using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 装置種別ごとの搭載数の上限
    /// </summary>
    public class MachineDataDefine
    {
        /// <summary>光源の数</summary>
        public int MaxLightSource { get { return SettingLightSourceTypeList.Count; } }

        /// <summary>光源番号ごとに置ける光源の型(1 番から)</summary>
        public List<Type> SettingLightSourceTypeList { get; set; }

        /// <summary>フィルタホイールの位置の数</summary>
        public int MaxEmissionFilter { get; set; }

        /// <summary>対物レンズの数</summary>
        public int MaxObjectiveLens { get; set; }

        /// <summary>カメラポートの数</summary>
        public int MaxCameraPort { get; set; }

        /// <summary>ICM: レーザー 4 本と透過照明ランプ</summary>
        public static MachineDataDefine ICM { get; } = new MachineDataDefine
        {
            SettingLightSourceTypeList = new List<Type> { typeof(Laser), typeof(Laser), typeof(Laser), typeof(Laser), typeof(Lamp) },
            MaxEmissionFilter = 8,
            MaxObjectiveLens = 4,
            MaxCameraPort = 2,
        };

        /// <summary>CV1000: レーザー 4 本</summary>
        public static MachineDataDefine CV1000 { get; } = new MachineDataDefine
        {
            SettingLightSourceTypeList = new List<Type> { typeof(Laser), typeof(Laser), typeof(Laser), typeof(Laser) },
            MaxEmissionFilter = 8,
            MaxObjectiveLens = 4,
            MaxCameraPort = 2,
        };
    }
}
