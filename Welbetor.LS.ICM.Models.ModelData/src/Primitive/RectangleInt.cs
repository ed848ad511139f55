/*
 * Holds an integer rectangle, its position and size, and converts it to and from an XML element
 * whose X, Y, Width and Height attributes sit in the ICMSchemaUtil namespace. GetElement writes
 * all four attributes and GetInstance reads them back, so an element made by one round-trips
 * through the other.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>長方形の座標、サイズを保持する</summary>
    [Serializable]
    public class RectangleInt : ICloneable
    {
        private int x;

        private int y;

        private int width;

        private int height;

        public int X
        {
            get
            {
                return this.x;
            }
            set
            {
                this.x = value;
            }
        }

        public int Y
        {
            get
            {
                return this.y;
            }
            set
            {
                this.y = value;
            }
        }

        public int Width
        {
            get
            {
                return this.width;
            }
            set
            {
                this.width = value;
            }
        }

        public int Height
        {
            get
            {
                return this.height;
            }
            set
            {
                this.height = value;
            }
        }

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static RectangleInt GetInstance(XElement element)
        {
            RectangleInt instance = new RectangleInt();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        /// <summary>
        /// 各プロパティを格納したXElementを取得する
        /// </summary>
        /// <param name="name">要素名</param>
        /// <returns>各プロパティを格納したXElement</returns>
        public XElement GetElement(string name)
        {
            XNamespace ns = ICMSchemaUtil.NS;

            XElement element = new XElement(ns + name);
            // SetAttributeValue stores each int as XML text; zero or negative sizes are written as
            // they are, with no checks.
            element.SetAttributeValue(ns + "X", this.X);
            element.SetAttributeValue(ns + "Y", this.Y);
            element.SetAttributeValue(ns + "Width", this.Width);
            element.SetAttributeValue(ns + "Height", this.Height);

            return element;
        }

        /// <summary>
        /// 格納したXElementからインスタンスを生成する
        /// </summary>
        /// <param name="element">XElement</param>
        /// <param name="ns">ネームスペース</param>
        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Each explicit int conversion throws ArgumentNullException when the attribute is
            // missing and FormatException when its text is not an integer, so all four attributes
            // are required.
            this.X = (int)element.Attribute(ns + "X");
            this.Y = (int)element.Attribute(ns + "Y");
            this.Width = (int)element.Attribute(ns + "Width");
            this.Height = (int)element.Attribute(ns + "Height");
        }

        public object Clone()
        {
            // All fields are ints, so the memberwise copy is fully independent of the original.
            return this.MemberwiseClone() as RectangleInt;
        }
    }
}
