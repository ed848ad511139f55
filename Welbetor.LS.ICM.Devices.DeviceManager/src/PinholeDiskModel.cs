/*
 * Holds the current pinhole disk and its rotation speed. Each setter stores the value first and
 * then raises CurrentPinholeDiskChanged or PinholeDiskSpeedChanged, so a handler reading the
 * property sees the new value.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// ピンホールディスクの状態変化に伴うイベントを発生します
    /// </summary>
    public class PinholeDiskModel
    {
        /// <summary>
        /// ピンホールディスクが変更された時に発生するイベントハンドラです
        /// </summary>
        public event EventHandler CurrentPinholeDiskChanged = ((sender, arg) => { });
        /// <summary>
        /// Starts with a no-op handler, so raising it needs no null check even with no subscribers.
        /// </summary>
        public event EventHandler PinholeDiskSpeedChanged = ((sender, arg) => { });
        /// <summary>
        /// 現在のピンホールディスク
        /// </summary>
        private PinholeDisk currentPinholeDisk;
        private int speed_rpm;


        /// <summary>
        /// 現在のピンホールディスク
        /// </summary>
        public PinholeDisk CurrentPinholeDiskPosition
        {
            get
            {
                return currentPinholeDisk;
            }
            set
            {

                this.currentPinholeDisk = value;
                CurrentPinholeDiskChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ピンホールディスクの回転数
        /// </summary>
        public int Speed_rpm
        {
            get
            {
                return speed_rpm;
            }
            set
            {
                this.speed_rpm = value;

                // Fires on every set, including setting the same rpm again.
                PinholeDiskSpeedChanged(this, EventArgs.Empty);
            }
        }
    }
}
