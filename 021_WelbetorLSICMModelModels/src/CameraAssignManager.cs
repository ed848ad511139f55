using System;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.CaptureDevice;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 今の撮像プロトコルの各チャネルに、そのカメラキーのカメラを割り当てる。
    /// </summary>
    public class CameraAssignManager
    {
        /// <summary>プロセスで一つの管理</summary>
        public static CameraAssignManager Current { get; } = new CameraAssignManager();

        /// <summary>今の撮像プロトコルを返す(設定されるまでは割り当てを行わない)</summary>
        public Func<ImagingProtocol> GetCurrentMeasurementSettingDelig { get; set; }

        /// <summary>カメラのデバイスインターフェースを止めたか(止めている間は割り当てない)</summary>
        public bool IsAborted { get; set; }

        /// <summary>チャネルにカメラを割り当てた後に、その撮像プロトコルを通知する</summary>
        public event Action<ImagingProtocol> AssignedCameraToChannel = protocol => { };

        /// <summary>
        /// 各チャネルのカメラキーに合うカメラの接続先(無ければ先頭の接続先)のカメラを割り当てる
        /// </summary>
        public void AssignCameraToEachChannel()
        {
            ImagingProtocol protocol = GetCurrentMeasurementSettingDelig?.Invoke();
            if (protocol == null || this.IsAborted)
            {
                return;
            }
            var ports = AppModel.CurrentInstance.EquipmentProvider.Config.CameraPortInfos;
            foreach (Channel ch in protocol.ChannelList)
            {
                CameraPortInformation port = ports.FirstOrDefault(p => p.CameraParameterKey == ch.CameraSetting.Key) ?? ports.FirstOrDefault();
                ch.CameraSetting.Camera = port == null ? null : CameraProvider.Instace.GetCamera(port.CameraParameter);
            }
            AssignedCameraToChannel(protocol);
        }

        /// <summary>すべてのカメラを閉じる</summary>
        public void CloseAllCamera()
        {
            CameraProvider.Instace.CloseAllCamera();
        }

        /// <summary>
        /// カメラのデバイスインターフェース(SDK)を止める。isShutDown なら SDK も解放する(終了時)。
        /// </summary>
        public void AbortDeviceInterface(bool isShutDown)
        {
            if (isShutDown)
            {
                CameraProvider.Instace.Dispose();
            }
            else
            {
                CameraProvider.Instace.AbortDeviceInterface();
            }
            this.IsAborted = true;
        }

        /// <summary>
        /// 各チャネルをカメラの無い状態にする
        /// </summary>
        public void SetNotAssignedCameraToEachChannel()
        {
            ImagingProtocol protocol = GetCurrentMeasurementSettingDelig?.Invoke();
            if (protocol == null)
            {
                return;
            }
            foreach (Channel ch in protocol.ChannelList)
            {
                ch.CameraSetting.Camera = null;
            }
        }
    }
}
