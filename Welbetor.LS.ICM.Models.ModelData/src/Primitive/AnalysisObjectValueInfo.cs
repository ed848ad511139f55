using System;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// Kind of the data an analysis step reads or makes. The values are flags: a step offers an
    /// input whose kind shares a flag with the kind it requires, so a channel's source image
    /// (Virtual) serves where an Image is required, and an object setting's result (Object,
    /// ObjectDetect) where a DetectionObject is.
    /// </summary>
    [Flags]
    public enum EAnalysisObjectType
    {
        Image = 0x01,
        DetectionObject = 0x02,
        DetectionXY = 0x04,
        Virtual = 0x08 | Image,
        Object = 0x10 | DetectionObject,
        ObjectDetect = 0x20 | DetectionObject,
    }

    /// <summary>
    /// A string parameter that names an analysis object (an image or a detection result), with
    /// the kind of object it must name.
    /// </summary>
    public class AnalysisObjectValueInfo : StringValueInfo
    {
        /// <summary> Kind of the object the parameter names </summary>
        public EAnalysisObjectType ObjectType { get; set; }
    }
}
