/*
 * Records the conditions and outcome of one measurement: the attached holder and sample container,
 * machine identity, map view sizes, timing, completion flags and analysis status.
 * RestoreMeasurementContext builds one from stored imaging and analysis results and derives the
 * status flags from their result codes. Save writes the object through the shared Serializer, and
 * the members marked XmlIgnore hold runtime-only values and position delegates. ResetAnalysisInfo
 * returns the analysis fields to the null state that a context restored without an analysis result
 * has.
 */
using System;
using System.Linq;

using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    [Serializable()]
    public class MeasurementContext
    {
        public static readonly int CurrentRevision = 1;
        /// <summary>
        /// New instances are stamped with CurrentRevision; a value read back from a saved file can
        /// differ.
        /// </summary>
        public int Revision { get; set; } = CurrentRevision;

        public void Save(string folderPath)
        {
            // DefaultPath is static on the serializer type, so it is set immediately before the
            // save, and the call affects every later Serializer<MeasurementContext> that relies on
            // the default.
            Serializer<MeasurementContext>.DefaultPath = folderPath;
            new Serializer<MeasurementContext>(this).Save();
        }

        private SampleContainer selectedSampleContainer;
        private EquipmentStatus equipmentStatusMonitor = new EquipmentStatus();
        private AttachmentProvider loadedAttachment = new AttachmentProvider();
        private string dichroic = "-";

        #region ImageInfo

        public SampleContainer SelectedSampleContainer
        {
            get { return this.selectedSampleContainer; }
            set { this.selectedSampleContainer = value; }
        }

        public EquipmentStatus EquipmentStatusMonitor
        {
            get { return this.equipmentStatusMonitor; }
            set { this.equipmentStatusMonitor = value; }
        }

        public HolderInfo GetCurrentSampleHolder(int wellIndex)
        {
            // For a stack plate the well index is treated as 1-based, so well 1 maps to holder
            // element 0; for every other attachment type the first holder is returned whatever the
            // index.
            if (this.loadedAttachment.AttachmentType == EAttachmentType.StackPlate)
            {
                int index = wellIndex - 1;
                return this.loadedAttachment.HolderInfoList[index];
            }
            else
            {
                return this.loadedAttachment.HolderInfoList.First();
            }
        }

        private LensMagnificationCoefficient currentMagnificationRatio;
        public AttachmentProvider LoadedAttachment
        {
            get { return this.loadedAttachment; }
            set { this.loadedAttachment = value; }
        }

        public LensMagnificationCoefficient CurrentMagnificationRatio
        {
            get { return this.currentMagnificationRatio; }
            set { this.currentMagnificationRatio = value; }
        }

        public double MapViewUISize_Pixel
        {
            get;
            set;
        }

        public double MapViewUIMinShowSize_Pixel
        {
            get;
            set;
        }

        public double MapMarginRange_mm
        {
            get;
            set;
        }

        public DateTime MeasurementStartedTime
        {
            get;
            set;
        }

        public DateTime MeasurementEndTime
        {
            get;
            set;
        }

        public bool? HasCompleted
        {
            get;
            set;
        }

        public bool? HasForcedRecordingExit
        {
            get;
            set;
        }

        public bool? HasStopedRecording
        {
            get;
            set;
        }

        public bool? HasExceptionExit
        {
            get;
            set;
        }

        public DateTime? AnalysisStartedTime
        {
            get;
            set;
        }

        public DateTime? AnalysisEndTime
        {
            get;
            set;
        }

        public bool? HasAnalysisCompleted
        {
            get;
            set;
        }

        public EMeasurementResult? AnalysisResult
        {
            get;
            set;
        }

        public int? LastTimePoint
        {
            get;
            set;
        }

        public int? TotalTimePoint
        {
            get;
            set;
        }

        public string ProductID
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public string FirmwareVersion
        {
            get;
            set;
        }

        public int AutoFocusRevision
        {
            get;
            set;
        }

        public string Dichroic
        {
            get { return this.dichroic; }
            set { this.dichroic = value; }
        }

        private bool isFlatFieldCalibration = false;
        public bool IsFlatFieldCalibration
        {
            get { return isFlatFieldCalibration; }
            set { this.isFlatFieldCalibration = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public int TotalImageCount { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Func<Position> GetLensTopLimitMOrg { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Func<Position> GetAfSerchTopLimitMOrg { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Func<Position> GetZ0PosMOrg { get; set; }

        private SaveImageFileInfo outputImageInfo;

        public SaveImageFileInfo OutputImageInfo
        {
            get { return outputImageInfo; }
            set { this.outputImageInfo = value; }
        }

        public static MeasurementContext RestoreMeasurementContext(
            ImagingResult imagingResult,
            AnalysisResult analysisResult,
            AttachmentProvider attachmentProvider,
            SampleContainer container,
            LensMagnificationCoefficient magnificationRatio,
            MapParameter templateMapParameter, OutputImageInfo outputImageInfo,
            ETimelapseSelectType timelapsetype)
        {
            // HasCompleted and HasStopedRecording are exact opposites: any result other than
            // Completed counts as a stopped recording.
            MeasurementContext context = new MeasurementContext()
            {
                LoadedAttachment = attachmentProvider,
                SelectedSampleContainer = container,
                IsFlatFieldCalibration = imagingResult.ImageDataInfo.IsFlatFieldCalibration,
                ProductID = imagingResult.MachineInfo.ProductID,
                SerialNumber = imagingResult.MachineInfo.SerialNumber,
                FirmwareVersion = imagingResult.MachineInfo.FirmwareVersion,
                AutoFocusRevision = imagingResult.MachineInfo.AutoFocusRevision,
                CurrentMagnificationRatio = magnificationRatio,
                TotalTimePoint = imagingResult.ImageDataInfo.TotalTimePoint,
                LastTimePoint = imagingResult.ImageDataInfo.LastTimePoint,
                MeasurementStartedTime = imagingResult.ResultInfo.BeginTime.LocalDateTime,
                MeasurementEndTime = imagingResult.ResultInfo.EndTime.LocalDateTime,
                HasCompleted = imagingResult.ResultInfo.Result == EMeasurementResult.Completed,
                HasStopedRecording = imagingResult.ResultInfo.Result != EMeasurementResult.Completed,
            };
            // Both kinds of abort count as a forced exit, but only UnexpectedAbort also sets
            // HasExceptionExit.
            context.HasForcedRecordingExit =
                imagingResult.ResultInfo.Result == EMeasurementResult.Aborted ||
                imagingResult.ResultInfo.Result == EMeasurementResult.UnexpectedAbort;
            context.HasExceptionExit = imagingResult.ResultInfo.Result == EMeasurementResult.UnexpectedAbort;
            // When the imaging result has no map parameters, the sizes come from the template; the
            // margin instead falls back to 0 when the parameters or their margin value are
            // missing.
            context.MapViewUISize_Pixel = imagingResult.MapParameter != null ?
                imagingResult.MapParameter.MapViewUISize : templateMapParameter.MapViewUISize;
            context.MapViewUIMinShowSize_Pixel = imagingResult.MapParameter != null ?
                imagingResult.MapParameter.MapViewUIMinShowSize : templateMapParameter.MapViewUIMinShowSize;
            context.MapMarginRange_mm = imagingResult.MapParameter != null && imagingResult.MapParameter.MapMargin.HasValue ? imagingResult.MapParameter.MapMargin.Value : 0;
            // An explicitly supplied output image info takes precedence over the file info
            // recorded in the imaging result.
            if (outputImageInfo != null)
            {
                context.outputImageInfo = outputImageInfo.ImageFileInfo;
            }
            else
            {
                context.outputImageInfo = imagingResult.ImageFileInfo;
            }
            if (timelapsetype == ETimelapseSelectType.Normal)
            {
                // For a normal time-lapse, an aborted run drops its last time point by one and the
                // result is clamped to at least 1. For example, LastTimePoint 5 aborted becomes 4,
                // and 1 aborted becomes 0 and is then raised to 1. A null LastTimePoint stays null
                // through the addition, fails the comparison, and also ends as 1.
                int cycleOffset = imagingResult.ResultInfo.Result == EMeasurementResult.Aborted || imagingResult.ResultInfo.Result == EMeasurementResult.UnexpectedAbort ? -1 : 0;
                int? cycletotalindex = context.LastTimePoint + cycleOffset;
                context.LastTimePoint = cycletotalindex > 0 ? cycletotalindex : 1;
            }
            // Without an analysis result the four analysis fields stay null, the same state that
            // ResetAnalysisInfo produces.
            if (analysisResult != null)
            {
                context.AnalysisStartedTime = analysisResult.ResultInfo.BeginTime.LocalDateTime;
                context.AnalysisEndTime = analysisResult.ResultInfo.EndTime.LocalDateTime;
                context.HasAnalysisCompleted = analysisResult.ResultInfo.Result == EMeasurementResult.Completed;
                context.AnalysisResult = analysisResult.ResultInfo.Result;
            }
            return context;
        }

        #endregion ImageInfo

        public void ResetAnalysisInfo()
        {
            // Clears only the analysis status; the recording fields and flags are kept.
            HasAnalysisCompleted = null;
            AnalysisStartedTime = null;
            AnalysisEndTime = null;
            AnalysisResult = null;
        }
    }
}
