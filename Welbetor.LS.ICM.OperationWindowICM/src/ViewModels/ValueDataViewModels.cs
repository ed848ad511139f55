/*
 * Wraps typed value models in MVVM view models for editing. A factory picks a constructor by the
 * value's runtime type. Each view model then reads and writes one ValueData<T> model, plus an info
 * object that supplies bounds, decimal places, captions and a constraint. Numeric view models keep
 * a decimal copy of the entered value, round it, and write it through a delegate chosen for
 * decimal, int or double; constraint failures are recorded for IDataErrorInfo. Range view models
 * hold a MinMax pair and clamp each end against the other. The Clone methods replace the value
 * model with its Clone() and keep the info object shared with the source.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 型によってViewModelを生成するFactory。このlを更新すれば対応関係を動的に更新できる。
    /// 表示に使うユーザーコントロールを型から生成するのに使っている。
    /// 型判定に使っている辞書をstatic readonlyにしているので、コンストラクタが動かないかぎり変わらない。
    /// Singletonを使うほどではないだろうという判断。
    /// </summary>
    public class ValueDataViewModelFactory
    {
        //ここに遅延評価した作成処理を書く
        //ファクトリは入力と必要に応じて他の情報を合わせて使ってオブジェクトを作る。
        public static readonly Dictionary<Type, Func<IValueData, object, object>> dic = 
            new Dictionary<Type, Func<IValueData, object, object>>() {
                {typeof(decimal), (val, inf) => { var v = (ValueData<decimal>)val; var i = (NumericValueInfo)inf; return new NumericValueDataViewModel(v, i);} },
                {typeof(bool), (val, inf) => { var v = (ValueData<bool>)val; var i = (BoolValueInfo)inf; return new BoolValueDataViewModel(v, i);} },
                {typeof(int), (val, inf) => { var v = (ValueData<int>)val; var i = (NumericValueInfo)inf; return new NumericValueDataViewModel(v, i); } },
                {typeof(double), (val, inf) => { var v = (ValueData<double>)val; var i = (NumericValueInfo)inf; return new NumericValueDataViewModel(v, i); } },
                {typeof(string), (val, inf) => {var v = (ValueData<string>)val; if (inf is AnalysisObjectValueInfo) { var i=(AnalysisObjectValueInfo)inf; return new AnalysisObjectValueInfoViewModel(v, i); } else {var i = (StringValueInfo)inf; return new StringValueDataViewModel(v, i); }} },
                {typeof(MinMax<int>), (val, inf) => { var v = (ValueData<MinMax<int>>)val; var i = (RangeValueInfo)inf; return new RangeValueDataIntViewModel(v, i);}},
                {typeof(MinMax<double>), (val, inf) => { var v = (ValueData<MinMax<double>>)val; var i = (RangeValueInfo)inf; return new RangeValueDataDoubleViewModel(v, i);}},
                {typeof(MinMax<decimal>), (val, inf) => { var v = (ValueData<MinMax<decimal>>)val; var i = (RangeValueInfo)inf; return new RangeValueDataDecimalViewModel(v, i);}}
            };

        /// <summary>
        /// Looks up valType and invokes its builder. A type with no entry makes the Dictionary
        /// indexer throw KeyNotFoundException. valType must match the model's T, or the cast inside
        /// the builder fails.
        /// </summary>
        public static object Create(Type valType, IValueData val, object inf)
        {
            return dic[valType](val, inf);
        }
    }

    public class NumericValueDataViewModel : ViewModelBase, IDataErrorInfo, ICloneable, IValueData
    {
        /// <summary>
        /// Shared by all instances and subclasses; each constructor here and each Clone increments
        /// it to stamp InstanceSerialNo, so the first instance gets 1.
        /// </summary>
        static int totalInstanceNewCount = 0;
        public int InstanceSerialNo { get; set; }
        protected object val;   //IValueDataの場合と分担用の場合がある。
        /// <summary>
        /// Placeholder info that stays in use only with the parameterless constructor; model
        /// constructors replace it, and range subclasses overwrite it through rInf.
        /// </summary>
        protected NumericValueInfo inf = new NumericValueInfo()
        {
            Minimum = 0,
            Maximum = 1000,
            Default = 100,
            DecimalPlaces = 1,
            Value = 25,
            Attribute = new ItemAttr()
            {
                Caption = "NoName",
                Description = "N/A",
                Unit = "N/A"
            }
        };

        /// <summary>
        /// Leaves val and setValue null; the range subclasses build on this constructor and keep
        /// their model in their own field.
        /// </summary>
        public NumericValueDataViewModel()
        {
            InstanceSerialNo = ++totalInstanceNewCount;
            errors = new Dictionary<string, string>();
        }

        /// <summary>
        /// Each typed constructor stores the model, copies its current value into rawVal and binds
        /// setValue to the matching writer.
        /// </summary>
        public NumericValueDataViewModel(ValueData<decimal> val, NumericValueInfo inf)
        {
            InstanceSerialNo = ++totalInstanceNewCount;
            errors = new Dictionary<string, string>();
            this.val = val;
            rawVal = val.Value;
            this.inf = inf;
            setValue = setValueDecimal;
        }
        /// <summary>
        /// Binds setValueInt, so writes are rounded to a whole number before reaching the model.
        /// </summary>
        public NumericValueDataViewModel(ValueData<int> val, NumericValueInfo inf)
        {
            InstanceSerialNo = ++totalInstanceNewCount;
            errors = new Dictionary<string, string>();
            this.val = val;
            rawVal = val.Value;
            this.inf = inf;
            setValue = setValueInt;
        }
        public NumericValueDataViewModel(ValueData<double> val, NumericValueInfo inf)
        {
            InstanceSerialNo = ++totalInstanceNewCount;
            errors = new Dictionary<string, string>();
            this.val = val;
            // The explicit double-to-decimal conversion throws OverflowException for NaN, infinity
            // or a magnitude beyond the decimal range.
            rawVal = (decimal)val.Value;
            this.inf = inf;
            setValue = setValueDouble;
        }

        public string Name {
            get { return ((IValueData)val).Name; }
        }

        private bool setValueDecimal(decimal _value)
        {
            ((ValueData<decimal>)val).Value = _value;
            // The model is written before the constraint is checked, so it takes the value whether
            // or not the constraint holds.
            return Constraint(_value);
        }
        private bool setValueInt(decimal _value)
        {
            // Rounds to the nearest integer, with halves away from zero, e.g. 2.5 becomes 3 and
            // -2.5 becomes -3.
            var v = (int)Math.Round(_value, MidpointRounding.AwayFromZero);
            ((ValueData<int>)val).Value = v;
            // The constraint sees the stored integer, so an input of 2.5 is tested as 3.
            return Constraint(v);
        }
        private bool setValueDouble(decimal _value)
        {
            ((ValueData<double>)val).Value = (double)_value;
            // Stores a double but checks the constraint on the decimal, exactly as rounded by the
            // Value setter.
            return Constraint(_value);
        }

        /// <summary>
        /// Value shown to bindings. It is set from the model at construction and afterwards only by
        /// the Value setter, so direct changes to the model are not reflected. For an int model it
        /// keeps the decimal form, e.g. 2.4 while the model holds 2.
        /// </summary>
        decimal rawVal;
        Func<decimal, bool> setValue;
        public decimal Value
        {
            get
            {
                return rawVal;
            }
            set
            {
                // Math.Round(decimal, int) rounds halves to even: with DecimalPlaces 1, 12.25
                // becomes 12.2 and 12.35 becomes 12.4.
                value = Math.Round(value, DecimalPlaces);
                // The constraint result only sets or clears the Value entry in errors; a failing
                // 12.2 stores ConstraintText there and makes IsErrorOccuring true.
                if (setValue(value))
                {
                    //この操作の結果、制約を満たす(値が書き換わる)
                    errors[nameof(Value)] = null;
                }
                else
                {
                    //この操作の結果、制約を満たさない(値が書き換わらない)
                    errors[nameof(Value)] = ConstraintText;
                }
                // rawVal takes the rounded input even when the constraint fails, so the control
                // keeps showing what was entered.
                rawVal = value;
                RaisePropertyChanged("Value");
                // Error and IsErrorOccuring are computed from errors, so they are raised for
                // bindings to re-read after every write.
                RaisePropertyChanged("Error");
                RaisePropertyChanged("IsErrorOccuring");
            }
        }

        public int DecimalPlaces => inf.DecimalPlaces;

        public decimal Minimum => inf.Minimum;

        public decimal Maximum => inf.Maximum;

        public decimal? Default => inf.Default;

        public string Caption => inf.Attribute.Caption;
        public string Description => inf.Attribute.Description;

        public bool WithUnit => !string.IsNullOrEmpty(Unit);
        public string Unit => inf.Attribute.Unit;

        /// <summary>
        /// Writes go into the info object, which Clone keeps shared, so the source and its clones
        /// all see the change.
        /// </summary>
        public decimal Gamma { get => inf.Gamma; set => inf.Gamma = value; }   //仮実装。
        public Func<decimal, bool> Constraint => inf.Constraint;
        public string ConstraintText => inf.ConstraintText;

        /// <summary>
        /// Cleared entries stay in errors as null, so only non-null values count as errors.
        /// </summary>
        public bool IsErrorOccuring { get { return errors.Values.Where(v => v != null).Count() > 0; } }
        /// <summary>
        /// Joins every non-null error text, each followed by one space; two failures "A" and "B"
        /// give "A B ". Returns null when there are none, so IDataErrorInfo reports no error.
        /// </summary>
        public string Error
        {
            get
            {
                var sb = new StringBuilder();
                var es = errors.Values.Where(val => val != null);
                foreach (var e in es)
                {
                    sb.Append(e + " "); //改行禁止らしいので、半角空白で区切る。
                }
                if (es.Count() > 0)
                {
                    return sb.ToString();
                }
                return null;
            }
        }

        /// <summary>
        /// Maps a property name to its error text or null; shared between a view model and its
        /// clones by MemberwiseClone.
        /// </summary>
        Dictionary<string, string> errors;

        /// <summary>
        /// Returns the text stored for columnName, or null when there is no entry or the entry was
        /// cleared.
        /// </summary>
        public string this[string columnName] { get { string v = null; errors.TryGetValue(columnName, out v); return v; } }

        public object Clone()
        {
            // The shallow copy keeps errors and inf shared with the source; rawVal is copied and
            // the serial number replaced.
            NumericValueDataViewModel clone = (NumericValueDataViewModel)MemberwiseClone();
            clone.InstanceSerialNo = ++totalInstanceNewCount;
            // Each branch copies the model and rebinds setValue to the clone's own writer. The
            // copied delegate still targets the source instance, so without the rebind a write to
            // the clone's Value would land in the source's model. When val is null, no branch
            // runs.
            if (val is ValueData<decimal>)
            {
                clone.val = (val as ValueData<decimal>).Clone();
                clone.setValue = clone.setValueDecimal;
            }
            if( val is ValueData<double>)
            {
                clone.val = (val as ValueData<double>).Clone();
                clone.setValue = clone.setValueDouble;
            }
            if(val is ValueData<int>)
            {
                clone.val = (val as ValueData<int>).Clone();
                clone.setValue = clone.setValueInt;
            }
            return clone;
        }

        #region IValueDataの実装
        /// <summary>
        /// Setting Name through IValueData throws NotImplementedException; reading forwards to the
        /// model.
        /// </summary>
        string IValueData.Name { get => ((IValueData)val).Name; set => throw new NotImplementedException(); }
        public System.Type ValueType => ((IValueData)val).ValueType;

        /// <summary>
        /// Forwards to the model, so for an int model this is the stored integer, not rawVal.
        /// </summary>
        public object ValueObj => ((IValueData)val).ValueObj;

        /// <summary>
        /// Both GetElement overloads throw NotImplementedException, and the range view models
        /// inherit them.
        /// </summary>
        public XElement GetElement()
        {
            throw new NotImplementedException();
        }

        public XElement GetElement(string elementName)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
    /// <summary>
    /// Keeps its MinMax&lt;int&gt; model in rangeVal; the base val stays null.
    /// </summary>
    public class RangeValueDataIntViewModel : RangeValueDataViewModel, ICloneable, IValueData
    {
        public RangeValueDataIntViewModel(ValueData<MinMax<int>> rangeVal, RangeValueInfo inf)
        {
            this.rangeVal = rangeVal;
            // Must be assigned here: until then rInf's getter fails its cast, because inf still
            // holds the base NumericValueInfo placeholder.
            this.rInf = inf;
        }

        ValueData<MinMax<int>> rangeVal;
        public override decimal BeginValue {
            get    { return rangeVal.Value.Min; }
            set    {
                // Rounds, clamps to EndValue, then the (int) cast truncates toward zero. With
                // DecimalPlaces 1 and an end of 10, 3.7 is stored as 3 and 12 as 10.
                value = Math.Round(value, DecimalPlaces);
                if (value > EndValue)
                {
                    value = EndValue;
                }
                rangeVal.Value.Min = (int)value;
                RaisePropertyChanged("BeginValue");
                RaisePropertyChanged("EndMinimum");
            }
        }
        public override decimal EndValue {
            get { return rangeVal.Value.Max; }
            set {
                value = Math.Round(value, DecimalPlaces);
                // Mirror of BeginValue: with a begin of 5, an end of 2 is stored as 5.
                // BeginMaximum is raised because it returns EndValue.
                if (value<BeginValue)
                {
                    value = BeginValue;
                }
                rangeVal.Value.Max = (int)value;
                RaisePropertyChanged("EndValue");
                RaisePropertyChanged("BeginMaximum");
            }
        }

        public object Clone()
        {
            // Only rangeVal is replaced; rInf and errors stay shared, and the serial number is
            // copied, not renewed.
            RangeValueDataIntViewModel clone = (RangeValueDataIntViewModel)MemberwiseClone();
            var cloneVal = (ValueData<MinMax<int>>)rangeVal.Clone();
            clone.rangeVal = cloneVal;
            return clone;
        }

        #region IValueDataの実装
        /// <summary>
        /// IValueData is declared again here, so interface calls map to these members reading
        /// rangeVal rather than to the base members reading the null val.
        /// </summary>
        string IValueData.Name { get => ((IValueData)rangeVal).Name; set => throw new NotImplementedException(); }
        public global::System.Type ValueType => ((IValueData)rangeVal).ValueType;
        public object ValueObj => ((IValueData)rangeVal).ValueObj;

        #endregion
    }
    public class RangeValueDataDoubleViewModel : RangeValueDataViewModel, ICloneable, IValueData
    {
        public RangeValueDataDoubleViewModel(ValueData<MinMax<double>> rangeVal, RangeValueInfo inf)
        {
            this.rangeVal = rangeVal;
            this.rInf = inf;
        }

        ValueData<MinMax<double>> rangeVal;
        public override decimal BeginValue {
            // The explicit double-to-decimal conversion throws OverflowException for NaN or
            // infinity.
            get    { return (decimal)rangeVal.Value.Min; }
            set    {
                // Rounded and clamped as in the int version but stored without truncation: 3.75
                // with DecimalPlaces 1 becomes 3.8.
                value = Math.Round(value, DecimalPlaces);
                if (value > EndValue)
                {
                    value = EndValue;
                }
                rangeVal.Value.Min = (double)value;
                RaisePropertyChanged("BeginValue");
                RaisePropertyChanged("EndMinimum");
            }
        }
        public override decimal EndValue {
            get { return (decimal)rangeVal.Value.Max; }
            set {
                value = Math.Round(value, DecimalPlaces);
                if (value<BeginValue)
                {
                    value = BeginValue;
                }
                rangeVal.Value.Max = (double)value;
                RaisePropertyChanged("EndValue");
                RaisePropertyChanged("BeginMaximum");
            }
        }

        public object Clone()
        {
            var clone = (RangeValueDataDoubleViewModel)MemberwiseClone();
            var cloneVal = (ValueData<MinMax<double>>)rangeVal.Clone();
            clone.rangeVal = cloneVal;
            return clone;
        }

        #region IValueDataの実装
        string IValueData.Name { get => ((IValueData)rangeVal).Name; set => throw new NotImplementedException(); }
        public global::System.Type ValueType => ((IValueData)rangeVal).ValueType;
        public object ValueObj => ((IValueData)rangeVal).ValueObj;
        #endregion
    }
    public class RangeValueDataDecimalViewModel : RangeValueDataViewModel, ICloneable, IValueData
    {
        /// <summary>
        /// Stores decimals directly, so the value rounded to DecimalPlaces is kept with no
        /// conversion.
        /// </summary>
        public RangeValueDataDecimalViewModel(ValueData<MinMax<decimal>> rangeVal, RangeValueInfo inf)
        {
            this.rangeVal = rangeVal;
            this.rInf = inf;
        }

        ValueData<MinMax<decimal>> rangeVal;
        public override decimal BeginValue {
            get    { return rangeVal.Value.Min; }
            set    {
                value = Math.Round(value, DecimalPlaces);
                if (value > EndValue)
                {
                    value = EndValue;
                }
                rangeVal.Value.Min = value;
                RaisePropertyChanged("BeginValue");
                RaisePropertyChanged("EndMinimum");
            }
        }
        public override decimal EndValue {
            get { return rangeVal.Value.Max; }
            set {
                value = Math.Round(value, DecimalPlaces);
                if (value<BeginValue)
                {
                    value = BeginValue;
                }
                rangeVal.Value.Max = value;
                RaisePropertyChanged("EndValue");
                RaisePropertyChanged("BeginMaximum");
            }
        }

        public object Clone()
        {
            var clone = (RangeValueDataDecimalViewModel)MemberwiseClone();
            var cloneVal = (ValueData<MinMax<decimal>>)rangeVal.Clone();
            clone.rangeVal = cloneVal;
            return clone;
        }
        #region IValueDataの実装
        #region ここから
        string IValueData.Name { get => ((IValueData)rangeVal).Name; set => throw new NotImplementedException(); }
        public global::System.Type ValueType => ((IValueData)rangeVal).ValueType;
        public object ValueObj => ((IValueData)rangeVal).ValueObj;
        #endregion
        #endregion
    }
    /// <summary>
    /// Subclasses supply BeginValue and EndValue over their own model and must set rInf in their
    /// constructor. BeginMinimum and EndMaximum come from rInf, while BeginMaximum follows the
    /// current EndValue.
    /// </summary>
    public abstract class RangeValueDataViewModel : NumericValueDataViewModel
    {
        public RangeValueDataViewModel() : base()
        {
        }
        /// <summary>
        /// Casts the inherited inf, so it throws InvalidCastException while inf is still the base
        /// placeholder.
        /// </summary>
        internal RangeValueInfo rInf { get { return (RangeValueInfo)inf; } set { inf = value; } }

        public decimal BeginMinimum => rInf.Minimum;

        public decimal BeginMaximum => EndValue;

        public abstract decimal BeginValue { get; set; }

        public decimal EndMinimum => Value;

        public decimal EndMaximum => rInf.Maximum;

        public abstract decimal EndValue { get; set; }

        /// <summary>
        /// These hide the base members of the same names but read the same object, since rInf is
        /// inf.
        /// </summary>
        public int DecimalPlaces => rInf.DecimalPlaces;

        public string Caption => rInf.Attribute.Caption;
        public string Description => rInf.Attribute.Description;

        public bool WithUnit => !string.IsNullOrEmpty(Unit);
        public string Unit => rInf.Attribute.Unit;

        public decimal BeginDefault => rInf.BeginDefault;

        public decimal EndDefault => rInf.EndDefault;
    }

    /// <summary>
    /// Edits one bool model with no constraint or error reporting.
    /// </summary>
    public class BoolValueDataViewModel : ViewModelBase, ICloneable, IValueData
    {
        /// <summary>
        /// Placeholder model and info, so the parameterless constructor gives an instance that can
        /// be bound and toggled.
        /// </summary>
        ValueData<bool> val = new ValueData<bool>() { Name = "NoName" };
        BoolValueInfo inf = new BoolValueInfo()
        {
            Attribute = new ItemAttr()
            {
                Caption = "NoName",
                Description = "N/A",
                Unit = "N/A"
            },
        };

        public BoolValueDataViewModel() { }
        public BoolValueDataViewModel(ValueData<bool> val, BoolValueInfo inf)
        {
            this.val = val;
            this.inf = inf;
        }

        public string Name => val.Name;

        public bool Value {
            // Reads and writes the model directly, unlike the cached rawVal of the numeric view
            // model.
            get => val.Value;
            set {
                val.Value = value;
                RaisePropertyChanged(nameof(Value));
            }
        }

        public bool? Default => inf.Default;

        public string Caption => inf.Attribute.Caption;
        public string Description => inf.Attribute.Description;

        public object Clone()
        {
            // The model is copied, so setting Value on the clone leaves the source's flag. inf
            // stays shared with the source.
            var clone = (BoolValueDataViewModel)MemberwiseClone();
            clone.val = (ValueData<bool>)val.Clone();
            return clone;
        }

        #region IValueDataの実装
        string IValueData.Name { get => Name; set => throw new NotImplementedException(); }
        /// <summary>
        /// Fixed to bool rather than read from the model; ValueObj boxes the current Value.
        /// </summary>
        public global::System.Type ValueType => typeof(bool);
        public object ValueObj => Value;
        #endregion

        /// <summary>
        /// Both GetElement overloads throw NotImplementedException.
        /// </summary>
        public XElement GetElement()
        {
            throw new NotImplementedException();
        }

        public XElement GetElement(string elementName)
        {
            throw new NotImplementedException();
        }
    }
}
