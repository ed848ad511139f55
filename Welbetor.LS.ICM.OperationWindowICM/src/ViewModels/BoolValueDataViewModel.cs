/*
 * Exposes a boolean model value and its descriptive info to bindings, and raises a change
 * notification when Value is written. The value lives in a ValueData<bool> passed in by the
 * caller, so writes go straight into that model object. Caption, description and default are read
 * from the BoolValueInfo. Clone gives an independent value copy that still shares the info. Only
 * the read side of IValueData is usable: setting the name or asking for an XML element throws
 * NotImplementedException.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System;
using Welbetor.LS.ICM.Models.ModelData;
using GalaSoft.MvvmLight;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 論理値用ビューモデルクラス
    /// </summary>
    public class BoolValueDataViewModel : ViewModelBase, ICloneable, IValueData
    {
        /// <summary>
        /// 論理値
        /// </summary>
        private ValueData<bool> val;

        /// <summary>
        /// 論理値情報
        /// </summary>
        private BoolValueInfo inf;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BoolValueDataViewModel()
        {
            // Placeholder value and info let every getter answer on an instance built without
            // arguments.
            val = new ValueData<bool>() { Name = "NoName" };
            inf = new BoolValueInfo()
            {
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },
            };
        }

        /// <summary>
        /// 論理値を実体とするインスタンスのコンストラクタ
        /// </summary>
        /// <param name="val"></param>
        /// <param name="inf"></param>
        public BoolValueDataViewModel(ValueData<bool> val, BoolValueInfo inf)
        {
            this.val = new ValueData<bool>() { Name = "NoName" };
            this.inf = new BoolValueInfo()
            {
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },
            };
            // Both arguments are required: the placeholders above are overwritten even by null,
            // and a null then surfaces as a NullReferenceException in Name, Value or the info
            // getters.
            this.val = val;
            this.inf = inf;
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name
        {
            get { return val.Name; }
        }

        /// <summary>
        /// 論理値
        /// </summary>
        public bool Value
        {
            get { return val.Value; }
            set
            {
                // Writes into the model object itself, so every other holder of the same ValueData
                // sees the new flag.
                val.Value = value;
                RaisePropertyChanged("Value");
            }
        }

        /// <summary>
        /// 初期値
        /// </summary>
        public bool? Default
        {
            // Null when the info defines no initial value.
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
        /// clone method
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The model is copied, so setting Value on the clone leaves the original's flag. inf
            // stays shared with the original.
            BoolValueDataViewModel clone = (BoolValueDataViewModel)base.MemberwiseClone();
            clone.val = (ValueData<bool>)val.Clone();

            return clone;
        }

        #region インターフェイスの明示的実装

        //  IValueData
        string IValueData.Name
        {
            get { return Name; }
            set { throw new NotImplementedException(); }
        }

        public Type ValueType
        {
            get { return typeof(bool); }
        }

        public object ValueObj
        {
            // Boxes the current flag, so callers of the interface get an object holding true or
            // false.
            get { return Value; }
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
