using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// ObjectiveLensMSRevolverを監視し、状態変化に伴うイベントを発生します
    /// </summary>
    public class MSRevolverModel
    {
        /// <summary>
        /// 対物レンズの変更を知らせるイベントハンドラです。
        /// </summary>
        public event EventHandler CurrentObjectiveLensChanged = ((sender, arg) => { });

        /// <summary>
        /// 現在の対物レンズ
        /// </summary>
        private ObjectiveLens currentObjectiveLens;

        /// <summary>
        /// 現在の対物レンズ
        /// </summary>
        public ObjectiveLens CurrentObjectiveLens
        {
            get
            {
                return currentObjectiveLens;
            }
            set
            {
                // Raised on every assignment, even when the lens is unchanged.
                this.currentObjectiveLens = value;
                // The Z positions are computed from the lens on the device.
                Model.Models.ZPositionMotorWrap.CurrentObjectiveLensDevice = value;
                CurrentObjectiveLensChanged(this, EventArgs.Empty);
            }
        }
    }
}
