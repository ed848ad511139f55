/*
 * Presents an int, double or decimal model value as a single decimal for editing. Input is rounded
 * to the configured decimal places and checked with the constraint delegate supplied by
 * NumericValueInfo. Each typed constructor stores the model object and picks a matching setValue
 * delegate, which converts the decimal, writes it into the model and reports whether the
 * constraint holds. The Value setter then records or clears a message in the errors dictionary,
 * which IDataErrorInfo reads through Error and the indexer. rawVal caches the decimal shown to the
 * view, separately from the stored model value. A static counter numbers every instance and every
 * clone.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.OperationWindowICM.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Models.ModelData;
using System.Windows;
using GalaSoft.MvvmLight;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 認識用数値ビューモデルクラス
    /// </summary>
    public class NumericValueDataViewModel : ViewModelBase, IDataErrorInfo, ICloneable, IValueData
    {
        /// <summary>
        /// 実体となる値
        /// </summary>
        protected object val;
        /// <summary>
        /// 数値の情報
        /// </summary>
        protected NumericValueInfo inf;
        /// <summary>
        /// ビューモデルのインスタンスの通し番号
        /// </summary>
        public int InstanceSerialNo { get; set; }
        /// <summary>
        /// ビューモデルのインスタンスの総生成数
        /// </summary>
        private static int totalInstanceNewCount = 0;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NumericValueDataViewModel()
        {
            // This constructor leaves val null and setValue unset, so Name, the Value setter,
            // ValueType and ValueObj need one of the typed constructors.
            int _default = 100;
            val = null;
            inf = new NumericValueInfo()
            {
                Default = _default,
                Minimum = 0,
                Maximum = 1000,
                DecimalPlaces = 1,
                Value = 25,
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },

            };
            errors = new Dictionary<string, string>();
            // Increments the shared counter and takes its new value, so the first instance created
            // gets 1, the next 2, and so on.
            InstanceSerialNo = totalInstanceNewCount += 1;

        }

        /// <summary>
        /// 小数型の値を実体にするコンストラクタ
        /// </summary>
        /// <param name="val"></param>
        /// <param name="inf"></param>
        public NumericValueDataViewModel(ValueData<decimal> val, NumericValueInfo inf)
        {
            int _default = 100;
            this.val = null;
            this.inf = new NumericValueInfo()
            {
                Default = _default,
                Minimum = 0,
                Maximum = 1000,
                DecimalPlaces = 1,
                Value = 25,
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },

            };
            errors = new Dictionary<string, string>();
            InstanceSerialNo = totalInstanceNewCount += 1;

            this.val = val;
            // rawVal starts from the model's current value with no rounding or constraint check,
            // so errors stays empty and IsErrorOccuring is false until Value is first set.
            this.rawVal = val.Value;
            this.inf = inf;
            // Binds the setter matching the model's element type; Value relies on this delegate to
            // write the model.
            setValue = setValueDecimal;
        }

        /// <summary>
        /// 整数型の値を実体にするコンストラクタ
        /// </summary>
        /// <param name="val"></param>
        /// <param name="inf"></param>
        public NumericValueDataViewModel(ValueData<int> val, NumericValueInfo inf)
        {
            int _default = 100;
            this.val = null;
            this.inf = new NumericValueInfo()
            {
                Default = _default,
                Minimum = 0,
                Maximum = 1000,
                DecimalPlaces = 1,
                Value = 25,
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },

            };
            errors = new Dictionary<string, string>();
            InstanceSerialNo = totalInstanceNewCount += 1;
            this.val = val;
            this.rawVal = val.Value;
            this.inf = inf;
            setValue = setValueInt;
        }

        /// <summary>
        /// 浮動小数型の値を実体にするコンストラクタ
        /// </summary>
        /// <param name="val"></param>
        /// <param name="inf"></param>
        public NumericValueDataViewModel(ValueData<double> val, NumericValueInfo inf)
        {
            int _default = 100;
            this.val = null;
            this.inf = new NumericValueInfo()
            {
                Default = _default,
                Minimum = 0,
                Maximum = 1000,
                DecimalPlaces = 1,
                Value = 25,
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },

            };
            errors = new Dictionary<string, string>();
            InstanceSerialNo = totalInstanceNewCount += 1;
            this.val = val;
            // The explicit double-to-decimal conversion throws OverflowException for NaN, infinity
            // or a magnitude beyond the decimal range.
            this.rawVal = (decimal)val.Value;
            this.inf = inf;
            setValue = setValueDouble;
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name
        {
            // Goes through IValueData so one getter serves the int, double and decimal models
            // alike.
            get { return ((IValueData)val).Name; }
        }

        /// <summary>
        /// 小数型の値を設定するデリゲート
        /// </summary>
        private Func<decimal, bool> setValue;

        /// <summary>
        /// 小数型の値を設定する
        /// </summary>
        /// <param name="_value"></param>
        /// <returns></returns>
        private bool setValueDecimal(decimal _value)
        {
            (val as ValueData<decimal>).Value = _value;
            // The value is stored even when the constraint fails; only the returned flag reports
            // the failure.
            return Constraint(_value);
        }

        /// <summary>
        /// 整数型の値を設定する
        /// </summary>
        /// <param name="_value"></param>
        /// <returns></returns>
        private bool setValueInt(decimal _value)
        {
            // Rounds to the nearest integer, with halves away from zero (2.5 becomes 3, -2.5
            // becomes -3).
            var _valueInt = (int)Math.Round(_value, MidpointRounding.AwayFromZero);
            (val as ValueData<int>).Value = _valueInt;
            // The constraint is checked against the integer that gets stored.
            return Constraint(_valueInt);
        }

        /// <summary>
        /// 浮動小数型の値を設定する
        /// </summary>
        /// <param name="_value"></param>
        /// <returns></returns>
        private bool setValueDouble(decimal _value)
        {
            (val as ValueData<double>).Value = (double)_value;
            // The constraint sees the decimal, not the double that was actually stored.
            return Constraint(_value);
        }

        /// <summary>
        /// 実体となる値
        /// 数値情報で定義した小数点以下桁数にまるめる
        /// </summary>
        private decimal rawVal;
        public decimal Value
        {
            get { return rawVal; }
            set
            {

                // 数値情報で定義した小数点以下桁数にまるめる
                value = Math.Round(value, this.DecimalPlaces);

                // With one decimal place, setting 2.45 rounds to 2.4 (Math.Round defaults to
                // rounding halves to even). An int model then stores 2 and checks 2. The "Value"
                // key keeps either null or ConstraintText, so it stays present after the first
                // set.
                if (setValue(value))
                    errors["Value"] = null;
                else
                    errors["Value"] = ConstraintText;
                // rawVal keeps the rounded decimal even when the model stored a coarser value or
                // the constraint failed, so the view shows the entered number after rounding.
                rawVal = value;
                RaisePropertyChanged("Value");
                // Error and IsErrorOccuring are derived from errors, so both are notified along
                // with Value.
                RaisePropertyChanged("Error");
                RaisePropertyChanged("IsErrorOccuring");
            }
        }

        /// <summary>
        /// 小数点以下の桁数
        /// </summary>
        public int DecimalPlaces
        {
            get { return inf.DecimalPlaces; }
        }

        /// <summary>
        /// 値の最小値
        /// </summary>
        public decimal Minimum
        {
            get { return inf.Minimum; }
        }

        /// <summary>
        /// 値の最大値
        /// </summary>
        public decimal Maximum
        {
            get { return inf.Maximum; }
        }

        /// <summary>
        /// 初期値
        /// </summary>
        public decimal? Default
        {
            get { return inf.Default; }
        }

        /// <summary>
        /// 項目キャプション
        /// </summary>
        public string Caption
        {
            get { return inf.Attribute.Caption; }
        }

        /// <summary>
        /// 項目説明文
        /// </summary>
        public string Description
        {
            get { return inf.Attribute.Description; }
        }

        /// <summary>
        /// 単位付加フラグ
        /// </summary>
        public bool WithUnit
        {
            // The placeholder unit "N/A" counts as a unit here; only a null or empty unit gives
            // false.
            get { return string.IsNullOrEmpty(Unit) == false; }
        }

        /// <summary>
        /// 単位
        /// </summary>
        public string Unit
        {
            get { return inf.Attribute.Unit; }
        }

        /// <summary>
        /// 画像収集時のガンマ値
        /// </summary>
        public decimal Gamma
        {
            get { return inf.Gamma; }
            // inf is shared with clones made by Clone, so a new Gamma set here is also seen by the
            // original and every clone.
            set { inf.Gamma = value; }
        }

        /// <summary>
        /// 審査メソッド
        /// </summary>
        public Func<decimal, bool> Constraint
        {
            get { return inf.Constraint; }
        }

        /// <summary>
        /// 制約に合致しなったときに表示するメッセージ
        /// </summary>
        public string ConstraintText
        {
            get { return inf.ConstraintText; }
        }

        /// <summary>
        /// エラー発生有無
        /// </summary>
        public bool IsErrorOccuring
        {
            get
            {
                // Entries holding null mean a check passed, so only non-null messages count as
                // errors.
                return errors.Values.Where(v => (v != null)).Count() > 0;
            }
        }

        /// <summary>
        /// エラー記録
        /// </summary>
        private Dictionary<string, string> errors;

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string Error
        {
            get
            {
                StringBuilder e = new StringBuilder();
                // The query is deferred and runs again for Count below; each message is followed
                // by one space, so messages "A" and "B" give "A B ".
                IEnumerable<string> mesages = from val in errors.Values where val != null select val;

                foreach (string message in mesages)
                {
                    e.Append(message + " ");
                }

                // Returns null rather than an empty string when no message is present.
                if (mesages.Count() > 0)
                    return e.ToString();
                else
                    return null;
            }
        }

        /// <summary>
        /// エラー
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[string columnName]
        {
            get
            {
                string message = null;
                // An unknown column name leaves message null; only the "Value" key is ever
                // written.
                errors.TryGetValue(columnName, out message);

                return message;
            }
        }

        /// <summary>
        /// クローンメソッド
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone leaves the clone sharing inf and the errors dictionary with the
            // original, and its setValue still points at the original instance.
            NumericValueDataViewModel clone = (NumericValueDataViewModel)MemberwiseClone();
            // Each clone gets a new serial number from the same counter as constructors.
            clone.InstanceSerialNo = totalInstanceNewCount += 1;

            // Copies the model and rebinds setValue to the clone, so writes through the clone go
            // to its own copy. When val is null, no branch matches and the clone keeps the
            // original's delegate.
            if (val is ValueData<decimal>)
            {
                clone.val = (val as ValueData<decimal>).Clone();
                clone.setValue = clone.setValueDecimal;
            }
            if (val is ValueData<double>)
            {
                clone.val = (val as ValueData<double>).Clone();
                clone.setValue = clone.setValueDouble;
            }
            if (val is ValueData<int>)
            {
                clone.val = (val as ValueData<int>).Clone();
                clone.setValue = clone.setValueInt;
            }

            return clone;
        }

        #region インターフェイスの明示的実装

        //  IValueData
        string IValueData.Name
        {
            get { return ((IValueData)val).Name; }
            set { throw new NotImplementedException(); }
        }

        public Type ValueType
        {
            // Reports the model's own type (int, double or decimal), not the decimal exposed by
            // Value.
            get { return ((IValueData)val).ValueType; }
        }

        public object ValueObj
        {
            // Read from the model, so for an int model this can differ from Value: 2 instead of
            // 2.4.
            get { return ((IValueData)val).ValueObj; }
        }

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
}
