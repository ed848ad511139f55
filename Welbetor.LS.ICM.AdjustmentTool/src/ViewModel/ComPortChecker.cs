/*
 * Checks whether a serial device answers. It returns false when no device is set. Otherwise it
 * reopens a closed port and runs the caller's TryCommunication, treating any exception from either
 * step as not connected.
 */
using System;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// ポートがつながっているかを、開いて(閉じていれば開き直して)通信してみて確かめる
    /// </summary>
    public class ComPortChecker
    {
        /// <summary>確かめるポート</summary>
        public RemoteDeviceSerial SerialDevice { get; set; }

        /// <summary>試しの通信(例外ならつながっていない)</summary>
        public Action TryCommunication { get; set; }

        /// <summary>
        /// ポートを開いて試しの通信をする。ポートが無い、開けない、通信できない時は false。
        /// </summary>
        public bool CheckConnection()
        {
            if (this.SerialDevice == null)
            {
                return false;
            }
            try
            {
                if (!this.SerialDevice.IsOpened)
                {
                    this.SerialDevice.ReOpen();
                }
                // When TryCommunication is unset, an open port alone counts as connected.
                this.TryCommunication?.Invoke();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
