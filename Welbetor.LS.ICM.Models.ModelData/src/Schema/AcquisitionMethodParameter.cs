using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// How one observation method is acquired for a focus or search step: light power,
    /// exposure, binning and camera gain (a gain value or a selected gain).
    /// </summary>
    [Serializable]
    public class AcquisitionMethodParameter : ICloneable
    {
        public const string Element_Name = "AcquisitionMethodParameter";

        public MethodType Method { get; set; }

        public decimal Power { get; set; }

        /// <summary> Exposure time [ms] </summary>
        public int Exposure { get; set; }

        public int Binning { get; set; } = 1;

        public GainValueParameter GainValue { get; set; }

        public GainSelectParameter GainSelect { get; set; }

        /// <summary>
        /// The gain in use: the selected gain when there is one, else the gain value. Setting it
        /// keeps the gain as the kind it is.
        /// </summary>
        public IGainParameter Gain
        {
            get
            {
                return GainSelect != null ? (IGainParameter)GainSelect : GainValue;
            }

            set
            {
                GainSelect = value as GainSelectParameter;
                GainValue = value as GainValueParameter;
            }
        }

        public static AcquisitionMethodParameter GetInstance(XElement element)
        {
            var parameter = new AcquisitionMethodParameter();
            parameter.SetValues(element);
            return parameter;
        }

        /// <summary> Reads the method, power, exposure, binning and gain from element </summary>
        protected void SetValues(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            this.Method = (MethodType)Enum.Parse(typeof(MethodType), element.Attribute(ns + nameof(Method)).Value);
            this.Power = (decimal)element.Attribute(ns + nameof(Power));
            this.Exposure = (int)(decimal)element.Attribute(ns + nameof(Exposure));
            this.Binning = (int)element.Attribute(ns + nameof(Binning));
            XElement gain = element.Element(ns + GainParameterIO.Element_Name);
            this.Gain = gain == null ? null : GainParameterIO.GetInstance(gain);
        }

        public XElement GetElement()
        {
            return this.GetElement(Element_Name);
        }

        /// <summary> The element of name elementName holding the values </summary>
        protected XElement GetElement(string elementName)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + elementName);
            element.SetAttributeValue(ns + nameof(Method), this.Method);
            element.SetAttributeValue(ns + nameof(Power), this.Power);
            element.SetAttributeValue(ns + nameof(Exposure), this.Exposure);
            element.SetAttributeValue(ns + nameof(Binning), this.Binning);
            if (this.Gain != null)
            {
                element.Add(GainParameterIO.GetElement(this.Gain));
            }
            return element;
        }

        public object Clone()
        {
            var clone = (AcquisitionMethodParameter)this.MemberwiseClone();
            clone.GainValue = (GainValueParameter)this.GainValue?.Clone();
            clone.GainSelect = (GainSelectParameter)this.GainSelect?.Clone();
            return clone;
        }
    }

    /// <summary>
    /// The acquisition parameters of a focus or search step, one for each observation method.
    /// </summary>
    [Serializable]
    public class AcquisitionMethodParameterList : List<AcquisitionMethodParameter>, ICloneable
    {
        public virtual object Clone()
        {
            var clone = (AcquisitionMethodParameterList)Activator.CreateInstance(GetType());
            clone.AddRange(this.Select(item => (AcquisitionMethodParameter)item.Clone()));
            return clone;
        }
    }

    /// <summary>
    /// Acquisition parameters of the sample Z search, with the defaults of each machine.
    /// </summary>
    [Serializable]
    public class ZSearchParameter : AcquisitionMethodParameterList
    {
        public const string Element_Name = "ZSearchParameter";

        /// <summary>
        /// One parameter each method (a channel's method, None included): power 10 %, exposure 100 ms, the largest binning the camera
        /// offers, gain 0 (the first choice of a camera choosing its gain by index, the value 0 of one setting it by value)
        /// </summary>
        private static ZSearchParameter GenDefault(int[] availableBinnings)
        {
            int binning = availableBinnings != null && availableBinnings.Length > 0 ? availableBinnings.Max() : 1;
            var parameter = new ZSearchParameter();
            parameter.AddRange(Enum.GetValues(typeof(MethodType)).Cast<MethodType>().Select(method => new AcquisitionMethodParameter
            {
                Method = method,
                Power = 10,
                Exposure = 100,
                Binning = binning,
                GainSelect = new GainSelectParameter { Index = 0 },
            }));
            return parameter;
        }

        public static ZSearchParameter GenDefault_ICM(int[] availableBinnings)
        {
            return GenDefault(availableBinnings);
        }

        public static ZSearchParameter GenDefault_SS2000(int[] availableBinnings)
        {
            return GenDefault(availableBinnings);
        }

        /// <summary> The CV1000's cameras do not bin for the search </summary>
        public static ZSearchParameter GenDefault_CV1000()
        {
            return GenDefault(new[] { 1 });
        }

        public static ZSearchParameter GetInstance(XElement element)
        {
            var parameter = new ZSearchParameter();
            parameter.AddRange(element.Elements(ICMSchemaUtil.NS + AcquisitionMethodParameter.Element_Name).Select(AcquisitionMethodParameter.GetInstance));
            return parameter;
        }

        public XElement GetElement()
        {
            return new XElement(ICMSchemaUtil.NS + Element_Name, this.Select(item => item.GetElement()));
        }
    }

    public static class MethodTypeExtensions
    {
        /// <summary> The method a parameter list is keyed by; each method of the enum is its own base. </summary>
        public static MethodType AsBase(this MethodType method)
        {
            return method;
        }

        /// <summary> The method lights the sample with the bright-field lamp </summary>
        public static bool UsesLamp(this MethodType method)
        {
            return method == MethodType.BrightField || method == MethodType.PhaseContrast || method == MethodType.DPC;
        }
    }
}
