using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.CaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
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

        /// <summary>チャネルにカメラを割り当てた後に、その撮像プロトコルを通知する</summary>
        public event Action<ImagingProtocol> AssignedCameraToChannel = protocol => { };

        /// <summary>
        /// 各チャネルのカメラキーに合うカメラの接続先(無ければ先頭の接続先)のカメラを割り当てる
        /// </summary>
        public void AssignCameraToEachChannel()
        {
            ImagingProtocol protocol = GetCurrentMeasurementSettingDelig?.Invoke();
            if (protocol == null)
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

        private List<CameraParameter> cameraParameterList = new List<CameraParameter>();

        /// <summary>カメラのライブラリを終了した(再開するまで true)</summary>
        public bool IsAborted { get; set; }

        /// <summary>
        /// 今の装置構成のカメラ接続先のパラメータを読み込む(useDummyCamera ならダミーカメラ1台)
        /// </summary>
        public void LoadCameraParameterList(bool useDummyCamera)
        {
            var ports = AppModel.CurrentInstance?.EquipmentProvider?.Config?.CameraPortInfos;
            this.cameraParameterList = useDummyCamera
                ? new List<CameraParameter> { CameraParameterFactory.CreateDummyCameraParameter() }
                : ports?.Select(port => port.CameraParameter).ToList() ?? new List<CameraParameter>();
            this.IsAborted = false;
        }

        /// <summary>
        /// 読み込んだカメラのパラメータ
        /// </summary>
        public List<CameraParameter> GetCameraList()
        {
            return this.cameraParameterList;
        }

        /// <summary>
        /// カメラを開く(開けなければ作り直して retryCount 回まで試し、最後の失敗を投げる)
        /// </summary>
        public CameraAccessor GetCameraWithRetry(CameraParameter param, int retryCount)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return i == 0 ? CameraProvider.Instace.GetCamera(param) : CameraProvider.Instace.ResetCamera(param);
                }
                catch (Exception) when (i < retryCount)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// 開いたカメラをすべて閉じる
        /// </summary>
        public void CloseAllCamera()
        {
            CameraProvider.Instace.CloseAllCamera();
        }

        /// <summary>
        /// カメラのライブラリを終了する(isDispose なら、FrameGrabber.exe を含めて後始末する)
        /// </summary>
        public void AbortDeviceInterface(bool isDispose)
        {
            this.IsAborted = true;
            if (isDispose)
            {
                CameraProvider.Instace.Dispose();
            }
            else
            {
                CameraProvider.Instace.AbortDeviceInterface();
            }
        }

        /// <summary>
        /// 接続先のカメラを開けるか(開いたカメラはそのまま使える)
        /// </summary>
        public bool CameraHasConnected(CameraPortInformation port)
        {
            try
            {
                return CameraProvider.Instace.GetCamera(port.CameraParameter) != null;
            }
            catch (Exception)
            {
                return false;
            }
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
