/*
 * Gives one set of option-unit flags over an EquipmentConfiguration that may carry an
 * OptionUnitsICM block, an OptionUnitsCV1000 block, or both. Temperature control and autofocus
 * choose the block that matches the machine type fixed at construction. Most other flags read one
 * specific block whatever the machine type. CO2 control and CO2 concentration editing prefer the
 * CV1000 block and otherwise fall back to the ICM gas-mixer flag. When the needed block or the
 * source is missing, getters return false (OfficialHousing returns true) and setters do nothing.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 機種によって一時的に設定を反映させたいオプションユニット設定を統一的にアクセスするためのラッパークラス
    /// </summary>
    public class OptionUnitsWrapper
    {
        private EquipmentConfiguration source;
        private EMachineType machineType;

        /// <summary>
        /// Being internal, the wrapper can only be created inside this assembly. Source can be
        /// swapped later, but the machine type cannot.
        /// </summary>
        internal OptionUnitsWrapper(EquipmentConfiguration source, EMachineType machineType)
        {
            this.source = source;
            this.machineType = machineType;
        }

        /// <summary>
        /// Source プロパティ
        /// </summary>
        public EquipmentConfiguration Source { get { return source; } set { source = value; } }

        /// <summary>
        /// MachineType プロパティ
        /// </summary>
        public EMachineType MachineType { get { return machineType; } }

        #region OptionUnit Properties
        /// <summary>
        /// IsTemperatureControlUnit プロパティ
        /// </summary>
        /// <return>温度制御ユニットの有無</return>
        public bool IsTemperatureControlUnit
        {
            get
            {
                // If both blocks are missing the result is false at once. Otherwise the block must
                // also match the machine type, e.g. a CV1000 machine with only an ICM block still
                // gets false.
                if (source == null || (source.OptionUnitsCV1000 == null && source.OptionUnitsICM == null)) return false;

                if (machineType == EMachineType.ICM && source.OptionUnitsICM != null)
                {
                    return source.OptionUnitsICM.IsTemperatureControlUnit;
                }
                else if (machineType == EMachineType.CV1000 && source.OptionUnitsCV1000 != null)
                {
                    return source.OptionUnitsCV1000.IsTemperatureControlUnit;
                }
                return false;
            }
            set
            {
                // With no block for the current machine type the value is dropped without error.
                if (source == null || (source.OptionUnitsCV1000 == null && source.OptionUnitsICM == null)) return;

                if (machineType == EMachineType.ICM && source.OptionUnitsICM != null)
                {
                    source.OptionUnitsICM.IsTemperatureControlUnit = value;
                }
                else if (machineType == EMachineType.CV1000 && source.OptionUnitsCV1000 != null)
                {
                    source.OptionUnitsCV1000.IsTemperatureControlUnit = value;
                }
            }
        }

        /// <summary>
        /// IsAutoFocusUnit プロパティ
        /// </summary>
        /// <return>オートフォーカスユニットの有無</return>
        public bool IsAutoFocusUnit
        {
            get
            {
                if (source == null || (source.OptionUnitsCV1000 == null && source.OptionUnitsICM == null)) return false;

                if (machineType == EMachineType.ICM && source.OptionUnitsICM != null)
                {
                    return source.OptionUnitsICM.IsAutoFocusUnit;
                }
                else if (machineType == EMachineType.CV1000 && source.OptionUnitsCV1000 != null)
                {
                    return source.OptionUnitsCV1000.IsAutoFocusUnit;
                }
                return false;
            }
            set
            {
                // Same dispatch as the getter: only the block for the current machine type is
                // written.
                if (source == null || (source.OptionUnitsCV1000 == null && source.OptionUnitsICM == null)) return;

                if (machineType == EMachineType.ICM && source.OptionUnitsICM != null)
                {
                    source.OptionUnitsICM.IsAutoFocusUnit = value;
                }
                else if (machineType == EMachineType.CV1000 && source.OptionUnitsCV1000 != null)
                {
                    source.OptionUnitsCV1000.IsAutoFocusUnit = value;
                }
            }
        }

        /// <summary>
        /// IsGasMixerUnit プロパティ
        /// </summary>
        /// <return>ガスミキサーユニットの有無</return>
        public bool IsGasMixerUnit
        {
            get
            {
                // Read only from the ICM block, whatever the machine type.
                if (source == null || source.OptionUnitsICM == null) return false;

                return source.OptionUnitsICM.IsGasMixerUnit;
            }
            set
            {
                // Ignored when there is no ICM block.
                if (source != null && source.OptionUnitsICM != null)
                    source.OptionUnitsICM.IsGasMixerUnit = value;
            }
        }

        /// <summary>
        /// IsPhaseLampUnit プロパティ
        /// </summary>
        /// <return>位相差ランプユニットの有無</return>
        public bool IsPhaseLampUnit
        {
            get
            {
                if (source == null || source.OptionUnitsICM == null) return false;

                // Read only from the ICM block; false without it.
                return source.OptionUnitsICM.IsPhaseLampUnit;
            }
            set
            {
                if (source != null && source.OptionUnitsICM != null)
                    source.OptionUnitsICM.IsPhaseLampUnit = value;
            }
        }

        /// <summary>
        /// IsBrightFieldLampUnit プロパティ
        /// </summary>
        /// <return>明視野ランプユニットの有無</return>
        public bool IsBrightFieldLampUnit
        {
            get
            {
                if (source == null || source.OptionUnitsICM == null) return false;

                // Read only from the ICM block; false without it.
                return source.OptionUnitsICM.IsBrightFieldLampUnit;
            }
            set
            {
                if (source != null && source.OptionUnitsICM != null)
                    source.OptionUnitsICM.IsBrightFieldLampUnit = value;
            }
        }

        /// <summary>
        /// IsCO2ControlUnit プロパティ
        /// </summary>
        /// <return>CO2制御ユニットの有無</return>
        public bool IsCO2ControlUnit
        {
            get
            {
                // Does not look at machineType. Any CV1000 block wins, and an ICM-only
                // configuration answers with its gas-mixer flag.
                if (source != null && source.OptionUnitsCV1000 != null)
                {
                    return source.OptionUnitsCV1000.IsCO2ControlUnit;
                }
                else if (source != null && source.OptionUnitsICM != null)
                {
                    return source.OptionUnitsICM.IsGasMixerUnit;
                }
                return false;
            }
            set
            {
                // Written to the block the getter reads.
                if (source != null && source.OptionUnitsCV1000 != null)
                {
                    source.OptionUnitsCV1000.IsCO2ControlUnit = value;
                }
                else if (source != null && source.OptionUnitsICM != null)
                {
                    // With only an ICM block this writes IsGasMixerUnit, so setting this property
                    // also changes what IsGasMixerUnit reports.
                    source.OptionUnitsICM.IsGasMixerUnit = value;
                }
            }
        }

        /// <summary>
        /// IsHumidityControlUnit プロパティ
        /// </summary>
        /// <return>湿度制御ユニット(加湿器への給水)の有無</return>
        public bool IsHumidityControlUnit
        {
            get
            {
                if (source == null || source.OptionUnitsICM == null) return false;

                // Read only from the ICM block; false without it.
                return source.OptionUnitsICM.IsHumidityControlUnit;
            }
            set
            {
                if (source != null && source.OptionUnitsICM != null)
                    source.OptionUnitsICM.IsHumidityControlUnit = value;
            }
        }

        /// <summary>
        /// IsSCUnit プロパティ
        /// </summary>
        /// <return>ハンドリング装置(SS2000、回収側のインキュベータ)の有無</return>
        public bool IsSCUnit
        {
            // Depends only on the configuration's handling machine type, not on either option
            // block.
            get { return source != null && source.HandlingMachineType.IsSS2000(); }
        }

        /// <summary>
        /// IsEditableCO2Concentration プロパティ
        /// </summary>
        /// <return>CO2濃度変更可能の有無</return>
        public bool IsEditableCO2Concentration
        {
            // Read-only. Uses the same fallback as IsCO2ControlUnit, so on an ICM-only
            // configuration it equals IsGasMixerUnit.
            get
            {
                if (source != null && source.OptionUnitsCV1000 != null)
                {
                    return source.OptionUnitsCV1000.IsEditableCO2Concentration;
                }
                else if (source != null && source.OptionUnitsICM != null)
                {
                    return source.OptionUnitsICM.IsGasMixerUnit;
                }
                return false;
            }
        }

        /// <summary>
        /// IsPinholeDiskSelecterUnit プロパティ
        /// </summary>
        /// <return>ピンホールディスク切替ユニットの有無</return>
        public bool IsPinholeDiskSelecterUnit
        {
            get
            {
                // Read only from the CV1000 block; false without it.
                if (source == null || source.OptionUnitsCV1000 == null) return false;

                return source.OptionUnitsCV1000.IsPinholeDiskSelecterUnit;
            }
            set
            {
                if (source != null && source.OptionUnitsCV1000 != null)
                    source.OptionUnitsCV1000.IsPinholeDiskSelecterUnit = value;
            }
        }

        /// <summary>
        /// OfficialHousing プロパティ
        /// </summary>
        /// <return>正規ハウジングの有無</return>
        public bool OfficialHousing
        {
            get
            {
                // Unlike the other flags, a missing source or CV1000 block gives true.
                if (source == null || source.OptionUnitsCV1000 == null) return true;

                return source.OptionUnitsCV1000.OfficialHousing;
            }
            set
            {
                if (source != null && source.OptionUnitsCV1000 != null)
                    source.OptionUnitsCV1000.OfficialHousing = value;
            }
        }
        #endregion OptionUnit Properties
    }
}
