/*
 * Describes the serial link to a device and maps it to and from one XML element. It holds a port
 * name, a baud rate, an optional display name and an optional flag for using a dummy device. Name
 * and DummyDevice are optional in both directions: GetElement writes them only when set, and
 * SetValuesFromXElement leaves them unset when their attributes are missing. SerialPort and
 * BaudRate are always written, and BaudRate is required on load. GetIsDummyDevice resolves the
 * optional flag against a default the caller supplies, and the two GenDefault methods differ only
 * in baud rate.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// シリアル通信情報
    /// </summary>
    [Serializable]
    public class SerialCommunication
    {
        /// <summary>
        /// 要素名
        /// </summary>
        public const string Element_Name = "SerialCommunication";

        /// <summary>
        /// パイプの速さICM
        /// </summary>
        public const int BaudRateICM = 115200;

        /// <summary>
        /// パイプの速さCV1000
        /// </summary>
        public const int BaudRateCV1000 = 57600;

        #region モデルメンバ定義

        /// <summary>
        /// 名前
        /// </summary>
        private string name;

        /// <summary>
        /// シリアルポート
        /// </summary>
        private string serialPort;

        /// <summary>
        /// パイプの速さ
        /// </summary>
        private int baudRate;
        
        /// <summary>
        /// 名前
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// シリアルポート
        /// </summary>
        public string SerialPort
        {
            get { return serialPort; }
            set { serialPort = value; }
        }

        /// <summary>
        /// パイプの速さ
        /// </summary>
        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        /// <summary>
        /// ダミーオブジェクトを使うかどうかを保持する。
        /// </summary>
        public bool? DummyDevice { get; set; }

        /// <summary>
        /// 暫定ダミーのフラグを取得する
        /// <param name="isDefaultDummyDevice"></param>
        /// </summary>
        public bool GetIsDummyDevice(bool isDefaultDummyDevice)
        {
            // An unset flag defers to the caller's default. For example, with DummyDevice null and
            // isDefaultDummyDevice true the result is true, while an explicit false in the file
            // gives false whatever the default is.
            if (!this.DummyDevice.HasValue)
                return isDefaultDummyDevice;
            else
                return this.DummyDevice.Value;
        }
        #endregion モデルメンバ定義

        /// <summary>
        /// インスタンスの取得
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static SerialCommunication GetInstance(XElement element)
        {
            SerialCommunication data = new SerialCommunication();

            data.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return data;
        }

        /// <summary>
        /// XMLエレメントの取得
        /// </summary>
        /// <returns></returns>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            if (Name != null)
            {
                element.SetAttributeValue(ns + "Name", Name);
            }
            // A null SerialPort removes the attribute instead of writing an empty one. BaudRate is
            // an int, so it is always written.
            element.SetAttributeValue(ns + "SerialPort", this.SerialPort);
            element.SetAttributeValue(ns + "BaudRate", this.BaudRate);
            if (DummyDevice.HasValue)
            {
                // The flag is written as "true" or "false" only when it holds a value. A null in
                // memory therefore stays absent in the file and loads back as null.
                element.SetAttributeValue(ns + "DummyDevice", this.DummyDevice);
            }

            return element;
        }

        /// <summary>
        /// XMLエレメントから値の取得
        /// </summary>
        /// <param name="element"></param>
        /// <param name="ns"></param>
        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            var nameAttr = element.Attribute(ns + "Name");
            if (nameAttr != null)
            {
                // 後方互換のため、存在しない場合はNameがnullのまま
                Name = (string)nameAttr;
            }
            // SerialPort becomes null if its attribute is missing. The int cast, however, throws
            // when BaudRate is missing or is not an integer.
            this.SerialPort = (string)element.Attribute(ns + "SerialPort");
            this.BaudRate = (int)element.Attribute(ns + "BaudRate");
            var dummyAttr = element.Attribute(ns + "DummyDevice");
            if (dummyAttr != null)
                this.DummyDevice = (bool)dummyAttr;
        }

        /// <summary>
        /// Default生成
        /// </summary>
        /// <returns></returns>
        public static SerialCommunication GenDefaultICM()
        {
            // Setting DummyDevice to null leaves the choice to the default passed into
            // GetIsDummyDevice. The ICM default runs at 115200 baud and the CV1000 default below
            // at 57600, both on COM1.
            SerialCommunication data = new SerialCommunication()
            {
                SerialPort = "COM1",
                Name = "Default COM Port",
                BaudRate = BaudRateICM,
                DummyDevice = null,
            };

            return data;
        }
        /// <summary>
        /// Default生成
        /// </summary>
        /// <returns></returns>
        public static SerialCommunication GenDefaultCV1000()
        {
            SerialCommunication data = new SerialCommunication()
            {
                SerialPort = "COM1",
                Name = "Default COM Port",
                BaudRate = BaudRateCV1000,
                DummyDevice = null,
            };

            return data;
        }
    }
}
