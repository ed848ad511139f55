/*
 * Satisfies both ITemperature and IStageIncubator without any hardware. Every getter returns a
 * fixed constant no matter which channel is asked for. Every setter, start, stop, save and load
 * call returns at once and changes nothing, so nothing written can be read back. The ICM manager
 * uses one instance for its stage incubator and another for its temperature control.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// The class holds no fields, so separate instances behave identically and share nothing.
    /// </summary>
    public class DeviceStub : ITemperature, IStageIncubator
    {
        public int GetDAMode()
        {
            // A fixed non-zero value, unlike most getters here, which return zero.
            return 2;
        }

        public int GetDACycleTime()
        {
            return 0;
        }

        /// <summary>
        /// Writes are discarded; the matching getter still returns 0 afterwards.
        /// </summary>
        public void SetDACycleTime(int cycleTime)
        {
        }

        public int GetDAControlOn(int ch)
        {
            return 0;
        }

        public void SetDAControlOn(int ch, int control)
        {
        }

        public int GetDASubControlOn(int ch)
        {
            return 0;
        }

        public void SetDASubControlOn(int ch, int control)
        {
        }

        public float GetDATargetTemperature(int ch)
        {
            return 0;
        }

        public void SetDATargetTemperature(int ch, float temperature)
        {
        }

        public int GetDARefTemperatureChannel(int ch)
        {
            // A fixed reference channel of 1 is returned for every ch, regardless of any earlier
            // SetDARefTemperatureChannel.
            return 1;
        }

        public void SetDARefTemperatureChannel(int ch, int refCh)
        {
        }

        public float GetDAParameterP(int ch)
        {
            return 0;
        }

        public void SetDAParameterP(int ch, float param)
        {
        }

        public float GetDAParameterI(int ch)
        {
            return 0;
        }

        public void SetDAParameterI(int ch, float param)
        {
        }

        public float GetDAParameterD(int ch)
        {
            return 0;
        }

        public void SetDAParameterD(int ch, float param)
        {
        }

        public float GetDAMaxVolt(int ch)
        {
            return 0;
        }

        public void SetDAMaxVolt(int ch, float volt)
        {
        }

        public int GetSSRCycleTime()
        {
            return 0;
        }

        public void SetSSRCycleTime(int cycleTime)
        {
        }

        public int GetSSRControlOn(int ch)
        {
            return 0;
        }

        public void SetSSRControlOn(int ch, int onoff)
        {
        }

        public float GetSSRTargetTemperature(int ch)
        {
            return 0;
        }

        public void SetSSRTargetTemperature(int ch, float temperature)
        {
        }

        public int GetSSRRefTemperatureChannel(int ch)
        {
            // A fixed reference channel of 13 is returned for every ch.
            return 13;
        }

        public void SetSSRRefTemperatureChannel(int ch, int refCh)
        {
        }

        public float GetSSRParameterP(int ch)
        {
            return 0;
        }

        public void SetSSRParameterP(int ch, float param)
        {
        }

        public float GetSSRParameterI(int ch)
        {
            return 0;
        }

        public void SetSSRParameterI(int ch, float param)
        {
        }

        public float GetSSRParameterD(int ch)
        {
            return 0;
        }

        public void SetSSRParameterD(int ch, float param)
        {
        }

        public float GetSSRMaxVolt(int ch)
        {
            return 0;
        }

        public void SetSSRMaxVolt(int ch, float volt)
        {
        }

        public float GetCurrentTemperature(int ch)
        {
            return 0;
        }

        /// <summary>
        /// The ref overload fills both outputs: the temperature becomes 0 and the sensor status
        /// NORMAL. Callers checking the status therefore never see a sensor fault from this class.
        /// </summary>
        public void GetCurrentTemperature(int ch, ref float temp, ref EThermoSensorStatus status)
        {
            temp = 0;
            status = EThermoSensorStatus.NORMAL;
        }

        public float GetAlarmTemperature(int ch)
        {
            return 0;
        }

        public void SetAlarmTemperature(int ch, float temperature)
        {
        }

        public float GetCurrentChamberTemperature()
        {
            return 0;
        }

        public float GetSettingChamberTemperature()
        {
            return 0;
        }

        public void SetChamberTemperature(float param)
        {
        }

        public void SetPT100R(int ch, float param)
        {
        }

        /// <summary>
        /// SaveMem and LoadMem do nothing, so nothing persists between calls.
        /// </summary>
        public void SaveMem()
        {
        }

        public void LoadMem()
        {
        }

        public float GetAlarmLowTemperature(int ch)
        {
            return 0;
        }

        public void SetAlarmLowTemperature(int ch, float temperature)
        {
        }

        public void LoadInitEx1()
        {
        }

        public void SetLensHeaterTemperature(float param)
        {
        }

        public void StartTemperatureControl()
        {
        }

        public void StopTemperatureControl()
        {
        }

        /// <summary>
        /// Both PID setters ignore all their arguments, including the SSR cycle time ct.
        /// </summary>
        public void SetDaPID(EDaCtrlChNum heaterCh, float p, float i, float d)
        {
        }
        public void SetSsrPID(ESsCtrlChNum heaterCh, float p, float i, float d, int ct)
        {
        }

        public int GetCo2CycleTime()
        {
            return 0;
        }

        public void SetCo2CycleTime(int cycleTime)
        {
        }

        public int GetCo2ControlOn()
        {
            return 0;
        }

        public void SetCo2ControlOn(int control)
        {
        }

        public float GetCo2Target()
        {
            return 0;
        }

        public void SetCo2Target(float co2)
        {
        }

        public float GetCo2ParameterP()
        {
            return 0;
        }

        public void SetCo2ParameterP(float param)
        {
        }

        public float GetCo2ParameterI()
        {
            return 0;
        }

        public void SetCo2ParameterI(float param)
        {
        }

        public float GetCo2ParameterD()
        {
            return 0;
        }

        public void SetCo2ParameterD(float param)
        {
        }

        public int GetMFCTarget()
        {
            return 0;
        }

        public void SetMFCTarget(int value)
        {
        }

        public int GetPumpOn()
        {
            return 0;
        }

        public void SetPumpOn(int pump)
        {
        }

        public float GetCurrentCo2()
        {
            return 0;
        }

        /// <summary>
        /// Returns 0 for every channel in the enum.
        /// </summary>
        public int GetDaData(EStageIncubatorDaCtrlChNum ch)
        {
            return 0;
        }

        public string GetVersion()
        {
            // A fixed version string, returned the same way on every call.
            return "1.00";
        }
    }
}
