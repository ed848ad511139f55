using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 搭載オプションユニット(CV1000)
    /// </summary>
    [Serializable]
    public class OptionUnitsCV1000 : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "OptionUnitsCV1000";

        /// <summary> 温度制御ユニット </summary>
        public bool IsTemperatureControlUnit { get; set; }

        /// <summary> CO2制御ユニット </summary>
        public bool IsCO2ControlUnit { get; set; }

        /// <summary> CO2濃度を変更できるか </summary>
        public bool IsEditableCO2Concentration { get; set; }

        /// <summary> オートフォーカスユニット </summary>
        public bool IsAutoFocusUnit { get; set; }

        /// <summary> ピンホールディスク切替ユニット </summary>
        public bool IsPinholeDiskSelecterUnit { get; set; }

        /// <summary> 純正ハウジング </summary>
        public bool OfficialHousing { get; set; }

        /// <summary>
        /// 温度制御ユニットを搭載した構成
        /// </summary>
        public static OptionUnitsCV1000 GenDefault()
        {
            return new OptionUnitsCV1000 { IsTemperatureControlUnit = true };
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
