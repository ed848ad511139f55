using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class ComparerOfPIDController : IEqualityComparer<PIDController>
    {
        
        /// <summary>
        /// Compares all eight properties, including the two that are not carried in XML, and
        /// returns false at the first mismatch. Neither argument may be null.
        /// </summary>
        public bool Equals(PIDController x, PIDController y)
        {
            if (x.DeviceType != y.DeviceType)
                return false;

            if (x.Ch != y.Ch)
                return false;

            if (x.ControlOn != y.ControlOn)
                return false;

            if (x.P != y.P)
                return false;

            if (x.I != y.I)
                return false;

            if (x.D != y.D)
                return false;

            if (x.ReferenceThermometerCh != y.ReferenceThermometerCh)
                return false;

            if (x.TargetTemperature_degree != y.TargetTemperature_degree)
                return false;

            return true;
        }
        
        public int GetHashCode(PIDController obj)
        {
            return GetHashCode();
        }
    }
    
    public class PIDController
    {
        
        /// <summary>
        /// Creates an instance and returns its runtime type name, PIDController, which GetXElement
        /// uses as the element name.
        /// </summary>
        public static string ClassName { get { return (new PIDController()).GetType().Name; } }


        
        public static List<PIDController> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
        {
            // Select is lazy, so CreateInstance runs for each element only when ToList enumerates,
            // and a bad element throws from this call.
            var result = elements.Select(p => CreateInstance(p, ns));
            if (result != null)
                return result.ToList();
            return null;
        }


        
        public static PIDController CreateInstance(XElement element, XNamespace ns)
        {
            var target = new PIDController();
            // DeviceType is parsed by enum name, which matches GetXElement writing the enum's
            // name. A missing attribute or an unknown name throws.
            target.DeviceType = (EPIDControlDeviceType)Enum.Parse(typeof(EPIDControlDeviceType), element.Attribute(ns + XMLUtil.GetName(() => target.DeviceType)).Value);
            // The explicit XAttribute conversions throw when the attribute is absent or its text
            // is not a valid number, so every listed attribute is required.
            target.Ch = (int)element.Attribute(ns + XMLUtil.GetName(() => target.Ch));
            target.ControlOn = (int)element.Attribute(ns + XMLUtil.GetName(() => target.ControlOn));
            target.P = (decimal)element.Attribute(ns + XMLUtil.GetName(() => target.P));
            target.I = (decimal)element.Attribute(ns + XMLUtil.GetName(() => target.I));
            target.D = (decimal)element.Attribute(ns + XMLUtil.GetName(() => target.D));
            return target;
        }

        
        public XElement GetXElement(XNamespace ns)
        {
            XElement element = new XElement(ns + ClassName);

            // SetAttributeValue writes the enum as its name and the numbers in culture-independent
            // XML form, which the casts in CreateInstance read back.
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.DeviceType), this.DeviceType);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Ch), this.Ch);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.ControlOn), this.ControlOn);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.P), this.P);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.I), this.I);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.D), this.D);
            return element;
        }



        public EPIDControlDeviceType DeviceType { get; set; }
        public int Ch { get; set; }
        public int ControlOn { get; set; }
        public decimal P { get; set; }
        public decimal I { get; set; }
        public decimal D { get; set; }
        public decimal TargetTemperature_degree { get; set; }
        public int ReferenceThermometerCh { get; set; }
    }
}
