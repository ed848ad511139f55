using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using static Welbetor.LS.ICM.Model.Models.TargetSearchProtocolValidator;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// One pass of the target search with what it is run from (its measurement protocol, the pass
    /// before it) and what its last run left (data folder, feature database, field size).
    /// </summary>
    public class MeasurementJobItems
    {
        public MeasurementJobItems(MeasurementJobSetting setting)
        {
            this.Setting = setting;
        }

        public MeasurementJobSetting Setting { get; }

        /// <summary>The protocol of the pass's file (null when the file is not found)</summary>
        public MeasurementProtocol MeasurementProtocol { get; internal set; }

        /// <summary>
        /// The pass's CellPathfinder post-process (a cell search first): the analysis of the
        /// measured pass that finds the targets (null when it has none)
        /// </summary>
        public CellPathfinderPostProcess CellPathfinderPostProcess => this.MeasurementProtocol?.GetCellPathfinderAnalysisWithProcess()
            .OrderBy(process => process is CellSearchPostProcess ? 0 : 1).FirstOrDefault();

        /// <summary>The CellPathfinder analysis protocol of that post-process (null when not found)</summary>
        public Welbetor.LS.PFAnalysis.Model.AnalysisProtocol AnalysisProtocol { get; internal set; }

        /// <summary>The pass run before this one (null for the first)</summary>
        public MeasurementJobItems PreviousMeasurementJobItems { get; internal set; }

        /// <summary>Measurement folder of the last run (empty when the pass found no target)</summary>
        public string MeasurementFolderPath { get; internal set; }

        /// <summary>Feature database of the last run's analysis (null without analysis)</summary>
        public string FeatureDBPath { get; internal set; }

        /// <summary>Image size of one field of the last run, in um</summary>
        public decimal FieldWidth_um { get; internal set; }

        public decimal FieldHeight_um { get; internal set; }

        /// <summary>The imaging protocol of the last run, its fields at the Z bottom they were recorded at</summary>
        public ImagingProtocol RunImagingProtocol { get; internal set; }

        public bool IsCompleted { get; internal set; }

        internal void ResetResult()
        {
            this.MeasurementFolderPath = null;
            this.FeatureDBPath = null;
            this.FieldWidth_um = 0;
            this.FieldHeight_um = 0;
            this.IsCompleted = false;
        }
    }

    /// <summary>
    /// The target search protocol being edited or run, with each pass's measurement protocol read
    /// from its file.
    /// </summary>
    public class TargetSearchProtocolProvider
    {
        private readonly AppModel appModel;

        public TargetSearchProtocolProvider(AppModel appModel)
        {
            this.appModel = appModel;
            this.SetProtocol(TargetSearchProtocol.GenDefault());
        }

        public event Action UpdateTargetSearchProtocolEvent = () => { };

        public TargetSearchProtocol Source { get; private set; }

        public Dictionary<MeasurementJobSetting, MeasurementJobItems> MeasurementJobItemsDic { get; } = new Dictionary<MeasurementJobSetting, MeasurementJobItems>();

        /// <summary>The passes in their order</summary>
        public List<MeasurementJobItems> MeasurementJobItems => this.Source.MeasurementJobSettingList.Select(this.GetJobItems).ToList();

        /// <summary>The protocol the search ends with (its last pass; null when not found)</summary>
        public MeasurementProtocol MeasurementProtocol => this.MeasurementJobItems.LastOrDefault()?.MeasurementProtocol;

        /// <summary>Takes a protocol (loaded or new): reads its passes' protocols and tells the views.</summary>
        public void SetProtocol(TargetSearchProtocol protocol)
        {
            this.Source = protocol;
            this.MeasurementJobItemsDic.Clear();
            foreach (var setting in protocol.MeasurementJobSettingList)
            {
                this.ReloadProtocol(setting);
            }
            this.UpdateMeasurementTarget();
            this.UpdateTargetSearchProtocolEvent();
        }

        /// <summary>Reads the measurement protocol file of the pass again (after it was chosen).</summary>
        public void ReloadProtocol(MeasurementJobSetting setting)
        {
            var items = this.GetJobItems(setting);
            string path = MeasurementJobSetting.GetPath(setting.ProtocolPath);
            items.MeasurementProtocol = File.Exists(path) ? MeasurementProtocol.Load(path, ProtocolUpdater.Execution) : null;
            string analysisPath = items.CellPathfinderPostProcess == null ? null : CellPathfinderSetting.GetPath(items.CellPathfinderPostProcess.ProtocolPath);
            items.AnalysisProtocol = File.Exists(analysisPath) ? Welbetor.LS.PFAnalysis.Model.AnalysisProtocol.Load(analysisPath, null, true) : null;
        }

        /// <summary>
        /// Chains the passes in their order, and takes the protocol's sample container and
        /// attachment from the first pass.
        /// </summary>
        public void UpdateMeasurementTarget()
        {
            MeasurementJobItems previous = null;
            foreach (var items in this.MeasurementJobItems)
            {
                items.PreviousMeasurementJobItems = previous;
                previous = items;
            }
            this.Source.MeasurementTarget = (MeasurementTarget)this.MeasurementJobItems.FirstOrDefault()?.MeasurementProtocol?.MeasurementTarget?.Clone();
        }

        /// <summary>The findings of every pass (Success alone when a pass is right)</summary>
        public List<Tuple<MeasurementJobSetting, HashSet<ValidationCode>>> ValidateAllError()
        {
            return new TargetSearchProtocolValidator(this.appModel?.EquipmentProvider?.Config).Validate(this.MeasurementJobItems);
        }

        private MeasurementJobItems GetJobItems(MeasurementJobSetting setting)
        {
            if (!this.MeasurementJobItemsDic.TryGetValue(setting, out var items))
            {
                items = new MeasurementJobItems(setting);
                this.MeasurementJobItemsDic[setting] = items;
            }
            return items;
        }
    }
}
