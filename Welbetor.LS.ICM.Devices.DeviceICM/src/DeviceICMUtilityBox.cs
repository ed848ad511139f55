using Welbetor.LS.ICM.Devices.DeviceCV1k;
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のユーティリティボックス(UB_* コマンド)。試料扉のロックもここで行う。
    /// </summary>
    public class DeviceICMUtilityBox : DeviceXXX, IUtilityBox
    {
        public DeviceICMUtilityBox(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public string GetVersion()
        {
            return QueryString("UB_VER", 1);
        }

        /// <summary>
        /// 機器は "温度,状態コード" を返す。
        /// </summary>
        public void GetCurrentTemperature(out float temperature_degree, out EThermoSensorStatus status)
        {
            var result = Query("UB_CURRTEMP", 1);
            temperature_degree = ParseFloat(result.Value(0));
            status = DeviceTemperatureControl.ToThermoSensorStatus(ParseInt(result.Value(1)));
        }

        public bool GetIsDoorLocked()
        {
            return QueryInt("UB_DOORLOCK", 1) == 1;
        }

        public void SetIsDoorLocked(bool isLocked)
        {
            Write("UB_DOORLOCK", 1, isLocked ? 1 : 0);
        }

        /// <summary>
        /// The box's fan status command is not among the commands this program knows, so the
        /// status cannot be read.
        /// </summary>
        public bool GetFanErrorStatus(EUBCoolingFanChNum ch)
        {
            throw new NotSupportedException("The utility box's fan status command is not known.");
        }
    }
}
