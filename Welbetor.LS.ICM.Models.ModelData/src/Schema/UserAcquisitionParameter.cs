/*
 * Wraps a TimelapseWaitParameter as the only child of one XML element and hands reading, writing
 * and default creation to that class.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class UserAcquisitionParameter : ICloneable
    {
        public const string Element_Name = "UserAcquisitionParameter";
        private TimelapseWaitParameter timelapseWaitParameter;
        public TimelapseWaitParameter TimelapseWaitParameter { get => this.timelapseWaitParameter; set => this.timelapseWaitParameter = value; }


        #region XML

        public static UserAcquisitionParameter GetInstance(XElement element)
        {
            UserAcquisitionParameter instance = new UserAcquisitionParameter();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement root = new XElement(ns + Element_Name);

            // TimelapseWaitParameter must be non-null here. new leaves it null, while GenDefault
            // and GetInstance fill it.
            root.Add(this.TimelapseWaitParameter.GetElement());
            return root;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // A missing child element hands null to TimelapseWaitParameter.GetInstance, whose
            // first attribute read then fails.
            this.TimelapseWaitParameter = ModelData.Schema.TimelapseWaitParameter.GetInstance(element.Element(ns + TimelapseWaitParameter.Element_Name));
        }
        #endregion
        public static UserAcquisitionParameter GenDefault()
        {
            var value = new UserAcquisitionParameter()
            {
                TimelapseWaitParameter = ModelData.Schema.TimelapseWaitParameter.GenDefault(),
            };
            return value;
        }

        #region ICloneable メンバー
        public object Clone()
        {
            var value = MemberwiseClone() as UserAcquisitionParameter;
            // The nested parameter is cloned too, so edits through the copy leave the original's
            // wait settings unchanged. The original must hold a non-null TimelapseWaitParameter.
            value.TimelapseWaitParameter = this.TimelapseWaitParameter.Clone() as TimelapseWaitParameter;
            return value;

        }
        #endregion
    }
}
