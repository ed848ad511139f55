/*
 * Holds how the XY stage is moved and converts it to and from an XML element with a single
 * MoveMode attribute in the ICMSchemaUtil.NS namespace.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// XY ステージの動かし方
    /// </summary>
    [Serializable]
    public class XYStageControlParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "XYStageControlParameter";

        /// <summary>
        /// ステージの動かし方の種類
        /// </summary>
        public enum EXYStageMoveMode
        {
            /// <summary> 指定しない </summary>
            none,
        }

        /// <summary> 動かし方 </summary>
        public EXYStageMoveMode MoveMode { get; set; }

        public static XYStageControlParameter GetInstance(XElement element)
        {
            // Enum.Parse accepts a member name or a numeric string, so a value that GetElement
            // wrote as a number reads back as that number. A missing attribute makes the (string)
            // conversion give null, and Enum.Parse then throws.
            return new XYStageControlParameter
            {
                MoveMode = (EXYStageMoveMode)Enum.Parse(typeof(EXYStageMoveMode), (string)element.Attribute(ICMSchemaUtil.NS + nameof(MoveMode))),
            };
        }

        public XElement GetElement()
        {
            return new XElement(ICMSchemaUtil.NS + Element_Name, new XAttribute(ICMSchemaUtil.NS + nameof(MoveMode), this.MoveMode));
        }

        public object Clone()
        {
            // The single enum property is copied by value.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// 速度番号 3(速度一覧の既定の速い速度)で動かす設定
        /// </summary>
        public static XYStageControlParameter GenDefault()
        {
            return new XYStageControlParameter { MoveMode = (EXYStageMoveMode)3 };
        }
    }
}
