using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// システムが利用する環境制御への唯一のインターフェース
    /// </summary>
    public interface IEnvironmentController
    {
        /// <summary>
        /// 定期的な状態取得
        /// </summary>
        bool IsStatusCheckEnabled { get; set; }

        /// <summary>
        /// 設定を保存する
        /// </summary>
        void SaveSetting();

        /// <summary>
        /// 設定を保存する
        /// </summary>
        /// <param name="path">保存先</param>
        void SaveSetting(string path);

        /// <summary>
        /// 温度制御を設定する
        /// </summary>
        /// <param name="targetTemp_degree">設定温度</param>
        void SetTemperature(float targetTemp_degree);

        /// <summary>
        /// PIDコントローラへのインターフェース
        /// </summary>
        ITemperature2 TemperatureControllerDevice { get; set; }

        /// <summary>
        /// ユーティリティへのインターフェース
        /// </summary>
        IUtility UtilityDevice { get; set; }



        /// <summary>
        /// Plain values, unlike the setting items that the accessor exposes.
        /// </summary>
        bool IsTemperatureControlEnabled { get; set; }

        /// <summary>
        /// Target chamber temperature in degrees, held as decimal, while SetTemperature takes a
        /// float.
        /// </summary>
        decimal SettingChamberTemperature_degree { get; set; }

        bool IsCO2ControlEnabled { get; set; }

        /// <summary>
        /// Target CO2 concentration in percent.
        /// </summary>
        decimal SettingCO2Concentration_percent { get; set; }



        /// <summary>
        /// インキュベータ及びCO2インキュベータを開始する
        /// </summary>
        void RestartAll();

        /// <summary>
        /// インキュベータ及びCO2インキュベータを停止する
        /// </summary>
        void StopAll();


        /// <summary>
        /// カメラ視野内温度の推定値
        /// </summary>
        decimal CurrentSampleEstimationTemperature_degree { get; }

        /// <summary>
        /// 現在の情報
        /// </summary>
        EnvironmentControlInfo GetInfo();


        /// <summary>
        /// A second IUtility property besides UtilityDevice.
        /// </summary>
        IUtility DevUtil { get; set; }

        /// <summary>
        /// Returns the accessor for the Specified settings of this controller.
        /// </summary>
        IEnvironmentControlParameterAccessor GetAccessor();

        /// <summary>
        /// CQV の温調ヒーター、温度センサー、温調ボード(付いていなければ null)
        /// </summary>
        ITemperatureControlHeater TemperatureControlHeater { get; set; }

        ITemperatureControlSensor TemperatureContorolSensor { get; set; }

        ITemperatureControlBoard TemperatureControlBoard { get; set; }

        /// <summary>
        /// 設定できる CO2 濃度の範囲[%](プロトコルの設定項目の最小と最大)
        /// </summary>
        MinMax<double> ConcentrationMinMax { get; set; }

        /// <summary>
        /// 目標の CO2 濃度[%]を得るためにガスミキサーへ送る濃度(流量[ml/min]で変わる)
        /// </summary>
        double GetControlConcentration_pct(int gasflow_mlPerMin, double concentration_percent);

        /// <summary>
        /// 読んだ CO2 濃度[%]から推定するインキュベータ内の濃度(流量[ml/min]で変わる)
        /// </summary>
        double GetEstimateConcentration_pct(int gasflow_mlPerMin, double measured_percent);
    }
}
