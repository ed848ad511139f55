/*
 * Serves as the base for view models that edit a begin/end pair inside one range. Limits, decimal
 * places, caption and defaults come from a RangeValueInfo held in the inherited inf field. The
 * bounds of each end depend on the other end: begin may rise to the current end value and end may
 * fall to the current begin value, while the outer limits come from Minimum and Maximum.
 * Subclasses supply BeginValue and EndValue over their own stored pair.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System;
using Welbetor.LS.ICM.Models.ModelData;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 範囲指定の数値ビューモデルクラス
    /// </summary>
    public abstract class RangeValueDataViewModel : NumericValueDataViewModel
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RangeValueDataViewModel()
            :base()
        {
        }

        #region パブリックメソッド

        /// <summary>
        /// 範囲情報
        /// </summary>
        internal RangeValueInfo rInf
        {
            // Subclass constructors must assign rInf first; until then inf holds the base
            // constructor's plain NumericValueInfo, and this cast fails.
            get { return (RangeValueInfo)inf; }
            set { (inf) = value; }
        }

        /// <summary>
        /// 始端の最小値
        /// </summary>
        public decimal BeginMinimum
        {
            get { return rInf.Minimum; }
        }

        /// <summary>
        /// 始端の最大値
        /// </summary>
        public decimal BeginMaximum
        {
            // With the end at 80, the begin may be set up to 80.
            get { return EndValue; }
        }

        /// <summary>
        /// 終端の最小値
        /// </summary>
        public decimal EndMinimum
        {
            get { return BeginValue; }
        }

        /// <summary>
        /// 終端の最大値
        /// </summary>
        public decimal EndMaximum
        {
            get { return rInf.Maximum; }
        }

        /// <summary>
        /// 小数点以下の桁数
        /// </summary>
        public new int DecimalPlaces
        {
            // These new members hide the base ones only when the object is typed as this class or
            // below; through a NumericValueDataViewModel reference the base versions run and read
            // the same inf.
            get { return rInf.DecimalPlaces; }
        }

        /// <summary>
        /// 項目キャプション
        /// </summary>
        public new string Caption
        {
            get { return rInf.Attribute.Caption; }
        }

        /// <summary>
        /// 項目説明文
        /// </summary>
        public new string Description
        {
            get { return rInf.Attribute.Description; }
        }

        /// <summary>
        /// 単位付加フラグ
        /// </summary>
        public new bool WithUnit
        {
            get { return string.IsNullOrEmpty(Unit) == false; }
        }

        /// <summary>
        /// 単位
        /// </summary>
        public new string Unit
        {
            get { return rInf.Attribute.Unit; }
        }

        /// <summary>
        /// 始端の初期値
        /// </summary>
        public decimal BeginDefault
        {
            get { return rInf.BeginDefault; }
        }

        /// <summary>
        /// 終端の初期値
        /// </summary>
        public decimal EndDefault
        {
            get { return rInf.EndDefault ; }
        }

        #endregion

        #region 抽象メソッド

        /// <summary>
        /// 始値
        /// </summary>
        abstract public decimal BeginValue { get; set; }

        /// <summary>
        /// 終値
        /// </summary>
        abstract public decimal EndValue { get; set; }

        #endregion
    }
}
