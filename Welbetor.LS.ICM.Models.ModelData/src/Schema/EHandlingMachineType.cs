/*
 * Defines the handling unit models with fixed integer values, plus extension methods that test
 * machine-type enums.
 */
namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 装置に付くハンドリング装置(試料の受け渡しをする装置)の機種
    /// </summary>
    public enum EHandlingMachineType
    {
        /// <summary>ハンドリング装置が無い</summary>
        NotExist = 0,
        /// <summary>機種が分からない(試作の筐体)</summary>
        Unknown = 1,
        /// <summary>
        /// The explicit numbers matter because EquipmentConfiguration stores this enum in XML as
        /// its integer value.
        /// </summary>
        SS2000 = 2,
        S50 = 3,
    }

    /// <summary>
    /// 機種の判定
    /// </summary>
    public static class EnumExtendMethod
    {
        /// <summary>CQ シリーズ(ICM)か</summary>
        public static bool IsCQSeries(this EMachineType machineType)
        {
            // Only EMachineType.ICM returns true; other types such as CV1000 return false.
            return machineType == EMachineType.ICM;
        }

        /// <summary>CQV か</summary>
        public static bool IsCQV(this EMachineType machineType)
        {
            return machineType == EMachineType.CQV;
        }

        /// <summary>ハンドリング装置が SS2000 か</summary>
        public static bool IsSS2000(this EHandlingMachineType handlingMachineType)
        {
            return handlingMachineType == EHandlingMachineType.SS2000;
        }
    }
}
