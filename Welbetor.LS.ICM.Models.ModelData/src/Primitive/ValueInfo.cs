using System;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 数値パラメータの情報(表示属性、範囲、既定値、小数桁数、制約)。値そのものは ValueData が持つ。
    /// </summary>
    public class NumericValueInfo
    {
        private Func<decimal, bool> constraint;
        private string constraintText;

        /// <summary> 表示属性 </summary>
        public ItemAttr Attribute { get; set; }

        /// <summary> 最小値 </summary>
        public decimal Minimum { get; set; }

        /// <summary> 最大値 </summary>
        public decimal Maximum { get; set; }

        /// <summary> 既定値(なければ null) </summary>
        public decimal? Default { get; set; }

        /// <summary> 小数桁数 </summary>
        public int DecimalPlaces { get; set; }

        /// <summary> 値 </summary>
        public decimal Value { get; set; }

        /// <summary> スライダーのガンマ(1 で線形) </summary>
        public decimal Gamma { get; set; } = 1;

        /// <summary>
        /// 値が満たすべき制約。設定がなければ最小値から最大値までの範囲。
        /// </summary>
        public Func<decimal, bool> Constraint
        {
            get { return constraint ?? (v => Minimum <= v && v <= Maximum); }
            set { constraint = value; }
        }

        /// <summary>
        /// 制約を満たさないときの説明。設定がなければ範囲を示す。
        /// </summary>
        public string ConstraintText
        {
            get { return constraintText ?? string.Format("Enter a value from {0} to {1}.", Minimum, Maximum); }
            set { constraintText = value; }
        }
    }

    /// <summary>
    /// 範囲(開始値と終了値)パラメータの情報。範囲の両端は Minimum と Maximum の間にある。
    /// </summary>
    public class RangeValueInfo : NumericValueInfo
    {
        /// <summary> 開始値の既定値 </summary>
        public decimal BeginDefault { get; set; }

        /// <summary> 終了値の既定値 </summary>
        public decimal EndDefault { get; set; }
    }

    /// <summary>
    /// 真偽値パラメータの情報
    /// </summary>
    public class BoolValueInfo
    {
        /// <summary> 表示属性 </summary>
        public ItemAttr Attribute { get; set; }

        /// <summary> 既定値(なければ null) </summary>
        public bool? Default { get; set; }
    }

    /// <summary>
    /// 文字列パラメータの情報
    /// </summary>
    public class StringValueInfo
    {
        /// <summary> 表示属性 </summary>
        public ItemAttr Attribute { get; set; }

        /// <summary> 既定値 </summary>
        public string Default { get; set; }

        /// <summary> 制約(なければ null) </summary>
        public Func<decimal, bool> Constraint { get; set; }

        /// <summary> 制約を満たさないときの説明 </summary>
        public string ConstraintText { get; set; }
    }
}
