/*
 * Holds one temperature sensor's channel, alarm limits and live readings, with XML conversion and
 * an equality comparer. CreateInstance and GetXElement carry only Ch, AlarmTemperature_degree and
 * LowAlarmTemperature_degree as namespaced attributes. As a result, CurrentTemperature_degree and
 * ThermoSensorStatus keep their defaults after a read. The comparer also compares
 * CurrentTemperature_degree, so two sensors with the same configuration compare unequal once their
 * readings differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class TemperatureSensorComparer : IEqualityComparer<TemperatureSensor>
    {
        
        /// <summary>
        /// Checks Ch, both alarm limits and the current reading, but not ThermoSensorStatus.
        /// Neither argument may be null.
        /// </summary>
        public bool Equals(TemperatureSensor x, TemperatureSensor y)
        {
            if (x.Ch != y.Ch)
                return false;

            if (x.AlarmTemperature_degree != y.AlarmTemperature_degree)
                return false;

            if (x.LowAlarmTemperature_degree != y.LowAlarmTemperature_degree)
                return false;

            if (x.CurrentTemperature_degree != y.CurrentTemperature_degree)
                return false;

            return true;
        }
        
        public int GetHashCode(TemperatureSensor obj)
        {
            return GetHashCode();
        }
    }
    
    public class TemperatureSensor
    {
       
        public static string ClassName { get { return (new TemperatureSensor()).GetType().Name; } }


        
        public static List<TemperatureSensor> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
        {
            // Parsing happens when ToList enumerates, so a missing or non-numeric attribute on any
            // element throws from this call.
            var result = elements.Select(p => CreateInstance(p, ns));
            if (result != null)
                return result.ToList();
            return null;
        }


        
        /// <summary>
        /// All three attributes are required, because the explicit decimal and int conversions
        /// throw on an absent attribute.
        /// </summary>
        public static TemperatureSensor CreateInstance(XElement element, XNamespace ns)
        {
            var target = new TemperatureSensor();
            target.Ch = (int)element.Attribute(ns + XMLUtil.GetName(() => target.Ch));
            target.AlarmTemperature_degree = (decimal)element.Attribute(ns + XMLUtil.GetName(() => target.AlarmTemperature_degree));
            target.LowAlarmTemperature_degree = (decimal)element.Attribute(ns + XMLUtil.GetName(() => target.LowAlarmTemperature_degree));
            return target;
        }

        
        public XElement GetXElement(XNamespace ns)
        {
            // The element is named after the class via ClassName, in the namespace passed in, and
            // its attributes use the same namespace.
            XElement element = new XElement(ns + ClassName);

            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Ch), this.Ch);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.AlarmTemperature_degree), this.AlarmTemperature_degree);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.LowAlarmTemperature_degree), this.LowAlarmTemperature_degree);
            return element;
        }



        public int Ch { get; set; }
        public decimal AlarmTemperature_degree { get; set; }
        public decimal LowAlarmTemperature_degree { get; set; }
        public decimal CurrentTemperature_degree { get; set; }

        public EThermoSensorStatus ThermoSensorStatus { get; set; }
    }
}
