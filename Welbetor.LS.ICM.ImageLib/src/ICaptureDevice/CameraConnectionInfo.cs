using System;
using System.Linq;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 接続しているカメラの情報(カメラを指すキー "Port番号,撮像素子 画素数,機種名,シリアル番号," の各項目)
    /// </summary>
    [Serializable]
    public class CameraConnectionInfo
    {
        /// <summary> 接続先のポート(例: "Port1") </summary>
        public string Port { get; set; }

        /// <summary> カメラの製品名(機種名) </summary>
        public string ProductName { get; set; }

        /// <summary> カメラのシリアル番号 </summary>
        public string SerialNo { get; set; }

        /// <summary> ポートにカメラがつながっていない(キーにポートのほかの項目が無い) </summary>
        public bool IsNoConnection { get; set; } = true;

        /// <summary>
        /// カメラを指すキーから読む。足りない項目は null、キーが null ならつながっていない接続先。
        /// </summary>
        public static CameraConnectionInfo Parse(string cameraKey)
        {
            string[] items = (cameraKey ?? string.Empty).Split(',');
            Func<int, string> item = i => i < items.Length && items[i].Trim().Length > 0 ? items[i].Trim() : null;
            return new CameraConnectionInfo
            {
                Port = item(0),
                ProductName = item(2),
                SerialNo = item(3),
                IsNoConnection = items.Skip(1).All(s => s.Trim().Length == 0),
            };
        }
    }
}
