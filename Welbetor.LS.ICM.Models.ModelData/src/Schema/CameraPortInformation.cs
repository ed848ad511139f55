/*
 * Describes where one camera is connected: its number, its camera and grabber parameters, and a
 * text key naming the camera. Two views are derived from that key: a key without the serial
 * number, and connection info that is parsed from the key until a value is assigned.
 */
using System;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// カメラの接続先(カメラ番号と、カメラ・グラバのパラメータ)
    /// </summary>
    [Serializable]
    public class CameraPortInformation
    {
        /// <summary> カメラ番号(CameraSetting.Number で指す) </summary>
        public int Number { get; set; }

        /// <summary> カメラとグラバのパラメータ </summary>
        public CameraParameter CameraParameter { get; set; } = new CameraParameter();

        /// <summary>
        /// カメラを指すキー("Port番号,撮像素子 画素数,機種名,シリアル番号," の形、CameraSetting.Key と同じ)
        /// </summary>
        public string CameraParameterKey { get; set; }

        /// <summary>
        /// シリアル番号を除いたキー(ポート、撮像素子、機種名)。同じ機種なら個体が替わっても一致する。
        /// </summary>
        public string SimpleCameraParameterKey
        {
            // Recomputed from CameraParameterKey on every read, so it follows any later change to
            // the key.
            get { return CameraSetting.GetSimpleKey(this.CameraParameterKey); }
        }

        private CameraConnectionInfo cameraConnectionInfo;

        /// <summary>
        /// 接続しているカメラの情報(設定されるまではカメラを指すキーから読む)
        /// </summary>
        public CameraConnectionInfo CameraConnectionInfo
        {
            // An assigned value wins; while the field is null the key is parsed again on every
            // read, so assigning null returns to parsing.
            get { return this.cameraConnectionInfo ?? CameraConnectionInfo.Parse(this.CameraParameterKey); }
            set { this.cameraConnectionInfo = value; }
        }
    }
}
