/*
 * Reads the CO2, O2 and temperature values as floats, each with one CB_* query on channel 1. This
 * class has no write commands, so from here the board can only be read.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の環境検査用チェッカーボード(CB_* コマンド)
    /// </summary>
    public class DeviceICMChakerBoard : DeviceXXX, IChakerBoard
    {
        public DeviceICMChakerBoard(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public float GetCO2()
        {
            return QueryFloat("CB_CO2", 1);
        }

        public float GetO2()
        {
            return QueryFloat("CB_O2", 1);
        }

        public float GetTemperature()
        {
            return QueryFloat("CB_TEMP", 1);
        }
    }
}
