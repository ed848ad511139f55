/*
 * Decides when the camera connection should be reset, based on the time since the last reset and
 * the number of images acquired. It also stores the thresholds and a list of camera product names
 * in XML. The thresholds and the target list are read and written as attributes and a list
 * element. The last-reset time and the running image count live only in memory and start when the
 * object is constructed. CheckOperationTime and CheckAcquisitionCount compare those counters with
 * the thresholds, and Reset restarts both counters.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// カメラ再接続パラメータ
    /// </summary>
    [System.Serializable]
    public class CameraReconnectionParameter
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "CameraReconnectionParameter";
        /// <summary>リセット対象カメラリストのXML要素名</summary>
        public const string TargetCameraList_Element_Name = "TargetCameraList";
        /// <summary>リセット対象カメラリスト - 各項目のXML要素名</summary>
        public const string TargetCameraListItem_Element_Name = "Value";
        #endregion

        #region フィールド
        /// <summary>
        /// Initialized at construction, so elapsed time counts from object creation until Reset is
        /// called; each load through GetInstance is a new creation.
        /// </summary>
        private DateTime lastCameraResetTime = DateTime.Now;

        /// <summary>
        /// Running total fed by CheckAcquisitionCount; it is never written to XML.
        /// </summary>
        private int totalImageCount;
        private List<string> targetCameraList;
        private int reconnectOperationHour;
        private int reconnectAcquisitionCount;
        private int reconnectWaitTime;
        private int checkAliveTimeForWaiting;
        #endregion

        #region プロパティ
        /// <summary>リセット対象カメラリスト</summary>
        public List<string> TargetCameraList { get => targetCameraList; set => targetCameraList = value; }
        /// <summary>再接続 - 時間間隔(h)</summary>
        public int ReconnectOperationHour { get => reconnectOperationHour; set => reconnectOperationHour = value; }
        /// <summary>再接続 - 取得枚数(n)</summary>
        public int ReconnectAcquisitionCount { get => reconnectAcquisitionCount; set => reconnectAcquisitionCount = value; }
        /// <summary>再接続待ち時間(秒)</summary>
        public int ReconnectWaitTime { get => reconnectWaitTime; set => reconnectWaitTime = value; }
        /// <summary>再接続待ちタイムアウト(秒)</summary>
        public int CheckAliveTimeForWaiting { get => checkAliveTimeForWaiting; set => checkAliveTimeForWaiting = value; }

        /// <summary>再接続 - 時間間隔が有効な設定値か</summary>
        [XmlIgnore]
        public bool IsEnableReconnectOperation => (ReconnectOperationHour >= 0);
        /// <summary>再接続 - 取得枚数が有効な設定値か</summary>
        [XmlIgnore]
        public bool IsEnableReconnectAcquisitionCount => (ReconnectAcquisitionCount >= 0);
        /// <summary>再接続待ちタイムアウトが有効な設定値か</summary>
        [XmlIgnore]
        public bool IsEnableCheckAliveTimeForWaiting => (CheckAliveTimeForWaiting >= 1);
        #endregion

        #region メソッド
        /// <summary>
        /// 引数の接続カメラのリストに対象カメラが含まれているか
        /// </summary>
        /// <param name="list">カメラ情報リスト</param>
        /// <returns>カメラ情報リストに対象カメラが含まれていればtrue</returns>
        public bool CheckTargetCamera(ChannelList list)
        {
            // Returns true if any channel's product name is in TargetCameraList; an empty channel
            // list gives false.
            bool ret = false;
            foreach (var ch in list)
            {
                // List<string>.Contains uses ordinal, case-sensitive equality, so product names
                // must match exactly. The default list entry is the text of a CameraName enum
                // member's name.
                ret = TargetCameraList.Contains(ch.CameraSetting.CameraConnectionInfo.ProductName);
                if (ret)
                {
                    // Stopping at the first match keeps ret true; without the break, a later
                    // non-matching channel would overwrite it with false.
                    break;
                }
            }

            return ret;
        }
        /// <summary>
        /// 経過時間の整合性を取る
        /// </summary>
        /// <returns>整合が取れていればtrueを返す</returns>
        public bool CheckOperationTime()
        {
            // A negative hour setting disables the check, and the method returns false.
            if (IsEnableReconnectOperation)
            {
                double span = (DateTime.Now - lastCameraResetTime).TotalHours;
                // The comparison is strictly greater. With a 1-hour setting and a reset 90 minutes
                // ago, span is 1.5 and the result is true; at exactly 1.0 it is false. A setting
                // of 0 becomes true as soon as any time has passed.
                bool ret = (ReconnectOperationHour < span);

                return ret;
            }

            return false;
        }
        /// <summary>
        /// 枚数の整合性を取る
        /// </summary>
        /// <param name="addImageCount">入力枚数</param>
        /// <returns>整合が取れていればtrueを返す</returns>
        public bool CheckAcquisitionCount(int addImageCount)
        {
            // The count is added even when the count check is disabled, so the total keeps growing
            // until Reset.
            totalImageCount += addImageCount;
            if (IsEnableReconnectAcquisitionCount)
            {
                // Example with the default 5000: calls that bring the total to 4990 and then 5010
                // return false and then true. Later calls stay true until Reset.
                bool ret = (totalImageCount > ReconnectAcquisitionCount);
                return ret;
            }

            return false;
        }
        /// <summary>
        /// 経過時間・枚数をリセットする
        /// </summary>
        public void Reset()
        {
            // Only the in-memory counters are cleared; the stored thresholds and the target list
            // are untouched.
            lastCameraResetTime = DateTime.Now;
            totalImageCount = 0;
        }

        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static CameraReconnectionParameter GetInstance(XElement element)
        {
            var info = new CameraReconnectionParameter();
            info.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return info;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
        {
            var ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);

            // The reader looks up the list element and each attribute by name, so the order in
            // which they are added does not affect loading.
            element.Add(GetElementTargetCameraList());
            element.SetAttributeValue(ns + "ReconnectOperationHour", ReconnectOperationHour);
            element.SetAttributeValue(ns + "ReconnectAcquisitionCount", ReconnectAcquisitionCount);
            element.SetAttributeValue(ns + "ReconnectWaitTime", ReconnectWaitTime);
            element.SetAttributeValue(ns + "CheckAliveTimeForWaiting", CheckAliveTimeForWaiting);

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The list element is required; if it is missing, GetInstanceTargetCameraList
            // dereferences null and throws NullReferenceException. All four int attributes are
            // also required, because converting a missing attribute throws ArgumentNullException.
            TargetCameraList = GetInstanceTargetCameraList(element.Element(ns + TargetCameraList_Element_Name));
            ReconnectOperationHour = (int)element.Attribute(ns + "ReconnectOperationHour");
            ReconnectAcquisitionCount = (int)element.Attribute(ns + "ReconnectAcquisitionCount");
            ReconnectWaitTime = (int)element.Attribute(ns + "ReconnectWaitTime");
            CheckAliveTimeForWaiting = (int)element.Attribute(ns + "CheckAliveTimeForWaiting");
        }

        private XElement GetElementTargetCameraList()
        {
            var ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + TargetCameraList_Element_Name);

            for (int i = 0; i < TargetCameraList.Count; i++)
            {
                // Each name becomes its own Value child, in list order.
                element.Add(new XElement(ns + TargetCameraListItem_Element_Name, TargetCameraList[i]));
            }

            return element;
        }
        private static List<string> GetInstanceTargetCameraList(XElement element)
        {
            var list = new List<string>();

            // All child elements are read, whatever their name, and each contributes its text
            // content.
            foreach (var cameraName in element.Elements())
            {
                list.Add((string)cameraName);
            }

            return list;
        }

        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static CameraReconnectionParameter GenDefault()
        {
            // Defaults: one target camera, and a reconnect after more than 1 hour or more than
            // 5000 images. The wait is 10 seconds, and the alive-check timeout is 600 seconds,
            // which counts as enabled because IsEnableCheckAliveTimeForWaiting requires at least
            // 1.
            return new CameraReconnectionParameter
            {
                TargetCameraList = new System.Collections.Generic.List<string>() { { CameraName.Zyla_EN_BU.ToString() } },
                ReconnectOperationHour = 1,
                ReconnectAcquisitionCount = 5000,
                ReconnectWaitTime = 10,
                CheckAliveTimeForWaiting = 600,
            };
        }

        #endregion
    }
}
