/*
 * Reads temperatures and alarm limits from the temperature control board, and switches its DA and
 * SSR control loops on or off. A temperature reply carries a value and a status code, and
 * ToThermoSensorStatus maps the code onto EThermoSensorStatus. The single-argument overload
 * discards that status.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// 温度制御ボード(TC_* コマンド、DA と SSR の PID 制御)
    /// </summary>
    public class DeviceTemperatureControl : DeviceXXX, ITemperature
    {
        public DeviceTemperatureControl(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public float GetCurrentTemperature(int ch)
        {
            float temperature = 0;
            EThermoSensorStatus status = EThermoSensorStatus.NULL;
            // The status is read but discarded, so a faulty sensor still yields whatever
            // temperature the device reported.
            GetCurrentTemperature(ch, ref temperature, ref status);
            return temperature;
        }

        /// <summary>
        /// 機器は "温度,状態コード" を返す。
        /// </summary>
        public void GetCurrentTemperature(int ch, ref float temperature_degree, ref EThermoSensorStatus status)
        {
            var result = Query("TC_CURRTEMP", ch);
            temperature_degree = ParseFloat(result.Value(0));
            status = ToThermoSensorStatus(ParseInt(result.Value(1)));
        }

        public float GetAlarmLowTemperature(int ch)
        {
            return QueryFloat("TC_ALMLOWTEMP", ch);
        }

        public void SetDARefTemperatureChannel(int ch, int refCh)
        {
            Write("TC_DAREFTMCH", ch, refCh);
        }

        /// <summary>
        /// すべての DA と SSR の制御をオンにする。
        /// </summary>
        public void StartTemperatureControl()
        {
            SetControlOn(1);
        }

        /// <summary>
        /// すべての DA と SSR の制御をオフにする。
        /// </summary>
        public void StopTemperatureControl()
        {
            SetControlOn(0);
        }

        private void SetControlOn(int on)
        {
            // Writes one command per member of each enum, with all DA channels before any SSR
            // channel. The int loop variable unboxes each value, which works only for int-backed
            // enums.
            foreach (int ch in Enum.GetValues(typeof(EDaCtrlChNum)))
            {
                Write("TC_DACTRLON", ch, on);
            }
            foreach (int ch in Enum.GetValues(typeof(ESsCtrlChNum)))
            {
                Write("TC_SSCTRLON", ch, on);
            }
        }

        /// <summary>
        /// 温度センサーの状態コードを状態に直す(0 正常、1 未接続、2 緊急、3 故障、4 メモリ未実装、
        /// それ以外は不明)。
        /// </summary>
        public static EThermoSensorStatus ToThermoSensorStatus(int code)
        {
            // Codes outside 0..4 map to UnknownError. Inside that range the code is an offset from
            // NORMAL, so code 2 gives NORMAL + 2.
            if (code < 0 || code > 4)
            {
                return EThermoSensorStatus.UnknownError;
            }
            return (EThermoSensorStatus)(code + (int)EThermoSensorStatus.NORMAL);
        }
    }
}
