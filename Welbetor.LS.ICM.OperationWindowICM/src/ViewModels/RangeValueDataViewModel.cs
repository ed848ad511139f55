/*
 * Provides three concrete range view models, for int, double and decimal begin/end pairs. Each
 * wraps a ValueData<MinMax<T>> and exposes both ends as decimals. Setting either end rounds it to
 * the configured decimal places and clamps it against the current opposite end. It then writes the
 * result into the wrapped pair and raises notifications for that end and for the opposite end's
 * dependent limit. The outer Minimum and Maximum are not applied by these setters. Clone copies
 * the range data while keeping the info shared, and the IValueData members forward to the wrapped
 * range.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.OperationWindowICM.Util;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 範囲指定の値用ビューモデルクラス（int用）
    /// </summary>
    public class RangeValueDataIntViewModel : RangeValueDataViewModel, ICloneable, IValueData
    {
        /// <summary>
        /// 範囲
        /// </summary>
        private ValueData<MinMax<int>> rangeVal;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RangeValueDataIntViewModel(ValueData<MinMax<int>> rangeVal, RangeValueInfo inf)
        {
            // The base parameterless constructor has already run, creating placeholder info and a
            // serial number; rInf then replaces that info. rangeVal is kept as given, so edits
            // reach the caller's object.
            this.rangeVal = rangeVal;
            this.rInf = inf;
        }

        /// <summary>
        /// 始値
        /// </summary>
        public override decimal BeginValue
        {
            get
            {
                return (decimal)rangeVal.Value.Min;
            }
            set
            {
                value = Math.Round(value, this.DecimalPlaces);
                // Clamp example: with the end at 50 and no decimal places, setting 60.4 rounds to
                // 60 and is then lowered to 50.
                if (value > this.EndValue)
                    value = EndValue;
                // The int cast drops any fraction toward zero, so with one decimal place 12.7 is
                // stored as 12 and the getter then returns 12.
                rangeVal.Value.Min = (int)value;
                RaisePropertyChanged("BeginValue");
                // EndMinimum is derived from BeginValue, so a bound end control is told its lower
                // limit moved.
                RaisePropertyChanged("EndMinimum");
            }
        }

        /// <summary>
        /// 終値
        /// </summary>
        public override decimal EndValue
        {
            get
            {
                return (decimal)rangeVal.Value.Max;
            }
            set
            {
                value = Math.Round(value, this.DecimalPlaces);
                // Raises a value below the current begin up to the begin, so the end never drops
                // under it through this setter.
                if (value < BeginValue)
                    value = BeginValue;
                rangeVal.Value.Max = (int)value;
                RaisePropertyChanged("EndValue");
                // BeginMaximum is derived from EndValue, so the begin control's upper limit is
                // refreshed.
                RaisePropertyChanged("BeginMaximum");
            }
        }

        /// <summary>
        /// clone method
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Unlike the base Clone, this copies the serial number instead of taking a new one,
            // and the clone shares info and errors with the original.
            RangeValueDataIntViewModel clone = (RangeValueDataIntViewModel)base.MemberwiseClone();
            ValueData<MinMax<int>> clone_Range = (ValueData<MinMax<int>>)rangeVal.Clone();
            clone.rangeVal = clone_Range;

            return clone;
        }

        #region インターフェイスの明示的実装
        //  IValueData
        string IValueData.Name
        {
            // Forwards to the wrapped range, so the name is the range data's own name.
            get { return ((IValueData)rangeVal).Name; }
            set { throw new NotImplementedException(); }
        }

        public Type ValueType
        {
            // Reports the wrapped range's type, not decimal.
            get { return ((IValueData)rangeVal).ValueType; }
        }

        public object ValueObj
        {
            get { return ((IValueData)rangeVal).ValueObj; }
        }
        #endregion

    }

    /// <summary>
    /// 範囲指定の値用ビューモデルクラス(double用）
    /// </summary>
    public class RangeValueDataDoubleViewModel : RangeValueDataViewModel, ICloneable, IValueData
    {
        /// <summary>
        /// 範囲
        /// </summary>
        private ValueData<MinMax<double>> rangeVal;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RangeValueDataDoubleViewModel(ValueData<MinMax<double>> rangeVal, RangeValueInfo inf)
        {
            this.rangeVal = rangeVal;
            this.rInf = inf;
        }

        /// <summary>
        /// 始値
        /// </summary>
        public override decimal BeginValue
        {
            get
            {
                // Converting a NaN, infinite or out-of-range double to decimal throws
                // OverflowException.
                return (decimal)rangeVal.Value.Min;
            }
            set
            {
                value = Math.Round(value, this.DecimalPlaces);
                // Caps the begin at the current end, e.g. begin 7.25 against end 7.2 becomes 7.2.
                if (value > this.EndValue)
                    value = EndValue;
                // Stored as double, so a decimal such as 0.1 becomes the nearest binary value.
                rangeVal.Value.Min = (double)value;
                RaisePropertyChanged("BeginValue");
                RaisePropertyChanged("EndMinimum");
            }
        }

        /// <summary>
        /// 終値
        /// </summary>
        public override decimal EndValue
        {
            get
            {
                return (decimal)rangeVal.Value.Max;
            }
            set
            {
                value = Math.Round(value, this.DecimalPlaces);
                if (value < BeginValue)
                    value = BeginValue;
                rangeVal.Value.Max = (double)value;
                RaisePropertyChanged("EndValue");
                RaisePropertyChanged("BeginMaximum");
            }
        }

        /// <summary>
        /// clone method
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The copied range data lets the clone's ends move independently, while the info stays
            // shared.
            RangeValueDataDoubleViewModel clone = (RangeValueDataDoubleViewModel)base.MemberwiseClone();
            ValueData<MinMax<double>> clone_Range = (ValueData<MinMax<double>>)rangeVal.Clone();
            clone.rangeVal = clone_Range;

            return clone;
        }

        #region インターフェイスの明示的実装

        //  IValueData
        string IValueData.Name
        {
            get { return ((IValueData)rangeVal).Name; }
            set { throw new NotImplementedException(); }
        }

        public Type ValueType
        {
            get { return ((IValueData)rangeVal).ValueType; }
        }

        public object ValueObj
        {
            get { return ((IValueData)rangeVal).ValueObj; }
        }
        #endregion

    }

    /// <summary>
    /// 範囲指定の値用ビューモデルクラス（decimal用）
    /// </summary>
    public class RangeValueDataDecimalViewModel : RangeValueDataViewModel, ICloneable, IValueData
    {
        /// <summary>
        /// 範囲
        /// </summary>
        private ValueData<MinMax<decimal>> rangeVal;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RangeValueDataDecimalViewModel(ValueData<MinMax<decimal>> rangeVal, RangeValueInfo inf)
        {
            this.rangeVal = rangeVal;
            this.rInf = inf;
        }


        /// <summary>
        /// 始値
        /// </summary>
        public override decimal BeginValue
        {
            get
            {
                // No conversion is needed, so the getter returns exactly the stored begin.
                return rangeVal.Value.Min;
            }
            set
            {
                value = Math.Round(value, this.DecimalPlaces);
                if (value > this.EndValue)
                    value = EndValue;
                rangeVal.Value.Min = value;
                RaisePropertyChanged("BeginValue");
                RaisePropertyChanged("EndMinimum");
            }
        }

        /// <summary>
        /// 終値
        /// </summary>
        public override decimal EndValue
        {
            get
            {
                return rangeVal.Value.Max;
            }
            set
            {
                value = Math.Round(value, this.DecimalPlaces);
                if (value < BeginValue)
                    value = BeginValue;
                rangeVal.Value.Max = value;
                RaisePropertyChanged("EndValue");
                RaisePropertyChanged("BeginMaximum");
            }
        }

        /// <summary>
        /// clone method
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Clones without renewing the serial number, and the info stays shared with the
            // original.
            RangeValueDataDecimalViewModel clone = (RangeValueDataDecimalViewModel)base.MemberwiseClone();
            ValueData<MinMax<decimal>> clone_Range = (ValueData<MinMax<decimal>>)rangeVal.Clone();
            clone.rangeVal = clone_Range;

            return clone;
        }

        #region インターフェイスの明示的実装

        //  IValueData
        string IValueData.Name
        {
            get { return ((IValueData)rangeVal).Name; }
            set { throw new NotImplementedException(); }
        }

        public Type ValueType
        {
            get { return ((IValueData)rangeVal).ValueType; }
        }

        public object ValueObj
        {
            get { return ((IValueData)rangeVal).ValueObj; }
        }
        #endregion

    }
}
