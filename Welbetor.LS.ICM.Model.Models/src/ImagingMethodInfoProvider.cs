/*
 * Builds a fixed catalogue of image-analysis method definitions once, when the type is first used.
 * Each Define call pairs a method name, method type, output object type and description with
 * parameter descriptors made by Input, Numeric or Range, and all three use Attribute for the name,
 * caption and unit. The list is then indexed by method name into MethodInfoDic, which
 * GetImagingMethodInfo reads, while GetImagingMethodInfoDefines returns the list itself. Static
 * field initializers run in textual order, so defines must stay above MethodInfoDic, and two
 * entries with the same name would make ToDictionary throw during type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.Analysis
{
    /// <summary>
    /// The image-analysis methods an object detection or a link may use: for each, its kind, its
    /// parameters with their defaults and limits, and its output. An object detection runs its
    /// methods group by group (see the grouping rules of the analysis editor): image corrections
    /// and filters, detection of objects, combining of objects, reading the objects as regions,
    /// then shaping and selecting the regions. Links relate the objects of two detections.
    /// </summary>
    public class ImagingMethodInfoProvider
    {
        /// <summary>Name of a method's first input parameter</summary>
        public const string Input_Name = "Input";

        /// <summary>Name of a method's second input parameter</summary>
        public const string Input2_Name = "Input2";

        /// <summary>
        /// Each entry's output value is its own method name, set by Define. Numeric takes minimum,
        /// maximum, default and decimal places, so Sigma runs from 0.1 to 20, starts at 1 and shows
        /// one decimal place. Range takes limits and then the default begin and end, so Area allows
        /// 0 to 1,000,000 px and starts as 10 to 100,000. The four link methods declare no input,
        /// and the two Neighbor methods carry only a Distance.
        /// </summary>
        private static readonly List<ImagingMethodInfo> defines = new List<ImagingMethodInfo>
        {
            Define("BackgroundSubtraction", AnalysisMethodType.Correction, EAnalysisObjectType.Image,
                "Subtracts the background, taken as the local minimum within the radius, from the image.",
                Input(EAnalysisObjectType.Image),
                Numeric("Radius", "Radius", "px", 1, 200, 20, 0)),
            Define("GaussianFilter", AnalysisMethodType.FilterManipulate, EAnalysisObjectType.Image,
                "Smooths the image with a Gaussian of the given sigma.",
                Input(EAnalysisObjectType.Image),
                Numeric("Sigma", "Sigma", "px", 0.1m, 20, 1, 1)),
            Define("Threshold", AnalysisMethodType.ObjectDetect, EAnalysisObjectType.DetectionObject,
                "Detects the pixels whose intensity is at or above the threshold as objects.",
                Input(EAnalysisObjectType.Image),
                Numeric("Threshold", "Threshold", "", 0, 65535, 1000, 0)),
            Define("And", AnalysisMethodType.ObjectSynthesis, EAnalysisObjectType.DetectionObject,
                "Keeps the parts of the objects that both inputs detect.",
                Input(EAnalysisObjectType.DetectionObject),
                Input(EAnalysisObjectType.DetectionObject, Input2_Name)),
            Define("Or", AnalysisMethodType.ObjectMerge, EAnalysisObjectType.DetectionObject,
                "Merges the objects of both inputs.",
                Input(EAnalysisObjectType.DetectionObject),
                Input(EAnalysisObjectType.DetectionObject, Input2_Name)),
            Define("Labeling", AnalysisMethodType.ObjectRead, EAnalysisObjectType.DetectionXY,
                "Reads each connected part of the objects as one region.",
                Input(EAnalysisObjectType.DetectionObject)),
            Define("FillUp", AnalysisMethodType.Binarize, EAnalysisObjectType.DetectionXY,
                "Fills the holes inside each region.",
                Input(EAnalysisObjectType.DetectionXY)),
            Define("ExcludeEdge", AnalysisMethodType.Binarize, EAnalysisObjectType.DetectionXY,
                "Removes the regions that touch the edge of the image.",
                Input(EAnalysisObjectType.DetectionXY)),
            Define("AreaFilter", AnalysisMethodType.BinarizeDetectFilter, EAnalysisObjectType.DetectionXY,
                "Keeps the regions whose area is within the range.",
                Input(EAnalysisObjectType.DetectionXY),
                Range("Area", "Area", "px", 0, 1000000, 10, 100000)),
            Define("Include", AnalysisMethodType.RelatedObjectChecking, EAnalysisObjectType.DetectionXY,
                "Links each object to the one object of the parent that contains it."),
            Define("IncludeToMany", AnalysisMethodType.RelatedObjectChecking, EAnalysisObjectType.DetectionXY,
                "Links all the objects that a parent object contains to it."),
            Define("Neighbor", AnalysisMethodType.RelatedObjectChecking, EAnalysisObjectType.DetectionXY,
                "Links each object to the nearest object of the parent within the distance.",
                Numeric("Distance", "Distance", "px", 0, 1000, 10, 0)),
            Define("NeighborToMany", AnalysisMethodType.RelatedObjectChecking, EAnalysisObjectType.DetectionXY,
                "Links all the objects within the distance of a parent object to it.",
                Numeric("Distance", "Distance", "px", 0, 1000, 10, 0)),
        };

        /// <summary>
        /// The method definitions by method name.
        /// </summary>
        public static readonly Dictionary<string, ImagingMethodInfo> MethodInfoDic = defines.ToDictionary(info => info.MethodName);

        /// <summary>
        /// All method definitions.
        /// </summary>
        public static IEnumerable<ImagingMethodInfo> GetImagingMethodInfoDefines()
        {
            // The same list object supplies MethodInfoDic's values, so both expose the same
            // ImagingMethodInfo instances, and a change made to a definition through one is seen
            // through the other.
            return defines;
        }

        /// <summary>
        /// The definition of the method methodName (KeyNotFoundException for an unknown name).
        /// </summary>
        public static ImagingMethodInfo GetImagingMethodInfo(string methodName)
        {
            // The dictionary uses the default ordinal, case-sensitive string comparer, so
            // "gaussianfilter" is not found, and a null name throws ArgumentNullException.
            return MethodInfoDic[methodName];
        }

        /// <summary>
        /// params keeps the parameters in call order, which becomes the order of
        /// ParamValueAndInfos, so And and Or list Input before Input2. A call with no parameters
        /// gets an empty list, not null.
        /// </summary>
        private static ImagingMethodInfo Define(string name, AnalysisMethodType type, EAnalysisObjectType outputType, string description, params ParamValueAndInfo[] parameters)
        {
            return new ImagingMethodInfo
            {
                MethodName = name,
                MethodType = type,
                Description = description,
                OutputInfo = new ImagingMethodInfo.OutputObjectInfo { Value = name, ObjectType = outputType },
                ParamValueAndInfos = parameters.ToList(),
            };
        }

        /// <summary>
        /// The parameter name serves as the value name, the attribute name and the caption, with no
        /// unit. Passing Input2_Name makes the second input of a two-input method.
        /// </summary>
        private static ParamValueAndInfo Input(EAnalysisObjectType type, string name = Input_Name)
        {
            return new ParamValueAndInfo
            {
                // An empty input is the previous step's output.
                ValueData = new ValueData<string> { Name = name, Value = string.Empty },
                ValueInfo = new AnalysisObjectValueInfo { ObjectType = type, Default = string.Empty, Attribute = Attribute(name, name, "") },
            };
        }

        /// <summary>
        /// The one value argument becomes the stored value, the Default and the info's current
        /// Value, so a fresh definition starts at its default. For example, Threshold starts at
        /// 1000 within 0 to 65535 and has no decimals.
        /// </summary>
        private static ParamValueAndInfo Numeric(string name, string caption, string unit, decimal minimum, decimal maximum, decimal value, int decimalPlaces)
        {
            return new ParamValueAndInfo
            {
                ValueData = new ValueData<decimal> { Name = name, Value = value },
                ValueInfo = new NumericValueInfo { Minimum = minimum, Maximum = maximum, Default = value, Value = value, DecimalPlaces = decimalPlaces, Attribute = Attribute(name, caption, unit) },
            };
        }

        /// <summary>
        /// begin and end are both the starting Min and Max of the value and the BeginDefault and
        /// EndDefault of the info. minimum and maximum bound the whole range.
        /// </summary>
        private static ParamValueAndInfo Range(string name, string caption, string unit, decimal minimum, decimal maximum, decimal begin, decimal end)
        {
            return new ParamValueAndInfo
            {
                ValueData = new ValueData<MinMax<decimal>> { Name = name, Value = new MinMax<decimal> { Min = begin, Max = end } },
                ValueInfo = new RangeValueInfo { Minimum = minimum, Maximum = maximum, BeginDefault = begin, EndDefault = end, Attribute = Attribute(name, caption, unit) },
            };
        }

        /// <summary>
        /// The description repeats the caption.
        /// </summary>
        private static ItemAttr Attribute(string name, string caption, string unit)
        {
            return new ItemAttr { Name = name, Caption = caption, Unit = unit, Description = caption };
        }
    }
}
