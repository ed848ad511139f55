/*
 * Holds the timelapse wait settings, which are an enable switch, a move condition value and a
 * Z-motor location, and converts them to and from one XML element with three required attributes.
 * The constant below seeds both the field initializer and GenDefault, so new and GenDefault give
 * the same values. Clone's member-wise copy is independent because every field is a value type.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class TimelapseWaitParameter : ICloneable
    {
        public const string Element_Name = "TimelapseWaitParameter";

        // CV7K CV8K 互換 Z-Motorを19Umに上げてウエルプレートの交換受け渡し高さにする
        public const int defalt_wait_Z_motor_location = 19000;

        private bool isEnable = true;
        public bool IsEnable
        {
            get { return this.isEnable; }
            set { this.isEnable = value; }
        }
        /// <remarks>Timelapse取得規定値確認基準(XY移動確認基準)</remarks>
        private int moveConditionOfWaitTime = 1;
        public int MoveConditionOfWaitTime
        {
            get { return this.moveConditionOfWaitTime; }
            set { this.moveConditionOfWaitTime = value; }
        }

        /// <remarks>CV8K互換③取込中のZ-MotorのLocation</remarks>
        private int waitZMotorLocation = defalt_wait_Z_motor_location;
        public int WaitZMotorLocation
        {
            get { return this.waitZMotorLocation; }
            set { this.waitZMotorLocation = value; }
        }

        #region XML

        public static TimelapseWaitParameter GetInstance(XElement element)
        {
            TimelapseWaitParameter instance = new TimelapseWaitParameter();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "IsEnable", IsEnable);
            element.SetAttributeValue(ns + "MoveConditionOfWaitTime", MoveConditionOfWaitTime);
            // Each attribute written here is one that SetValuesFromXElement requires, so dropping
            // one makes later loads of the element fail.
            element.SetAttributeValue(ns + "WaitZMotorLocation", WaitZMotorLocation);

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            IsEnable = (bool)element.Attribute(ns + "IsEnable");
            // A missing attribute, or text that is not an integer, makes the cast throw.
            MoveConditionOfWaitTime = (int)element.Attribute(ns + "MoveConditionOfWaitTime");
            WaitZMotorLocation = (int)element.Attribute(ns + "WaitZMotorLocation");
        }
        #endregion
        public static TimelapseWaitParameter GenDefault()
        {
            var value = new TimelapseWaitParameter()
            {
                IsEnable = true,
                MoveConditionOfWaitTime = 1,
                WaitZMotorLocation = defalt_wait_Z_motor_location,
            };
            return value;
        }

        #region ICloneable メンバー
        public object Clone()
        {
            return MemberwiseClone() as TimelapseWaitParameter;
        }

        #endregion
    }
}
