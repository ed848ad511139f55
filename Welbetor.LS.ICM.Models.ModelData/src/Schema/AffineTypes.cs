using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Algorithm of the affine parameter calculation (AffineCalculateParameter.Algorithm holds its
    /// name).
    /// </summary>
    public enum AffineAlgorithm
    {
        Ver2,
        RemoveOutlier,
    }

    /// <summary>
    /// How the bead image is binarized in the affine parameter calculation
    /// (AffineCalculateParameter.ThresholdMode holds its name; "Ogma" is the default).
    /// </summary>
    public enum ThresholdMode
    {
        Ogma,
        Mean,
        ShapeModeAndConnectionMode,
    }

    /// <summary>
    /// Observation methods that take the affine parameter of another: when the parameter of
    /// Method (through the CSU or not) is calculated, it is written for each target too.
    /// </summary>
    public class AffineParameterSameMethod
    {
        public const string Element_Name = "AffineParameterSameMethod";

        public bool IsEnable { get; set; }

        public MethodType Method { get; set; }

        public bool UseCSU { get; set; }

        /// <summary>(method, through the CSU) of each target</summary>
        public List<Tuple<MethodType, bool>> TargetList { get; set; } = new List<Tuple<MethodType, bool>>();

        public static AffineParameterSameMethod GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new AffineParameterSameMethod
            {
                IsEnable = (bool?)element.Attribute(ns + nameof(IsEnable)) ?? false,
                Method = (MethodType)Enum.Parse(typeof(MethodType), element.Attribute(ns + nameof(Method)).Value),
                UseCSU = (bool?)element.Attribute(ns + nameof(UseCSU)) ?? false,
                TargetList = element.Elements(ns + "Target")
                    .Select(target => Tuple.Create((MethodType)Enum.Parse(typeof(MethodType), target.Attribute(ns + nameof(Method)).Value), (bool?)target.Attribute(ns + nameof(UseCSU)) ?? false))
                    .ToList(),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new XElement(ns + Element_Name,
                new XAttribute(ns + nameof(IsEnable), this.IsEnable),
                new XAttribute(ns + nameof(Method), this.Method),
                new XAttribute(ns + nameof(UseCSU), this.UseCSU),
                this.TargetList.Select(target => new XElement(ns + "Target", new XAttribute(ns + nameof(Method), target.Item1), new XAttribute(ns + nameof(UseCSU), target.Item2))));
        }
    }
}
