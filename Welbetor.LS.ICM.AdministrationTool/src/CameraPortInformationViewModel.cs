/*
 * Backs the settings screen for one camera port, holding the chosen camera, grabber, rotation and
 * flips as bindable properties. The constructor loads a CameraPortInformation through SetSource,
 * which fills the CameraSelectorViewModel list, hooks its selection callback and then copies the
 * source's values into the fields. Afterwards, picking a listed camera in the selector calls
 * UpdateCameraSetting, which reloads the fields from that camera. GetSource works in the other
 * direction: it parses the fields, builds a camera parameter on _source for the selected grabber
 * and then test-connects it. The two lists and RotList are rebuilt from enums or constants on
 * every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.ImageLib.CaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using CameraProviderItems = Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// CameraPortInformation設定画面のViewModel
    /// </summary>
    public class CameraPortInformationViewModel : AdminToolViewModelBase<CameraPortInformation>
    {
        /// <summary>
        /// Besides the port label, the port number controls IsUseSelect and is written to
        /// _source.Number when GetSource runs.
        /// </summary>
        int portNo;
        bool isUse;

        /// <summary>
        /// Camera and grabber are held as enum member names, so GetSource can turn them back with
        /// Enum.Parse; any text that is not a member name makes the parse throw, and the catch
        /// reports it.
        /// </summary>
        string selectedCamera;
        string selectedGrabber;
        /// <summary>
        /// Rotation is kept as text so it binds directly to the RotList entries, and GetSource
        /// converts it with int.Parse.
        /// </summary>
        string selectedRot;
        bool isFripHorizontal;
        bool isFripVertical;

        /// <summary>
        /// Created at declaration, so the constructor's call to SetSource can use it at once.
        /// </summary>
        CameraSelectorViewModel cameraSelectorViewModel = new CameraSelectorViewModel();

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CameraPortInformationViewModel(CameraPortInformation source, int portNo, bool use, List<CameraPortInformation> cameraList)
        {
            // Port number and Use flag are set first, then SetSource fills the remaining fields
            // from the source, raising a change notification for each.
            PortNo = portNo;
            IsUse = use;

            SetSource(source, cameraList);
        }

        /// <summary>
        /// カメラ選択用ViewModel
        /// </summary>
        public CameraSelectorViewModel CameraSelectorViewModel
        {
            get { return cameraSelectorViewModel; }
            set {
                cameraSelectorViewModel = value;
                RaisePropertyChanged("CameraSelectorViewModel");
            }
        }

        #endregion コンストラクタ

        #region プロパティ

        /// <summary>
        /// Port No.
        /// </summary>
        public int PortNo
        {
            get { return portNo; }
            set {
                portNo = value;
                this.RaisePropertyChanged("PortNo");
            }
        }

        /// <summary>
        /// 使用しているかどうか
        /// </summary>
        public bool IsUse
        {
            get { return isUse; }
            set {
                isUse = value;
                this.RaisePropertyChanged("IsUse");
            }
        }

        /// <summary>
        /// UseのチェックボックスのVisibility
        /// ポート1では使用するにチェックを入れられないようにするため
        /// </summary>
        public Visibility IsUseSelect
        {
            get
            {
                // Ports 1 and below hide the Use checkbox, so port 1 cannot be switched off here.
                return (this.PortNo <= 1) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Camera名
        /// </summary>
        public List<string> CameraList
        {
            // とりあえず規定値
            get
            {
                // Walks the CameraName names in enum order and skips the excluded ones; each read
                // returns a new list.
                var cameraList = new List<string>();
                var cameraNameList = Enum.GetNames(typeof(CameraProviderItems.CameraName));
                foreach (var cameraName in cameraNameList)
                {
                    // These camera names are never offered for selection.
                    if (cameraName == CameraProviderItems.CameraName.Undefined.ToString() 
                        || cameraName == CameraProviderItems.CameraName.ExternalCaptureSoftware.ToString() 
                        || cameraName == CameraProviderItems.CameraName.WrapUears.ToString() 
                        || cameraName == CameraProviderItems.CameraName.OPAL.ToString()
                        || cameraName == CameraProviderItems.CameraName.Neo5_5_CL.ToString()
                        || cameraName == CameraProviderItems.CameraName.Zyla5_5_CL.ToString())
                    {
                        continue;
                    }
                    cameraList.Add(cameraName);
                }
                return cameraList;
            }
        }

        /// <summary>
        /// Grabber名
        /// </summary>
        public List<string> GrabberList
        {
            get
            {
                // Same approach as CameraList: each read returns a new list of GrabberName names
                // without the excluded grabbers.
                var grabberList = new List<string>();
                var grabberNameList = Enum.GetNames(typeof(CameraProviderItems.GrabberName));
                foreach (var item in grabberNameList)
                {
                    // Dummy and LightSheetScope grabbers are never offered; the DummyFrameGrabber
                    // branch in GetSource is reached from this list through Nodevice.
                    if (item == CameraProviderItems.GrabberName.DummyFrameGrabber.ToString() || 
                        item == CameraProviderItems.GrabberName.LightSheetScope.ToString())
                    {
                        continue;
                    }
                    grabberList.Add(item);
                }
                return grabberList;
            }
        }

        /// <summary>
        /// 選択されているCamera名
        /// </summary>
        public string SelectedCamera
        {
            get { return selectedCamera; }
            set
            {
                selectedCamera = value;
                this.RaisePropertyChanged("SelectedCamera");
            }
        }

        /// <summary>
        /// 選択されているGrabber名
        /// </summary>
        public string SelectedGrabber
        {
            get { return selectedGrabber; }
            set
            {
                selectedGrabber = value;
                this.RaisePropertyChanged("SelectedGrabber");
            }
        }

        /// <summary>
        /// 回転角のリスト
        /// </summary>
        public string[] RotList
        {
            // とりあえず規定値
            get { return new string[] { "0", "90", "180", "270"}; }
        }

        /// <summary>
        /// 回転角
        /// </summary>
        public string SelectedRot
        {
            get { return selectedRot; }
            set
            {
                selectedRot = value;
                this.RaisePropertyChanged("SelectedRot");
            }
        }

        /// <summary>
        /// 水平反転
        /// </summary>
        public bool IsFripHorizontal
        {
            get { return isFripHorizontal; }
            set
            {
                isFripHorizontal = value;
                this.RaisePropertyChanged("IsFripHorizontal");
            }
        }

        /// <summary>
        /// 垂直反転
        /// </summary>
        public bool IsFripVertical
        {
            get { return isFripVertical; }
            set
            {
                isFripVertical = value;
                this.RaisePropertyChanged("IsFripVertical");
            }
        }

        /// <summary>
        /// カメラのオブジェクトを返す
        /// </summary>
        public override CameraPortInformation GetSource
        {
            // Builds the camera parameter from the selections and test-connects it. Any failure is
            // shown as an error and _source is still returned, possibly only partly updated.
            get
            {
                try
                {
                    // The rotation is built before the grabber branches so the Camera Link, DCAM
                    // and Andor paths can attach it; the dummy path does not use it.
                    var rotation = new ImageRotation();
                    // Throws on a null or non-numeric rotation; the catch below reports it.
                    rotation.Rotation = int.Parse(this.SelectedRot);
                    rotation.HorizontalFrip = IsFripHorizontal;
                    rotation.VerticalFrip = IsFripVertical;

                    // Enum.Parse is case-sensitive here and throws on a null selection; either
                    // failure ends in the catch below.
                    var cameraName = (CameraProviderItems.CameraName)Enum.Parse(typeof(CameraProviderItems.CameraName), this.SelectedCamera);
                    var grabberName = (CameraProviderItems.GrabberName)Enum.Parse(typeof(CameraProviderItems.GrabberName), this.SelectedGrabber);

                    int deviceId = 0; // DeviceIDは0に設定。各Grabberの設定を見て、0になる組み合わせだけ利用することにしたため

                    // The port number is also used as the Camera Link channel, so only ports 1 and
                    // 2 are valid for those grabbers.
                    _source.Number = PortNo;


                    // Example: on port 2 the channel is 2, so Clp1GrabberCOM gets COM4 and the DAT
                    // grabber, with deviceId 0, gets COM6.
                    var channel  = _source.Number;

                    // GetCameraLinkParameter writes _source.CameraParameter itself, so the out
                    // values are not needed and are discarded.
                    if (grabberName == GrabberName.Clp1GrabberCOM ||
                        grabberName == GrabberName.Clp1GrabberDATFullDuplex)
                    {
                        // Camera Link Cameraは、カメラ固有を使わず汎用設定を利用する方針へ
                        CameraProviderItems.DeviceInterfaceType _;
                        CameraProviderItems.DeviceInterfaceName __;
                        GetCameraLinkParameter(rotation, cameraName, grabberName, deviceId, channel, out _, out __);
                    }
                    else if (grabberName == GrabberName.DCamSDK4GrabberTB)
                    {
                        // DCAM and Andor ignore the chosen camera name and take the first device
                        // found; the rotation is applied on top.
                        var camList = CameraParameterFactory.GetDcamCameraParameter(true);
                        // An empty list throws; the camera name appears only in the message and
                        // plays no part in the lookup.
                        if (camList.Count != 0)
                        {
                            // 1台目を指定
                            _source.CameraParameter = camList.First();
                            _source.CameraParameter.ImageRotation = rotation;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("Can't found: DCAM Device:" + cameraName.ToString());
                        }
                    }
                    else if (grabberName == GrabberName.AndorSDK3Grabber || grabberName == GrabberName.Zyla_5_5)
                    {
                        // Same first-device rule as the DCAM branch, but the Andor lookup takes no
                        // argument.
                        var camList = CameraParameterFactory.GetAndorSDK3CameraParameter();
                        if (camList.Count != 0)
                        {
                            // 1台目を指定
                            _source.CameraParameter = camList.First();
                            _source.CameraParameter.ImageRotation = rotation;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("Can't found: Andor Device:" + cameraName.ToString());
                        }
                    }
                    else if (grabberName == GrabberName.DummyFrameGrabber || grabberName == GrabberName.Nodevice)
                    {
                        // 設定あとで確認
                        _source.CameraParameter = CameraParameterFactory.CreateDummyCameraParameter();
                    }
                    else
                    {
                        // Any grabber name that no branch above handles ends here, so adding a
                        // grabber to the list also needs a branch here.
                        throw new ArgumentOutOfRangeException("Invalid GrabberName: " + grabberName.ToString());
                    }

                    var cameraParameter = _source.CameraParameter;

                    // テスト接続
                    if (!CameraAssignManager.Current.CameraHasConnected(_source))
                    {
                        // The connection is tested only after _source holds the new parameter.
                        throw new InvalidOperationException("Can't conect to : " + _source.CameraParameterKey);
                    }
                }
                catch (Exception e)
                {
                    // Parse errors, missing devices, bad channels and failed connections all go to
                    // the same error display and are not rethrown.
                    App.ShowError("Camera Error", e);
                }
                return _source;
            }
        }

        /// <summary>
        /// Serial port follows channel: COM3 or COM4 for Clp1GrabberCOM; for the DAT grabber
        /// COM(5+2×deviceId) or COM(6+2×deviceId), so deviceId 0 gives COM5 or COM6. Any other
        /// channel throws.
        /// </summary>
        private void GetCameraLinkParameter(ImageRotation rotation, CameraProviderItems.CameraName cameraName, CameraProviderItems.GrabberName grabberName, int deviceId, int channel, out CameraProviderItems.DeviceInterfaceType deviceType, out CameraProviderItems.DeviceInterfaceName deviceName)
        {
            // Both Camera Link grabbers talk over a serial interface; only the device name, port
            // and file extension differ between them.
            deviceType = CameraProviderItems.DeviceInterfaceType.Serial;

            // Both start empty; every path that reaches the factory call below assigns them first,
            // and the other paths throw.
            var portName = "";
            var fileExt = "";

            if (grabberName == GrabberName.Clp1GrabberCOM)
            {
                // Clp1GrabberCOM uses the HAMAMATSU interface with an .ini settings file.
                deviceName = CameraProviderItems.DeviceInterfaceName.HAMAMATSU;

                if (channel == 1)
                {
                    portName = "COM3";
                }
                else if (channel == 2)
                {
                    portName = "COM4";
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Invalid ChannelNo: "+channel.ToString());
                }
                
                fileExt = ".ini";
            }
            else if (grabberName == GrabberName.Clp1GrabberDATFullDuplex)
            {
                // The DAT full-duplex grabber uses the BITRAN interface with a .dat settings file.
                deviceName = CameraProviderItems.DeviceInterfaceName.BITRAN;

                if (channel == 1)
                {
                    // The port number steps by two per device, so deviceId 1 would give COM7 for
                    // channel 1 and COM8 for channel 2.
                    portName = "COM" + (5 + 2 * deviceId).ToString();
                }
                else if (channel == 2)
                {
                    portName = "COM" + (6 + 2 * deviceId).ToString();
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Invalid ChannelNo: " + channel.ToString());
                }

                fileExt = ".dat";
            }
            else
            {
                // This value only goes into the exception message; the method throws right after.
                deviceName = CameraProviderItems.DeviceInterfaceName.SDK;
                throw new ArgumentOutOfRangeException("Invalid DeviceName: " + deviceName.ToString());
            }

            // The settings file for the grabber is the camera name plus ".ini" or ".dat",
            // depending on the grabber.
            var gainType = CameraParameter.ECameraGainType.SingleGainWithPublicGainCoeffcient;

            // 注意：Camera Link Cameraは、カメラ固有を使わず汎用設定を利用する方針へ
            _source.CameraParameter = CameraParameterFactory.CreateCameraLinkParameter(
                cameraName,
                gainType,
                FolderUtil.GetSystemConfiguration(true),
                CameraParameterFactory.GetCameraDirectoryOfRelativePath(cameraName),
                grabberName,
                deviceType,
                deviceName,
                deviceId,
                channel,
                portName,
                "",
                CameraParameterFactory.GetFrameGrabberDirectoryOfRelativePath(grabberName, cameraName.ToString() + fileExt),
                rotation);
        }

        /// <summary>
        /// Called by the constructor and open to callers that reload the port; the listed cameras
        /// are offered in the selector for choosing.
        /// </summary>
        public void SetSource(CameraPortInformation source, List<CameraPortInformation> cameraList)
        {
            // The selector rebuilds its list and chooses the matching entry or Manual while its
            // own callback is suppressed, so this call does not re-enter UpdateCameraSetting.
            CameraSelectorViewModel.SetSource(source, cameraList);
            // The callback is assigned after the selector's SetSource, so picking an item later
            // copies that camera's settings into the fields.
            CameraSelectorViewModel.UpdateCameraSettingAction = UpdateCameraSetting;
            SetSourceFromCamera(source);
        }

        /// <summary>
        /// Shared by the initial load and by selector picks; base.SetSource is given the object
        /// only after the fields have been copied from it.
        /// </summary>
        private void SetSourceFromCamera(CameraPortInformation source)
        {
            // Assumes CameraParameter, Camera, Grabber and ImageRotation are all non-null.
            this.SelectedCamera = source.CameraParameter.Camera.Name.ToString();
            this.SelectedGrabber = source.CameraParameter.Grabber.Name.ToString();
            this.SelectedRot = source.CameraParameter.ImageRotation.Rotation.ToString();
            this.IsFripHorizontal = source.CameraParameter.ImageRotation.HorizontalFrip;
            this.IsFripVertical = source.CameraParameter.ImageRotation.VerticalFrip;
            // When reached from UpdateCameraSetting, the object passed on is the listed camera's
            // own CameraPortInformation.
            base.SetSource(source);
        }

        #endregion プロパティ

        /// <summary>
        /// Receives the selector's item whenever its selection changes outside the selector's
        /// SetSource.
        /// </summary>
        public void UpdateCameraSetting(CameraSelectorItemViewModel selectModel)
        {
            // Picking Manual leaves the current field values as they are.
            if (!selectModel.IsManual)
            {
                // A listed camera replaces camera, grabber, rotation and both flips in one step,
                // and it also becomes the object given to base.SetSource.
                SetSourceFromCamera(selectModel.Camera);
            }
        }
    }
}
