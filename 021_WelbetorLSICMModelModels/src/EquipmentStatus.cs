using System;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 装置の状態(搭載しているユニットなど)。測定の状態(MeasurementContext)と一緒に保存する。
    /// </summary>
    [Serializable]
    public class EquipmentStatus
    {
        /// <summary>シリアル通信の装置がダミー(応答を待たない)か</summary>
        public bool UseDummySerialDevice { get; set; }

        /// <summary>ライセンスの確認で装置を止めたか</summary>
        public bool IsLicenseLockShutDown { get; set; }

        /// <summary>外部制御からアプリケーションの終了を求められたか</summary>
        public bool IsExternalShutDown { get; set; }
    }
}
