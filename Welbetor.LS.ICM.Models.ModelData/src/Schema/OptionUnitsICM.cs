using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 搭載オプションユニット(ICM)
    /// </summary>
    [Serializable]
    public class OptionUnitsICM : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "OptionUnitsICM";

        /// <summary> 温度制御ユニット </summary>
        public bool IsTemperatureControlUnit { get; set; }

        /// <summary> オートフォーカスユニット </summary>
        public bool IsAutoFocusUnit { get; set; }

        /// <summary> 明視野ランプユニット </summary>
        public bool IsBrightFieldLampUnit { get; set; }

        /// <summary> 位相差ランプユニット </summary>
        public bool IsPhaseLampUnit { get; set; }

        /// <summary> ガスミキサーユニット </summary>
        public bool IsGasMixerUnit { get; set; }

        /// <summary> 湿度制御ユニット(加湿器への給水) </summary>
        public bool IsHumidityControlUnit { get; set; }

        /// <summary> ユニフォーマイザー(共焦点ユニットを通さない照明)を搭載しているか(構成ファイルに無ければ null) </summary>
        public bool? IsUniformizer { get; set; }
        /// <summary>
        /// 温度制御ユニットと AF ユニットを搭載した構成
        /// </summary>
        public static OptionUnitsICM GenDefault()
        {
            return new OptionUnitsICM { IsTemperatureControlUnit = true, IsAutoFocusUnit = true };
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
