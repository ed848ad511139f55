using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// Definition of an image-analysis method: its name and kind, what it does, its parameters
    /// (each with its default value and the limits an editor keeps it in) and what it outputs.
    /// </summary>
    public class ImagingMethodInfo
    {
        /// <summary> Name of the method (the key an ImagingMethod names it by) </summary>
        public string MethodName { get; set; }

        /// <summary> Kind of the method (the step group of the analysis it belongs to) </summary>
        public AnalysisMethodType MethodType { get; set; }

        /// <summary> What the method does </summary>
        public string Description { get; set; }

        /// <summary> Relative path of a figure explaining the method (null: none) </summary>
        public string FigurePath { get; set; }

        /// <summary> What the method outputs: its default name and its kind </summary>
        public OutputObjectInfo OutputInfo { get; set; }

        /// <summary> The parameters, in their order in an ImagingMethod (inputs first) </summary>
        public List<ParamValueAndInfo> ParamValueAndInfos { get; set; } = new List<ParamValueAndInfo>();

        /// <summary>
        /// A new ImagingMethod of this definition with the default parameter values.
        /// </summary>
        public ImagingMethod ToImagingMethod()
        {
            return new ImagingMethod
            {
                MethodName = this.MethodName,
                MethodType = this.MethodType,
                OutputObjectName = this.OutputInfo?.Value,
                ParameterList = this.ParamValueAndInfos.Select(p => (IValueData)p.ValueData.Clone()).ToList(),
            };
        }

        /// <summary>
        /// The default name and the kind of a method's output.
        /// </summary>
        public class OutputObjectInfo
        {
            /// <summary> Default name of the output </summary>
            public string Value { get; set; }

            /// <summary> Kind of the output </summary>
            public EAnalysisObjectType ObjectType { get; set; }
        }
    }

    /// <summary>
    /// One parameter of an imaging method: its default value (named by the parameter) and the
    /// information an editor needs (NumericValueInfo, RangeValueInfo, BoolValueInfo,
    /// StringValueInfo or, for an input, AnalysisObjectValueInfo).
    /// </summary>
    public class ParamValueAndInfo
    {
        /// <summary> Name of the parameter </summary>
        public string ParametaName => this.ValueData.Name;

        /// <summary> Default value </summary>
        public IValueData ValueData { get; set; }

        /// <summary> Editing information of the value </summary>
        public object ValueInfo { get; set; }
    }
}
