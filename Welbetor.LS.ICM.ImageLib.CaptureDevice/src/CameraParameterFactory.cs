/*
 * Builds CameraParameter objects for dummy, CameraLink, DCAM and Andor SDK3 cameras. The dummy and
 * CameraLink builders only fill fields from their arguments. The DCAM and Andor builders start the
 * vendor library, create one parameter per detected camera and then shut the library down. Setting
 * files for detected cameras sit under the system configuration folder at Camera\model\model.xml,
 * built with GetCameraDirectoryOfRelativePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.NativeDLLWrapper;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice
{
    /// <summary>
    /// カメラパラメータを作る
    /// </summary>
    public static class CameraParameterFactory
    {
        /// <summary>
        /// システムコンフィグレーションフォルダの DummyCamera.xml を設定ファイルにする、ダミーカメラのパラメータ
        /// </summary>
        public static CameraParameter CreateDummyCameraParameter()
        {
            // The file name comes from the enum name, giving DummyCamera.xml in the folder
            // returned by GetSystemConfiguration(true).
            return CreateDummyCameraParameter(FolderUtil.GetSystemConfiguration(true), CameraName.DummyCamera.ToString() + ".xml");
        }

        /// <summary>
        /// folder の fileName を設定ファイルにする、デバイスの無いグラバで取り込むダミーカメラのパラメータ
        /// </summary>
        public static CameraParameter CreateDummyCameraParameter(string folder, string fileName)
        {
            var param = new CameraParameter();
            param.Camera.Name = CameraName.DummyCamera;
            // Unlike the other builders, this sets a full path in CamIniFile rather than a folder
            // plus a relative path.
            param.Camera.CamIniFile = Path.Combine(folder, fileName);
            param.Grabber.Name = GrabberName.Nodevice;
            return param;
        }

        /// <summary>
        /// CameraLink(またはカメラ専用の接続)でつなぐカメラのパラメータ。
        /// カメラ設定ファイルは cameraDataFolder\cameraDirectory\機種名.xml、グラバ設定ファイルは grabberDataFolder\grabberFile
        /// (grabberFile が空なら設定ファイル無し)。
        /// </summary>
        public static CameraParameter CreateCameraLinkParameter(CameraName cameraName, CameraParameter.ECameraGainType gainType,
            string cameraDataFolder, string cameraDirectory, GrabberName grabberName, DeviceInterfaceType interfaceType,
            DeviceInterfaceName interfaceName, int deviceId, int channel, string serialPortName,
            string grabberDataFolder, string grabberFile, ImageRotation rotation)
        {
            var param = new CameraParameter();
            param.Camera.Name = cameraName;
            param.Camera.GainType = gainType;
            param.Camera.DataForlder = cameraDataFolder;
            // The relative path is cameraDirectory joined with the model name and .xml, and it is
            // resolved against DataForlder.
            param.Camera.CamIniFileRelativePath = Path.Combine(cameraDirectory, cameraName.ToString() + ".xml");
            param.Grabber.Name = grabberName;
            param.Grabber.DeviceInterfaceType = interfaceType;
            param.Grabber.DeviceInterfaceName = interfaceName;
            param.Grabber.CameraLink.DeviceID = deviceId;
            param.Grabber.CameraLink.Channel = channel;
            param.Grabber.CameraLink.SerialPortName = serialPortName;
            param.Grabber.CameraLink.DataForlder = grabberDataFolder;
            // A null or empty grabberFile leaves the grabber file list untouched.
            if (!string.IsNullOrEmpty(grabberFile))
            {
                param.Grabber.CameraLink.IniFileRelativePathList.Add(grabberFile);
            }
            param.ImageRotation = rotation;
            return param;
        }

        /// <summary>
        /// DCAM で見つかったカメラのパラメータ(DCAM が使えない・カメラが無い時は空)。カメラ設定ファイルは
        /// システムコンフィグレーションフォルダの Camera\機種名\機種名.xml。
        /// 機種は DCAM の機種名から決める(分からない時は ORCA-Flash4.0 V2)。
        /// </summary>
        /// <param name="isIPC">DCAM を FrameGrabber.exe のプロセスで動かす</param>
        public static List<CameraParameter> GetDcamCameraParameter(bool isIPC)
        {
            var list = new List<CameraParameter>();
            try
            {
                int count = 0;
                // Init reports the camera count. A false return ends the search with an empty list
                // and no uninit call.
                if (!DcamWrapper.Init(ref count, isIPC))
                {
                    return list;
                }
                for (int i = 0; i < count; i++)
                {
                    var param = new CameraParameter();
                    param.Grabber.Name = GrabberName.DCamSDK4GrabberTB;
                    param.Grabber.DeviceInterfaceType = DeviceInterfaceType.DCAM;
                    // Model information is requested with "," as separator. It is kept on the
                    // parameter and used for the model check below.
                    param.Grabber.Dcam.information = DcamWrapper.GetModelInfo(i, ",");
                    param.Grabber.Dcam.IsIPC = isIPC;
                    // A model string containing "C14440" selects ORCA_Fusion; any other string
                    // selects ORCA_Flash4V2.
                    param.Camera.Name = param.Grabber.Dcam.information.Contains("C14440") ? CameraName.ORCA_Fusion : CameraName.ORCA_Flash4V2;
                    param.Camera.DataForlder = FolderUtil.GetSystemConfiguration(true);
                    // For example, ORCA_Fusion gives Camera\ORCA_Fusion\ORCA_Fusion.xml relative
                    // to the system configuration folder.
                    param.Camera.CamIniFileRelativePath = Path.Combine(GetCameraDirectoryOfRelativePath(param.Camera.Name), param.Camera.Name + ".xml");
                    list.Add(param);
                }
                // Reached only after a successful Init and a loop that threw no exception.
                DcamSdk.DcamUninit();
            }
            catch (Exception)
            {
                // DCAM-API(または FrameGrabber.exe)が無い
            }
            // After an exception, the list holds the parameters added before it.
            return list;
        }

        /// <summary>
        /// Andor SDK3 で見つかったカメラのパラメータ(SDK が使えない・カメラが無い時は空)。番号は CameraLink.DeviceID に持つ。
        /// カメラ設定ファイルは DCAM と同じ場所。
        /// </summary>
        public static List<CameraParameter> GetAndorSDK3CameraParameter()
        {
            var list = new List<CameraParameter>();
            try
            {
                var core = new AtCoreService();
                // A failed library start gives an empty list, and FinaliseLibrary is not called.
                if (core.InitialiseLibrary() != AtCoreLib.AT_SUCCESS)
                {
                    return list;
                }
                // If DeviceCount cannot be read, the list stays empty but the library is still
                // finalised.
                if (core.GetInt(AtCoreLib.AT_HANDLE_SYSTEM, "DeviceCount", out long count) == AtCoreLib.AT_SUCCESS)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var param = new CameraParameter();
                        // Every detected camera is treated as Zyla_5_5, and the loop index i
                        // identifies it.
                        param.Camera.Name = CameraName.Zyla_5_5;
                        param.Camera.DataForlder = FolderUtil.GetSystemConfiguration(true);
                        param.Camera.CamIniFileRelativePath = Path.Combine(GetCameraDirectoryOfRelativePath(param.Camera.Name), param.Camera.Name + ".xml");
                        param.Grabber.Name = GrabberName.AndorSDK3Grabber;
                        param.Grabber.DeviceInterfaceType = DeviceInterfaceType.Andor;
                        param.Grabber.CameraLink.DeviceID = i;
                        list.Add(param);
                    }
                }
                core.FinaliseLibrary();
            }
            catch (DllNotFoundException)
            {
                // atcore が無い
            }
            // Only a missing native library is absorbed; other exceptions propagate to the caller.
            return list;
        }

        /// <summary>
        /// システムコンフィグレーションフォルダから見たカメラ設定ファイルのフォルダ(Camera\機種名)
        /// </summary>
        public static string GetCameraDirectoryOfRelativePath(CameraName cameraName)
        {
            // For example, ORCA_Flash4V2 gives Camera\ORCA_Flash4V2, joined with the platform's
            // path separator.
            return Path.Combine("Camera", cameraName.ToString());
        }

        /// <summary>
        /// システムコンフィグレーションフォルダから見たグラバ設定ファイルのパス(FrameGrabber\グラバ名\fileName)
        /// </summary>
        public static string GetFrameGrabberDirectoryOfRelativePath(GrabberName grabberName, string fileName)
        {
            // The file name is included, so the result is a file path, not a directory.
            return Path.Combine("FrameGrabber", grabberName.ToString(), fileName);
        }
    }
}
