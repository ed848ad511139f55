using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// One incubator's environment control as the protocol holds it: the controller it was last
    /// taken from (EnvironmentControlInfo) and the setting items copied from that controller.
    /// ImagingProtocolProvider.EnvironmentProtocol is the stage incubator's (the provider's own
    /// items), HandlingEnvironmentProtocol the handling unit's.
    /// </summary>
    public class EnvironmentProtocol
    {
        public virtual EnvironmentControlInfo EnvironmentControlInfo { get; set; } = new EnvironmentControlInfo();

        public virtual BoolSettingItemBase IsTemperatureControlEnabled { get; set; }

        public virtual NumericSettingItemBase<decimal> ChamberTemperature_degree { get; set; }

        public virtual BoolSettingItemBase IsCO2ControlEnabled { get; set; }

        public virtual BoolSettingItemBase IsFlowControlEnabled { get; set; }

        public virtual NumericSettingItemBase<decimal> CO2Concentration_percent { get; set; }

        public virtual NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin { get; set; }

        public virtual BoolSettingItemBase IsWaterSupplyEnabled { get; set; }

        /// <summary> 湿度制御(加湿器への給水)機能 </summary>
        public BoolSettingItemBase IsHumidityControlEnabled { get; set; } = new BoolSettingItemBase
        {
            Attribute = new ItemAttr { Caption = "Humidity Control" },
        };

        /// <summary>
        /// A protocol with copies of this one's items (its own objects, so copying a controller's
        /// items into one leaves the other as it was).
        /// </summary>
        public EnvironmentProtocol Copy()
        {
            return new EnvironmentProtocol
            {
                EnvironmentControlInfo = this.EnvironmentControlInfo,
                IsTemperatureControlEnabled = (BoolSettingItemBase)this.IsTemperatureControlEnabled.Clone(),
                ChamberTemperature_degree = (NumericSettingItemBase<decimal>)this.ChamberTemperature_degree.Clone(),
                IsCO2ControlEnabled = (BoolSettingItemBase)this.IsCO2ControlEnabled.Clone(),
                IsFlowControlEnabled = (BoolSettingItemBase)this.IsFlowControlEnabled.Clone(),
                CO2Concentration_percent = (NumericSettingItemBase<decimal>)this.CO2Concentration_percent.Clone(),
                CO2Gasflow_mlPerMin = (NumericSettingItemBase<decimal>)this.CO2Gasflow_mlPerMin.Clone(),
                IsWaterSupplyEnabled = (BoolSettingItemBase)this.IsWaterSupplyEnabled.Clone(),
                IsHumidityControlEnabled = (BoolSettingItemBase)this.IsHumidityControlEnabled.Clone(),
            };
        }
    }
}
