using System;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// How a DPC (differential phase contrast) image is made from the bright-field images of a
    /// channel: from two images above and below focus (DPC), or from the slope through a Z stack
    /// (MIURA).
    /// </summary>
    public enum DPCModeType
    {
        DPC,
        MIURA,
    }

    /// <summary>
    /// DPC 画像を作るパラメータ(上下の画像の Z 間隔、位相の強調、表示のコントラスト)
    /// </summary>
    public class DPCParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "DPCParameter";

        /// <summary> 焦点から上下の画像までの Z の距離 [um] </summary>
        public decimal DeltaZ { get; set; } = 2;

        /// <summary> 位相の強調の強さ(画像の種類: 3 か 5) </summary>
        public decimal Alpha { get; set; } = 3;

        /// <summary> 明るさで割るときに分母に足す値(暗い所で差が大きくならないように) </summary>
        public decimal Beta { get; set; } = 0.01m;

        /// <summary> 背景を除く高域フィルタの半径 [画素](0: 除かない) </summary>
        public int Filter { get; set; }

        /// <summary> 16 bit にする時に表示の端に当てる DPC の値の絶対値 </summary>
        public decimal ContrastAbsValue { get; set; } = 0.1m;

        /// <summary> 16 bit にする時の倍率 </summary>
        public float Scale { get; set; } = 1;

        /// <summary> 作り方 </summary>
        public DPCModeType DPCMode { get; set; }

        /// <summary> Z スタックから作る時のパラメータ </summary>
        public DPCMultiParameter DPCMultiParameter { get; set; } = new DPCMultiParameter();

        public static DPCParameter GetInstance(XElement element)
        {
            return (DPCParameter)SchemaObjectIO.FromElement(element, typeof(DPCParameter));
        }

        public XElement GetElement()
        {
            return SchemaObjectIO.ToElement(this, Element_Name, typeof(DPCParameter));
        }

        public object Clone()
        {
            var clone = (DPCParameter)this.MemberwiseClone();
            clone.DPCMultiParameter = (DPCMultiParameter)this.DPCMultiParameter.Clone();
            return clone;
        }
    }

    /// <summary>
    /// Z スタックの傾きから DPC 画像を作るパラメータ
    /// </summary>
    public class DPCMultiParameter : ICloneable
    {
        /// <summary> 明るさで割る時の基準の明るさ(0: 各区画の平均の明るさで割る) </summary>
        public decimal NormalizeEnergy { get; set; }

        /// <summary> 平均の明るさを求める区画の一辺 [画素] </summary>
        public int GridSize { get; set; } = 64;

        /// <summary> 差を取る画像の Z の間隔 [スライス] </summary>
        public int ZStep { get; set; } = 1;

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
