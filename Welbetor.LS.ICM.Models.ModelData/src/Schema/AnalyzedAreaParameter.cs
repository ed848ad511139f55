using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary> How the areas of the next measurement are placed from the analysed objects </summary>
    public enum AreaDeterminationMethod
    {
        /// <summary> An area centred on each target object </summary>
        TargetCenter,
        /// <summary> A grid of fields over the wells that hold target objects </summary>
        GridPattern,
    }

    /// <summary> Order in which target objects are taken </summary>
    public enum TargetSortType
    {
        Size,
        Intensity,
        Random,
    }

    /// <summary> How the fields of a grid pattern are picked </summary>
    public enum GridPatternFieldSelectMode
    {
        /// <summary> The fields that hold the most objects, up to MaxFieldNumber </summary>
        Number,
        /// <summary> Every field of the grid </summary>
        All,
    }

    /// <summary> Areas centred on the target objects </summary>
    [Serializable]
    public class ObjectCenterParameter : ICloneable
    {
        public TargetSortType TargetSort { get; set; } = TargetSortType.Size;
        public bool IsLargeObjects { get; set; }
        public bool IsAllowIntersectingFields { get; set; }
        public bool IsLimitMaxNumAreas { get; set; }
        public int LimitMaxNumAreasCount { get; set; } = 100;
        public bool IsOptimizedZCalculation { get; set; }
        public decimal ZBottomOffset { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary> Fields laid as a grid over the wells that hold target objects </summary>
    [Serializable]
    public class GridPatternParameter : ICloneable
    {
        public GridPatternFieldSelectMode FieldSelectMode { get; set; } = GridPatternFieldSelectMode.Number;
        public int MaxFieldNumber { get; set; } = 10;
        public int MinObjectNumberInWell { get; set; } = 1;
        public bool IsThresholdObjectNumber { get; set; }
        public int MinThresholdObjectNumber { get; set; } = 1;
        public int MaxThresholdObjectNumber { get; set; } = 100;

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Where a measurement that follows an analysis (a target search) takes its areas: from the
    /// analysed objects, by one of the two methods.
    /// </summary>
    [Serializable]
    public class AnalyzedAreaParameter : ICloneable
    {
        public AreaDeterminationMethod AreaDeterminationMethod { get; set; } = AreaDeterminationMethod.TargetCenter;
        public bool IsAllowIntersectingWellEdge { get; set; }
        public ObjectCenterParameter ObjectCenterParameter { get; set; } = new ObjectCenterParameter();
        public GridPatternParameter GridPatternParameter { get; set; } = new GridPatternParameter();

        public object Clone()
        {
            var clone = (AnalyzedAreaParameter)MemberwiseClone();
            clone.ObjectCenterParameter = (ObjectCenterParameter)ObjectCenterParameter?.Clone();
            clone.GridPatternParameter = (GridPatternParameter)GridPatternParameter?.Clone();
            return clone;
        }
    }
}
