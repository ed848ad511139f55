using System;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 装置の状態(搭載しているユニットなど)。測定の状態(MeasurementContext)と一緒に保存する。
    /// </summary>
    [Serializable]
    public class EquipmentStatus
    {
    }
}
