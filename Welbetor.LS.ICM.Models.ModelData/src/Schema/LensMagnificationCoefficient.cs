/*
 * Pairs an objective lens ID and name with a decimal coefficient and round-trips the three as
 * attributes of one XML element. Equality and hashing use only ID and Name, so two instances that
 * differ only in Coefficient compare equal and hash alike. Clone returns a memberwise copy, and
 * all three fields are immutable value types or strings.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 対物レンズ倍率 名目値に対する実値の変化を倍率調整を行う時に情報として管理するための構造体
    /// </summary>
    [Serializable]
    public class LensMagnificationCoefficient : ICloneable, IEquatable<LensMagnificationCoefficient>
    {
        /// <summary>
        /// XMLエレメント名. 
        /// </summary>
        public const string Element_Name = "LensMagnificationCoefficient";

        private string id;
        private string name;

        /// <summary>対物レンズID</summary>
        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>対物レンズ名</summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private decimal coefficient;

        /// <summary>倍率調整用の係数</summary>
        public decimal Coefficient
        {
            get { return coefficient; }
            set { coefficient = value; }
        }

        /// <summary>
        /// 要素から復元する
        /// </summary>
        public static LensMagnificationCoefficient GetInstance(XElement element)
        {
            LensMagnificationCoefficient parameter = new LensMagnificationCoefficient();
            parameter.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return parameter;
        }

        /// <summary>
        /// XMLに用いるエレメントを作成する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);

            element.SetAttributeValue(ns + "ID", ID);
            // SetAttributeValue with a null value adds no attribute, so a null ID or Name is
            // written as a missing attribute and read back as null.
            element.SetAttributeValue(ns + "Name", Name);
            element.SetAttributeValue(ns + "Coefficient", Coefficient);

            return element;
        }

        /// <summary>
        /// エレメントから値を設定する
        /// </summary>
        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The string conversion yields null for a missing attribute, so ID and Name are
            // optional, whereas the decimal conversion throws ArgumentNullException, so
            // Coefficient is required.
            this.ID = (string)element.Attribute(ns + "ID");
            this.Name = (string)element.Attribute(ns + "Name");
            this.Coefficient = (decimal)element.Attribute(ns + "Coefficient");
        }

        #region overrides
        public override int GetHashCode()
        {
            // Uses XOR of the two string hashes, with 0 for null, which stays consistent with
            // Equals because both look at the same two fields.
            return (id == null ? 0 : id.GetHashCode()) ^ (name == null ? 0 : name.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            // A null or foreign-typed obj fails the type test and returns false before the typed
            // overload runs.
            return (obj is LensMagnificationCoefficient) && Equals(obj as LensMagnificationCoefficient);
        }

        public bool Equals(LensMagnificationCoefficient other)
        {
            // Fields are compared with string equality, which treats two nulls as equal. other
            // must not be null, because its fields are read without a check; the object overload
            // screens null out first.
            return this.id == other.id && this.name == other.name;
        }

        public object Clone()
        {
            return (LensMagnificationCoefficient)this.MemberwiseClone();
        }
        #endregion


        /// <summary>標準の定義データを提供する</summary>
        public static LensMagnificationCoefficient GenDefault()
        {
            // Template entry with a coefficient of 1.0.
            return new LensMagnificationCoefficient
            {
                ID = "Template",
                Name = "DefaultCoefficient",
                Coefficient = 1.0M,
            };
        }
    }
}
