using Welbetor.LS.ICM.Devices.DeviceCV1k;
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の温度制御ボード(TC_* コマンド、SSR の PID 制御)
    /// </summary>
    public class DeviceICMTemperatureControl : DeviceXXX, ITemperature2
    {
        public DeviceICMTemperatureControl(RemoteDeviceSerial remote) : base(remote)
        {
        }

        /// <summary>
        /// ch is sent as the raw command channel number, which is also how EICMSsCtrlChNum values
        /// are meant. controlOn is written as given, with no check of its range.
        /// </summary>
        public void SetSSRControlOn(int ch, int controlOn)
        {
            Write("TC_SSRCTRLON", ch, controlOn);
        }

        public int GetSSRControlOn(int ch)
        {
            return QueryInt("TC_SSRCTRLON", ch);
        }

        public void SetSSRTargetTemperature(int ch, float targetTemperature_degree)
        {
            Write("TC_SSRTRGTTEMP", ch, targetTemperature_degree);
        }

        public float GetSSRTargetTemperature(int ch)
        {
            return QueryFloat("TC_SSRTRGTTEMP", ch);
        }

        /// <summary>
        /// 機器は "温度,状態コード" を返す。
        /// </summary>
        public void GetCurrentTemperature(int ch, out float current, out EThermoSensorStatus status)
        {
            // Example: a reply holding 37.0 and code 0 gives current 37.0 and whatever status
            // ToThermoSensorStatus maps 0 to. The values are read by position, so their order in
            // the reply matters.
            var result = Query("TC_CURRTEMP", ch);
            current = ParseFloat(result.Value(0));
            status = DeviceTemperatureControl.ToThermoSensorStatus(ParseInt(result.Value(1)));
        }

        public int GetSSRRefTemperatureChannel(int ch)
        {
            return QueryInt("TC_SSRREFTMCH", ch);
        }

        public float GetSSRParameterP(int ch)
        {
            return QueryFloat("TC_SSRPARAMP", ch);
        }

        public float GetSSRParameterI(int ch)
        {
            return QueryFloat("TC_SSRPARAMI", ch);
        }

        public float GetSSRParameterD(int ch)
        {
            return QueryFloat("TC_SSRPARAMD", ch);
        }

        public void SetSSRParameterP(int ch, float param)
        {
            Write("TC_SSRPARAMP", ch, param);
        }

        public void SetSSRParameterI(int ch, float param)
        {
            Write("TC_SSRPARAMI", ch, param);
        }

        public void SetSSRParameterD(int ch, float param)
        {
            Write("TC_SSRPARAMD", ch, param);
        }

        public float GetSSRTTCOEFA(int ch)
        {
            return QueryFloat("TC_SSRTTCOEFA", ch);
        }

        public float GetSSRTTCOEFB(int ch)
        {
            return QueryFloat("TC_SSRTTCOEFB", ch);
        }

        /// <summary>
        /// SSRTTCOEF A and B are also separate commands, so updating both takes two writes.
        /// </summary>
        public void SetSSRTTCOEFA(int ch, float coef)
        {
            Write("TC_SSRTTCOEFA", ch, coef);
        }

        public void SetSSRTTCOEFB(int ch, float coef)
        {
            Write("TC_SSRTTCOEFB", ch, coef);
        }

        public float GetAlarmTemperature(int ch)
        {
            return QueryFloat("TC_ALMTEMP", ch);
        }

        public void SetAlarmTemperature(int ch, float temperature_degree)
        {
            Write("TC_ALMTEMP", ch, temperature_degree);
        }

        public float GetAlarmLowTemperature(int ch)
        {
            return QueryFloat("TC_ALMLOWTEMP", ch);
        }

        /// <summary>
        /// This offset has no channel argument and applies to the board as a whole, always on
        /// channel 1.
        /// </summary>
        public float GetOffsetTemp_degree()
        {
            return QueryFloat("TC_OFFSETTEMP", 1);
        }

        public void SetOffsetTemp_degree(float offset_degree)
        {
            Write("TC_OFFSETTEMP", 1, offset_degree);
        }

        public float GetINTSTDR()
        {
            return QueryFloat("TC_INTSTDR", 1);
        }

        public void SetRPROOF(float resistance)
        {
            Write("TC_RPROOF", 1, resistance);
        }

        /// <summary>
        /// The board's fan status command is not among the commands this program knows, so the
        /// status cannot be read.
        /// </summary>
        public bool GetFanErrorStatus(ETCCoolingFanChNum ch)
        {
            // The member is required by ITemperature2, but every call throws NotSupportedException
            // whatever channel is passed. Callers that loop over fan channels must catch it or
            // skip this board.
            throw new NotSupportedException("The temperature control board's fan status command is not known.");
        }
    }
}
