/*
 * Presents an AnalyzedAreaParameter model, together with its nested ObjectCenterParameter and
 * GridPatternParameter objects, as flat bindable properties. Each getter reads through to the
 * model and returns a fixed default when the model or the nested object is null. Each setter
 * writes through only when its target exists, and then raises change for its own name. Assigning
 * Source, directly or through Initialize, raises change for every derived name so bound views
 * refresh. Is3DData is separate state that UpdateIs3DData computes from the measurement and
 * analysis protocols.
 */
using System;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.PFAnalysis.Model;
using AnalysisProtocol = Welbetor.LS.PFAnalysis.Model.AnalysisProtocol;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class AnalyzedAreaParameterControlViewModel : ViewModelBase
    {
        /// <summary>
        /// The model being edited. While it is null, every setter below is a no-op and every getter
        /// returns its default.
        /// </summary>
        private AnalyzedAreaParameter source;

        public AnalyzedAreaParameter Source
        {
            get { return source; }
            set
            {
                source = value;

                // A new model changes every derived value at once, so each wrapper name is raised
                // here. A wrapper property added later must also be added to this list, or bound
                // controls keep showing values from the previous model. Is3DData is not raised
                // because it does not depend on the model.
                RaisePropertyChanged("Source");
                RaisePropertyChanged("AreaDeterminationMethod");
                RaisePropertyChanged("IsAllowIntersectingWellEdge");
                RaisePropertyChanged("ObjectCenterParameter");
                RaisePropertyChanged("TargetSort");
                RaisePropertyChanged("IsLargeObjects");
                RaisePropertyChanged("FieldType");
                RaisePropertyChanged("IsAllowIntersectingFields");
                RaisePropertyChanged("IsLimitMaxNumAreas");
                RaisePropertyChanged("LimitMaxNumAreasCount");
                RaisePropertyChanged("IsOptimizedZCalculation");
                RaisePropertyChanged("ZBottomOffset");
                RaisePropertyChanged("GridPatternParameter");
                RaisePropertyChanged("FieldSelectMode");
                RaisePropertyChanged("MaxFieldNumber");
                RaisePropertyChanged("MinObjectNumberInWell");
                RaisePropertyChanged("IsThresholdObjectNumber");
                RaisePropertyChanged("MinThresholdObjectNumber");
                RaisePropertyChanged("MaxThresholdObjectNumber");
                RaisePropertyChanged("HasSource");
            }
        }

        public AreaDeterminationMethod AreaDeterminationMethod
        {
            // TargetCenter is returned when no model is loaded.
            get { return source == null ? AreaDeterminationMethod.TargetCenter : source.AreaDeterminationMethod; }
            set
            {
                if (source != null)
                {
                    source.AreaDeterminationMethod = value;
                    RaisePropertyChanged("AreaDeterminationMethod");
                }
            }
        }

        public bool IsAllowIntersectingWellEdge
        {
            get
            {
                return source == null
                    ? false
                    : source.IsAllowIntersectingWellEdge;
            }
            set
            {
                if (source != null)
                {
                    source.IsAllowIntersectingWellEdge = value;
                    RaisePropertyChanged("IsAllowIntersectingWellEdge");
                }
            }
        }

        public ObjectCenterParameter ObjectCenterParameter
        {
            get
            {
                // The nested-object properties below read through this property rather than the
                // field. When source is null, this returns null, so they fall back to their own
                // defaults through the same path.
                return source == null
                    ? null
                    : source.ObjectCenterParameter;
            }
            set
            {
                if (source != null)
                {
                    source.ObjectCenterParameter = value;
                    RaisePropertyChanged("ObjectCenterParameter");
                }
            }
        }

        public TargetSortType TargetSort
        {
            get
            {
                // Size is returned when either source or its ObjectCenterParameter is null.
                return ObjectCenterParameter == null
                    ? TargetSortType.Size
                    : ObjectCenterParameter.TargetSort;
            }
            set
            {
                if (ObjectCenterParameter != null)
                {
                    ObjectCenterParameter.TargetSort = value;
                    RaisePropertyChanged("TargetSort");
                }
            }
        }

        public bool IsLargeObjects
        {
            get
            {
                return ObjectCenterParameter == null
                    ? false
                    : ObjectCenterParameter.IsLargeObjects;
            }
            set
            {
                if (ObjectCenterParameter != null)
                {
                    ObjectCenterParameter.IsLargeObjects = value;
                    RaisePropertyChanged("IsLargeObjects");
                    // FieldType is computed from IsLargeObjects, so it must be re-raised here for
                    // views bound to FieldType to update.
                    RaisePropertyChanged("FieldType");
                }
            }
        }

        /// <summary>
        /// A two-value view of IsLargeObjects: Area means IsLargeObjects is true, and Single means
        /// it is false.
        /// </summary>
        public enum FieldTypeEnum
        {
            Single,
            Area,
        }
        public FieldTypeEnum FieldType
        {
            get
            {
                return IsLargeObjects
                    ? FieldTypeEnum.Area
                    : FieldTypeEnum.Single;
            }
            set
            {
                // Storage and notification are left to IsLargeObjects. For example, setting Area
                // sets IsLargeObjects to true and raises both names. If ObjectCenterParameter is
                // null, nothing is stored and the getter still returns Single.
                IsLargeObjects = value == FieldTypeEnum.Area;
            }
        }

        public bool IsAllowIntersectingFields
        {
            get
            {
                return ObjectCenterParameter == null
                    ? false
                    : ObjectCenterParameter.IsAllowIntersectingFields;
            }
            set
            {
                if (ObjectCenterParameter != null)
                {
                    ObjectCenterParameter.IsAllowIntersectingFields = value;
                    RaisePropertyChanged("IsAllowIntersectingFields");
                }
            }
        }

        public bool IsLimitMaxNumAreas
        {
            get
            {
                return ObjectCenterParameter == null
                    ? false
                    : ObjectCenterParameter.IsLimitMaxNumAreas;
            }
            set
            {
                if (ObjectCenterParameter != null)
                {
                    ObjectCenterParameter.IsLimitMaxNumAreas = value;
                    RaisePropertyChanged("IsLimitMaxNumAreas");
                }
            }
        }

        public int LimitMaxNumAreasCount
        {
            get
            {
                // Default of 10 when there is no object-center parameter.
                return ObjectCenterParameter == null
                    ? 10
                    : ObjectCenterParameter.LimitMaxNumAreasCount;
            }
            set
            {
                if (ObjectCenterParameter != null)
                {
                    ObjectCenterParameter.LimitMaxNumAreasCount = value;
                    RaisePropertyChanged("LimitMaxNumAreasCount");
                }
            }
        }

        public bool IsOptimizedZCalculation
        {
            get
            {
                // Unlike the other flags, this one defaults to true when there is no object-center
                // parameter.
                return ObjectCenterParameter == null
                    ? true
                    : ObjectCenterParameter.IsOptimizedZCalculation;
            }
            set
            {
                if (ObjectCenterParameter != null)
                {
                    ObjectCenterParameter.IsOptimizedZCalculation = value;
                    RaisePropertyChanged("IsOptimizedZCalculation");
                }
            }
        }

        public decimal ZBottomOffset
        {
            get
            {
                // Default of 0 when there is no object-center parameter.
                return ObjectCenterParameter == null
                    ? 0M
                    : ObjectCenterParameter.ZBottomOffset;
            }
            set
            {
                if (ObjectCenterParameter != null)
                {
                    ObjectCenterParameter.ZBottomOffset = value;
                    RaisePropertyChanged("ZBottomOffset");
                }
            }
        }

        public GridPatternParameter GridPatternParameter
        {
            get
            {
                // The GridPatternParameter-based properties below read through this property, just
                // as the object-center ones read through ObjectCenterParameter.
                return source == null
                    ? null
                    : source.GridPatternParameter;
            }
            set
            {
                if (source != null)
                {
                    source.GridPatternParameter = value;
                    RaisePropertyChanged("GridPatternParameter");
                }
            }
        }

        public GridPatternFieldSelectMode FieldSelectMode
        {
            get
            {
                return GridPatternParameter == null
                    ? GridPatternFieldSelectMode.Number
                    : GridPatternParameter.FieldSelectMode;
            }
            set
            {
                if (GridPatternParameter != null)
                {
                    GridPatternParameter.FieldSelectMode = value;
                    RaisePropertyChanged("FieldSelectMode");
                }
            }
        }

        public int MaxFieldNumber
        {
            get
            {
                // When there is no grid pattern, the defaults are 10 here, 100 for
                // MinObjectNumberInWell, false for IsThresholdObjectNumber, and 10 and 1000 for
                // the threshold range.
                return GridPatternParameter == null
                    ? 10
                    : GridPatternParameter.MaxFieldNumber;
            }
            set
            {
                if (GridPatternParameter != null)
                {
                    GridPatternParameter.MaxFieldNumber = value;
                    RaisePropertyChanged("MaxFieldNumber");
                }
            }
        }

        public int MinObjectNumberInWell
        {
            get
            {
                return GridPatternParameter == null
                    ? 100
                    : GridPatternParameter.MinObjectNumberInWell;
            }
            set
            {
                if (GridPatternParameter != null)
                {
                    GridPatternParameter.MinObjectNumberInWell = value;
                    RaisePropertyChanged("MinObjectNumberInWell");
                }
            }
        }

        public bool IsThresholdObjectNumber
        {
            get
            {
                return GridPatternParameter == null
                    ? false
                    : GridPatternParameter.IsThresholdObjectNumber;
            }
            set
            {
                if (GridPatternParameter != null)
                {
                    GridPatternParameter.IsThresholdObjectNumber = value;
                    RaisePropertyChanged("IsThresholdObjectNumber");
                }
            }
        }

        public int MinThresholdObjectNumber
        {
            get
            {
                return GridPatternParameter == null
                    ? 10
                    : GridPatternParameter.MinThresholdObjectNumber;
            }
            set
            {
                if (GridPatternParameter != null)
                {
                    GridPatternParameter.MinThresholdObjectNumber = value;
                    RaisePropertyChanged("MinThresholdObjectNumber");
                }
            }
        }

        public int MaxThresholdObjectNumber
        {
            get
            {
                return GridPatternParameter == null
                    ? 1000
                    : GridPatternParameter.MaxThresholdObjectNumber;
            }
            set
            {
                if (GridPatternParameter != null)
                {
                    GridPatternParameter.MaxThresholdObjectNumber = value;
                    RaisePropertyChanged("MaxThresholdObjectNumber");
                }
            }
        }

        public bool HasSource
        {
            // Raised by the Source setter, so bindings that depend on whether a model is loaded
            // update together with the values.
            get { return Source != null; }
        }

        /// <summary>
        /// Not tied to source. Replacing the model leaves this value unchanged, and only
        /// UpdateIs3DData or a direct assignment changes it.
        /// </summary>
        private bool is3DData;
        public bool Is3DData
        {
            get { return is3DData; }
            set
            {
                is3DData = value;

                RaisePropertyChanged("Is3DData");
            }
        }

        /// <summary>
        /// Goes through the Source setter, so every derived property is notified.
        /// </summary>
        public void Initialize(AnalyzedAreaParameter source)
        {
            Source = source;
        }

        /// <summary>
        /// Sets Is3DData to true only when the measurement has more than one Z slice and either an
        /// analysis is expected but its protocol is not yet available, or the analysis targets
        /// ZMIP. For example, with 5 slices, hasAnalysis true and a null analysisProtocol, the
        /// result is true. With 5 slices and a protocol whose ZTarget is not ZMIP, it is false.
        /// With 1 slice, it is false in every case.
        /// </summary>
        public void UpdateIs3DData(MeasurementProtocol measurementProtocol, bool hasAnalysis, AnalysisProtocol analysisProtocol)
        {
            // A null measurement protocol gives no way to judge, so the else branch falls back to
            // true.
            if (measurementProtocol != null)
            {
                // Z軸に複数スライスあることは測定３次元があることと同義
                var is3DMeasData = measurementProtocol != null
                    && measurementProtocol.ImagingProtocol.ZSetting.Slices > 1;

                // AF時は解析プロトコルは未作成のため、AF以外の時は判断できないものとして３次元データありと判断する
                var is3DNotFinder = hasAnalysis
                    && analysisProtocol == null;

                // ZMIP時は３Dデータを扱うことと同義
                var is3DZMIP = analysisProtocol != null
                    && analysisProtocol.ChannelSetting.ZTarget == ZTargetEnum.ZMIP;

                // 測定３次元があり、かつZターゲットが３次元であればOn
                Is3DData = is3DMeasData
                    && (is3DNotFinder
                    || is3DZMIP);
            }
            else
            {
                // そもそも測定プロトコルにアクセスできない場合は想定できないので３Dデータありとして処理

                Is3DData = true;
            }
        }
    }
}
