/*
 * Exposes a string model value and its StringValueInfo to bindings, writing edits straight into
 * the caller's ValueData<string> and raising a change notification. A placeholder value and info
 * let a parameterless instance, or one built with null arguments, answer its getters. Error
 * reporting reads a private errors dictionary through IsErrorOccuring, Error and the indexer.
 * Clone is a shallow copy that keeps all references.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Models.ModelData;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 文字列用ビューモデルクラス
    /// </summary>
    public class StringValueDataViewModel : ViewModelBase, ICloneable
    {
        /// <summary>
        /// 文字列
        /// </summary>
        protected ValueData<string> val;
        /// <summary>
        /// 文字列情報
        /// </summary>
        private StringValueInfo inf;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public StringValueDataViewModel()
        {
            // Placeholders so Name, Caption and Description answer without a model.
            val = new ValueData<string>() { Name = "NoName" };
            inf = new StringValueInfo()
            {
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },
            };
            errors = new Dictionary<string, string>();
        }

        /// <summary>
        /// 文字列を実体にするコンストラクタ
        /// </summary>
        /// <param name="val"></param>
        /// <param name="inf"></param>
        public StringValueDataViewModel(ValueData<string> val, StringValueInfo inf)
        {
            this.val = new ValueData<string>() { Name = "NoName" };
            this.inf = new StringValueInfo()
            {
                Attribute = new ItemAttr() { Caption = "NoName", Description = "N/A", Unit = "N/A" },
            };
            errors = new Dictionary<string, string>();
            // Unlike the bool view model, a null argument keeps the placeholder instead of
            // replacing it.
            if (val != null)
                this.val = val;
            if (inf != null)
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
        /// 文字列
        /// </summary>
        public string Value
        {
            get { return val.Value; }
            set
            {
                // Writes into the model object without any check, so other holders of the same
                // ValueData see the new text.
                val.Value = value;
                RaisePropertyChanged("Value");
            }
        }

        /// <summary>
        /// 初期値
        /// </summary>
        public string Default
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
                // True when any entry holds a non-null message.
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

                // Every entry is joined, null ones included, each followed by a space: one message
                // "X" gives "X ", a null entry adds " " alone, and an empty dictionary gives an
                // empty string rather than null.
                foreach (string messeage in errors.Values)
                {
                    e.Append(messeage + " ");
                }

                return e.ToString();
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
                string messege = null;
                // An unknown key leaves messege null, which reports no error for that column.
                errors.TryGetValue(columnName, out messege);

                return messege;
            }
        }

        /// <summary>
        /// クローン
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone keeps the runtime type, so a subclass instance clones as that
            // subclass. The clone shares val, inf and errors with the original, so setting Value
            // on a clone changes the original's model too.
            return (StringValueDataViewModel)base.MemberwiseClone();
        }
    }
}
