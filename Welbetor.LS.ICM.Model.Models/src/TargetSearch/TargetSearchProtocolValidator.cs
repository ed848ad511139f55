/*
 * Checks each pass of a target search and returns, for each pass, the set of codes it raised, or
 * Success alone when it raised none. Each pass is checked on its own for plate ID, lenses, Z
 * slices, soft focus, fast time-lapse and the number of CellPathfinder analyses. It is also
 * checked against the pass before it for water then dry lenses. When the pass after it places
 * areas on analysed targets, its analysis must be 2D at one time point and must give target
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Checks the passes of a target search before it runs.
    /// </summary>
    public class TargetSearchProtocolValidator
    {
        /// <summary>
        /// Result adds Success only when the set is empty, so Success never appears next to another
        /// code.
        /// </summary>
        public enum ValidationCode
        {
            Success,
            ProtocolPathNotFound,
            PlateIDValidationError,
            AvailableObjectiveLensNotSet,
            AvailableObjectiveLensesHasDryLensAndWaterLens,
            Invaliddata_ImagingProtocolLayerIsEmpty,
            Invaliddata_ProhibitedImageAF,
            Invaliddata_ProhibitedMultiTimepoint,
            Invaliddata_ProhibitedFastTimepoint,
            AvailableAnalysisProtocolNotSet,
            RequiredFeatureNotSet,
            Invaliddata_ProhibitedImageAnalysis3D,
            Invaliddata_TooManyCellPathfinderAnalysis,
        }

        private readonly EquipmentConfiguration config;

        /// <param name="config">the equipment (null: the lenses are not checked against it)</param>
        public TargetSearchProtocolValidator(EquipmentConfiguration config)
        {
            this.config = config;
        }

        public List<Tuple<MeasurementJobSetting, HashSet<ValidationCode>>> Validate(IList<MeasurementJobItems> jobs)
        {
            // Each pass is paired with the one after it, and the last pass gets null, because some
            // checks depend on how the next pass updates its protocol. With three passes, the
            // third is validated with next set to null. Results keep the input order.
            return jobs.Select((job, i) => Tuple.Create(job.Setting, this.Validate(job, i + 1 < jobs.Count ? jobs[i + 1] : null))).ToList();
        }

        /// <summary>
        /// A pass whose analysis places the next pass's areas must analyse in 2D and at one time
        /// point: its CellPathfinder post-process, or its own analysis giving the target's centroid
        /// (and the feature it is sorted by).
        /// </summary>
        public HashSet<ValidationCode> Validate(MeasurementJobItems job, MeasurementJobItems next)
        {
            var codes = new HashSet<ValidationCode>();
            // A null plate name is checked as an empty string, and the reason CanSetPlateID gives
            // is discarded.
            if (!Experiment.CanSetPlateID(job.Setting.SaveMeasurementDataParameter.PlateName ?? "", out _))
            {
                codes.Add(ValidationCode.PlateIDValidationError);
            }

            var protocol = job.MeasurementProtocol;
            var imaging = protocol?.ImagingProtocol;
            // No later check can run without an imaging protocol, so any plate ID code found so
            // far is returned together with ProtocolPathNotFound.
            if (imaging == null)
            {
                codes.Add(ValidationCode.ProtocolPathNotFound);
                return Result(codes);
            }

            var lenses = GetLenses(imaging);
            // This fails when there are no enabled channels, when an objective index is out of
            // range (a null entry), or when the equipment has no lens with the same product name
            // and magnification.
            if (lenses.Count == 0 || lenses.Any(lens => lens == null)
                || (this.config != null && lenses.Any(lens => !this.config.ObjectiveLenses.Any(item => item.ProductInformation?.Name == lens.ProductInformation?.Name && item.Magnification == lens.Magnification))))
            {
                codes.Add(ValidationCode.AvailableObjectiveLensNotSet);
            }
            var previousImaging = job.PreviousMeasurementJobItems?.MeasurementProtocol?.ImagingProtocol;
            // Only a water lens in the previous pass followed by a dry lens in this pass is
            // flagged; the reverse order passes.
            if (previousImaging != null && GetLenses(previousImaging).Any(lens => lens?.Immersion == ImmersionType.Water) && lenses.Any(lens => lens?.Immersion == ImmersionType.Dry))
            {
                codes.Add(ValidationCode.AvailableObjectiveLensesHasDryLensAndWaterLens);
            }

            if (imaging.ZSetting.Slices < 1)
            {
                codes.Add(ValidationCode.Invaliddata_ImagingProtocolLayerIsEmpty);
            }
            if (imaging.FocusSetting.IsSoftFocusEnabled)
            {
                codes.Add(ValidationCode.Invaliddata_ProhibitedImageAF);
            }
            if (imaging.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Fast)
            {
                codes.Add(ValidationCode.Invaliddata_ProhibitedFastTimepoint);
            }
            if (protocol.GetCellPathfinderAnalysisWithProcess().Count > 1)
            {
                codes.Add(ValidationCode.Invaliddata_TooManyCellPathfinderAnalysis);
            }

            // These checks run only when the next pass builds its areas from this pass's analysis.
            // The last pass, and passes followed by another mode, skip them.
            if (next != null && next.Setting.UpdateProtocolOption.Mode == ProtocolUpdateMode.AnalyzedArea)
            {
                if (imaging.TimelapsSetting.SelectedIteration > 1)
                {
                    codes.Add(ValidationCode.Invaliddata_ProhibitedMultiTimepoint);
                }
                var ownAnalysis = protocol.AnalysisProtocol;
                // A loaded CellPathfinder analysis protocol takes precedence; the program's own
                // analysis is checked only when there is none.
                if (job.AnalysisProtocol != null)
                {
                    // CellPathfinder finds the targets: a 3D range analysis gives no place in a field.
                    if (imaging.ZSetting.Slices > 1 && job.AnalysisProtocol.ChannelSetting.ZTarget != Welbetor.LS.PFAnalysis.Model.ZTargetEnum.ZMIP)
                    {
                        codes.Add(ValidationCode.Invaliddata_ProhibitedImageAnalysis3D);
                    }
                }
                else if (ownAnalysis == null || !ownAnalysis.DoAnalyze)
                {
                    codes.Add(ValidationCode.AvailableAnalysisProtocolNotSet);
                }
                else
                {
                    // This uses the same lookup the next pass runs with its parameter, so a
                    // missing centroid column, or a missing size or intensity sort column, fails
                    // here.
                    if (TargetAreaMaker.GetTargetFeatures(ownAnalysis, next.Setting.UpdateProtocolOption.AnalyzedAreaParameter) == null)
                    {
                        codes.Add(ValidationCode.RequiredFeatureNotSet);
                    }
                    // With several slices, only analysis over all Z data is rejected; other Z
                    // targets pass.
                    if (imaging.ZSetting.Slices > 1 && ownAnalysis.AnalysisSequenceSetting.ZTarget == ZTargetType.AllData)
                    {
                        codes.Add(ValidationCode.Invaliddata_ProhibitedImageAnalysis3D);
                    }
                }
            }
            return Result(codes);
        }

        /// <summary>The lenses of the enabled channels (null for an index out of the list)</summary>
        private static List<ObjectiveLens> GetLenses(ImagingProtocol imaging)
        {
            // Distinct drops repeated entries, so several out-of-range indices give a single null,
            // which then fails the lens check.
            return imaging.EnabledChannels
                .Select(ch => ch.ObjectiveIndex >= 0 && ch.ObjectiveIndex < imaging.ObjectiveList.Count ? imaging.ObjectiveList[ch.ObjectiveIndex] : null)
                .Distinct().ToList();
        }

        private static HashSet<ValidationCode> Result(HashSet<ValidationCode> codes)
        {
            // An empty set means no check failed.
            if (codes.Count == 0)
            {
                codes.Add(ValidationCode.Success);
            }
            return codes;
        }
    }
}
