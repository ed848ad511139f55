/*
 * Holds the Z position and pulse counters for the Z motor. Assigning CurrentZPosition stores the
 * value and then raises CurrentZPositionChanged, even when the value is unchanged or null. The
 * pulse properties are plain storage with no event.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// ZMotorModelを監視し、状態変化に伴うイベントを発生します
    /// </summary>
    public class ZMotorModel
    {
        /// <summary>
        /// Z軸が目標位置に到達した時に発生するイベントハンドラです
        /// </summary>
        public event EventHandler CurrentZPositionChanged = ((sender, arg) => { });

        /// <summary>
        /// 現在のZ軸位置
        /// </summary>
        private ZPosition? currentZPosition;

        /// <summary>
        /// 現在のZ軸位置
        /// </summary>
        public ZPosition? CurrentZPosition
        {
            get
            {
                return currentZPosition;
            }
            set
            {
                this.currentZPosition = value;
                // Handlers run synchronously inside the setter, before the assignment returns.
                CurrentZPositionChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Zパルス値
        /// </summary>
        private int current_Pulse = -1;
        /// <summary>
        /// Starts at -1 while OldX_Pulse starts at -2, so the two never start equal.
        /// </summary>
        public int Current_Pulse
        {
            get
            {
                return current_Pulse;
            }
            set
            {
                this.current_Pulse = value;
            }
        }

        /// <summary>
        /// 旧Zパルス値
        /// </summary>
        private int oldX_Pulse = -2;
        public int OldX_Pulse
        {
            get
            {
                return oldX_Pulse;
            }
            set
            {
                this.oldX_Pulse = value;
            }
        }
    }
}
