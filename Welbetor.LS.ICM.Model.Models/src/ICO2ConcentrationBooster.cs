/*
 * Contract for a CO2 concentration booster. StartBoost takes a target percentage and a gas flow in
 * ml/min, and StopBoost ends the boost. Status reports the last state that UpdateStatus obtained.
 * The booster also carries a settable stage incubator and boost parameter.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Model.Models
{
    public interface ICO2ConcentrationBooster {

        bool IsEnabled { get; }

        bool IsSteady { get; }

        bool IsBoostRunning { get; }

        void StartBoost(float concentration_percent, int gasflow_mlPerMin);

        /// <summary>
        /// ブースト停止
        /// </summary>
        void StopBoost();

        /// <summary>
        /// 状態
        /// </summary>
        EStatusOfCo2Booster Status { get; }

        /// <summary>
        /// 状態の更新　UpdateStatus()によって取得した値を返す
        /// </summary>
        EStatusOfCo2Booster UpdateStatus();

        IStageIncubator IStageIncubator { get; set; }

        Co2ConcentrationBoostParameter Parameter { get; set; }

    }

}
