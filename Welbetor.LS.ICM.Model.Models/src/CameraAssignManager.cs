/*
 * Links the channels of an imaging protocol to cameras opened through CameraProvider, using one
 * process-wide instance in Current. Channel assignment matches each channel's camera key against
 * the equipment configuration's camera ports, falls back to the first port, and opens the camera
 * from that port's parameter; if there are no ports the channel gets null. The current protocol
 * comes from GetCurrentMeasurementSettingDelig, so methods that rely on it do nothing until it is
 * set. AbortDeviceInterface sets IsAborted and LoadCameraParameterList clears it, and only the
 * parameterless AssignCameraToEachChannel checks it. The class also loads camera parameter lists,
 * opens cameras with retries, and writes dummy camera parameter files.
 */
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

        /// <summary>カメラのデバイスインターフェースを止めたか(止めている間は割り当てない)</summary>
        public bool IsAborted { get; set; }

        /// <summary>チャネルにカメラを割り当てた後に、その撮像プロトコルを通知する</summary>
        public event Action<ImagingProtocol> AssignedCameraToChannel = protocol => { };

        /// <summary>
        /// 各チャネルのカメラキーに合うカメラの接続先(無ければ先頭の接続先)のカメラを割り当てる
        /// </summary>
        public void AssignCameraToEachChannel()
        {
            // An unset delegate, a null protocol or an aborted interface all return early without
            // raising AssignedCameraToChannel.
            ImagingProtocol protocol = GetCurrentMeasurementSettingDelig?.Invoke();
            if (protocol == null || this.IsAborted)
            {
                return;
            }
            var ports = AppModel.CurrentInstance.EquipmentProvider.Config.CameraPortInfos;
            foreach (Channel ch in protocol.ChannelList)
            {
                // A port with the channel's key is preferred; otherwise the first port is used,
                // and an empty port list leaves the channel with no camera.
                CameraPortInformation port = ports.FirstOrDefault(p => p.CameraParameterKey == ch.CameraSetting.Key) ?? ports.FirstOrDefault();
                ch.CameraSetting.Camera = port == null ? null : CameraProvider.Instace.GetCamera(port.CameraParameter);
            }
            // Raised once after all channels are handled; the event starts with an empty handler,
            // so raising it needs no null check.
            AssignedCameraToChannel(protocol);
        }

        /// <summary>
        /// LoadCameraParameterList replaces this list as a whole, and GetCameraList returns the
        /// same list object from the last load.
        /// </summary>
        private List<CameraParameter> cameraParameterList = new List<CameraParameter>();

        /// <summary>ダミーカメラを使うか(引数のない LoadCameraParameterList が読む)</summary>
        public bool UseDummyCamera { get; set; }

        /// <summary>
        /// 今の装置構成のカメラ接続先のパラメータを UseDummyCamera に従って読み込む
        /// </summary>
        public void LoadCameraParameterList()
        {
            LoadCameraParameterList(UseDummyCamera);
        }

        /// <summary>
        /// 今の装置構成のカメラ接続先のパラメータを読み込む(useDummyCamera ならダミーカメラ1台)
        /// </summary>
        public void LoadCameraParameterList(bool useDummyCamera)
        {
            // Null-conditional access means a missing app model, provider or configuration gives
            // an empty list instead of throwing (when dummy cameras are not used).
            var ports = AppModel.CurrentInstance?.EquipmentProvider?.Config?.CameraPortInfos;
            this.cameraParameterList = useDummyCamera
                ? new List<CameraParameter> { CameraParameterFactory.CreateDummyCameraParameter() }
                : ports?.Select(port => port.CameraParameter).ToList() ?? new List<CameraParameter>();
            // Clearing the flag lets the parameterless assignment work again after
            // AbortDeviceInterface.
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
            // The first attempt opens the camera and later attempts reset it; the filter stops
            // catching once i reaches retryCount, so there are retryCount + 1 attempts with 500 ms
            // waits between them. Example: retryCount 2 gives GetCamera, ResetCamera, ResetCamera,
            // and the third failure is thrown.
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
            // The flag is set before the provider call, so it stays set even if that call throws.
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
                // Any exception while opening counts as not connected, as does a null result.
                return CameraProvider.Instace.GetCamera(port.CameraParameter) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 渡したチャネル(null なら今の撮像プロトコルのチャネル)に、そのカメラキーのカメラを割り当てる
        /// </summary>
        public void AssignCameraToEachChannel(IEnumerable<Channel> channels)
        {
            // Only the null case goes through the parameterless overload, which checks IsAborted
            // and raises AssignedCameraToChannel; an explicit channel list does neither.
            if (channels == null)
            {
                AssignCameraToEachChannel();
                return;
            }
            var ports = AppModel.CurrentInstance.EquipmentProvider.Config.CameraPortInfos;
            foreach (Channel ch in channels)
            {
                CameraPortInformation port = ports.FirstOrDefault(p => p.CameraParameterKey == ch.CameraSetting.Key) ?? ports.FirstOrDefault();
                ch.CameraSetting.Camera = port == null ? null : CameraProvider.Instace.GetCamera(port.CameraParameter);
            }
        }

        /// <summary>
        /// 今の撮像プロトコルの各チャネルのカメラを閉じて、チャネルをカメラの無い状態にする
        /// (次の割り当てで開き直す)
        /// </summary>
        public void CloseCameraInEachChannel()
        {
            ImagingProtocol protocol = GetCurrentMeasurementSettingDelig?.Invoke();
            if (protocol == null)
            {
                return;
            }
            foreach (Channel ch in protocol.ChannelList)
            {
                // The camera is closed if there is one and the reference is then cleared, so the
                // next assignment opens it again through the provider.
                ch.CameraSetting.Camera?.IFunction.Close();
                ch.CameraSetting.Camera = null;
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
                // Only the reference is dropped; the camera itself stays open.
                ch.CameraSetting.Camera = null;
            }
        }

        /// <summary>
        /// 撮像プロトコル(null なら今の撮像プロトコル)のチャネルのうち、カメラキーがこの装置のどの接続先のものでも
        /// ないチャネルに、装置の先頭の接続先のキーを入れる(他の装置のプロトコルを読んだとき、起動したとき)
        /// </summary>
        public void SetEquipmentFirstKeyToChannelCameraKey(ImagingProtocol protocol = null)
        {
            // An explicit protocol wins over the current one; when there are no ports, no key is
            // changed.
            protocol = protocol ?? GetCurrentMeasurementSettingDelig?.Invoke();
            var ports = AppModel.CurrentInstance.EquipmentProvider.Config.CameraPortInfos;
            if (protocol == null || ports.Count == 0)
            {
                return;
            }
            foreach (Channel ch in protocol.ChannelList)
            {
                if (!ports.Any(p => p.CameraParameterKey == ch.CameraSetting.Key))
                {
                    // Example: a channel whose key matches no port here gets the key of the first
                    // port.
                    ch.CameraSetting.Key = ports[0].CameraParameterKey;
                }
            }
        }

        /// <summary>
        /// folder に fileName のダミーカメラの設定ファイルを baseParameter で書き、そのカメラのパラメータと、ポート
        /// portNumber につながったダミーカメラの接続情報を返す(カメラのつながっていない画像、例えばタイル画像の
        /// 測定データに付けるカメラ)。
        /// </summary>
        public static void WriteDummyCameraParameter(string folder, string fileName, CameraBaseParameter baseParameter, int portNumber,
            ref CameraParameter cameraParameter, ref CameraConnectionInfo connectionInfo)
        {
            // Both ref arguments are overwritten; baseParameter is saved to the dummy camera's ini
            // file path, and portNumber 3 gives the port name Port3.
            cameraParameter = CameraParameterFactory.CreateDummyCameraParameter(folder, fileName);
            baseParameter.Save(cameraParameter.Camera.CamIniFile);
            connectionInfo = new CameraConnectionInfo
            {
                Port = "Port" + portNumber,
                ProductName = cameraParameter.Camera.Name.ToString(),
                IsNoConnection = false,
            };
        }

        /// <summary>
        /// 撮像プロトコルのチャネルのカメラキーのうち、この装置のどの接続先のものでもないキー(重複なし)
        /// </summary>
        public IEnumerable<string> GetCanNotAssignedCamKeys(ImagingProtocol protocol)
        {
            var ports = AppModel.CurrentInstance.EquipmentProvider.Config.CameraPortInfos;
            // ToList evaluates the keys at once, so later port changes do not alter the returned
            // result.
            return protocol.ChannelList.Select(ch => ch.CameraSetting.Key)
                .Where(key => !ports.Any(p => p.CameraParameterKey == key)).Distinct().ToList();
        }
    }
}
