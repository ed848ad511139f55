using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Analyses the fields of a measurement on a thread of its own, one field's channel stacks at a
    /// time, through the analysis engine (ImageAnalyzer: objects, links and statistics into the
    /// feature database, outlines to the region writer), and tells the well table when a well's time
    /// point has new statistics; at most MaxWaitingFieldCount fields wait
    /// (WaitForNextFieldAnalysisPossible holds the acquisition back until one is done). A field that
    /// fails raises ErrorOccurredImageAnalyzer, and the fields after it are not analysed.
    /// </summary>
    public class ImageDelivererForAnalysis
    {
        public const int MaxWaitingFieldCount = 2;

        private BlockingTaskWorker worker;

        private ImageAnalyzer analyzer;

        private MeasurementPrevirewData previewData;

        /// <summary>An analysis of a field failed; the recording is to stop.</summary>
        public event Action<Exception> ErrorOccurredImageAnalyzer = e => { };

        /// <summary>An analysis failed in a way the analysis itself did not handle.</summary>
        public bool UnhandledAbortFlag { get; private set; }

        public void StartAnalysisThread(MeasurementProtocol protocol, FeatureDB featureDB, MeasurementPrevirewData previewData,
            Action<RegionData> resultToWriter, RegionPathCreator regionPathCreator,
            Dictionary<int, UnitConverter> unitConverters, Dictionary<int, SourceImageInfo> sourceImageInfoDic)
        {
            this.UnhandledAbortFlag = false;
            this.previewData = previewData;
            this.analyzer = new ImageAnalyzer(protocol.AnalysisProtocol, protocol.ImagingProtocol, featureDB, unitConverters, sourceImageInfoDic)
            {
                RegionPathCreator = regionPathCreator,
                ResultToWriter = resultToWriter,
            };
            this.worker = new BlockingTaskWorker(1) { Name = "ImageAnalyzer", MaxReadyQueueCount = MaxWaitingFieldCount };
        }

        public void DelivertToAnalysis(ChannelImageStack<YCVImage> channelImageStack)
        {
            this.worker.EnqueueTask(() => Analyze(channelImageStack));
        }

        public void WaitForNextFieldAnalysisPossible()
        {
            while (this.worker != null && this.worker.ReadyQueueCount >= MaxWaitingFieldCount)
            {
                System.Threading.Thread.Sleep(10);
            }
        }

        public void WaitTaskCompletion()
        {
            this.worker?.WaitTaskCompletion(null);
        }

        public void ExitAnalysisThread()
        {
            if (this.worker != null)
            {
                this.worker.WaitTaskCompletion(null);
                this.worker.Dispose();
                this.worker = null;
            }
        }

        private void Analyze(ChannelImageStack<YCVImage> channelImageStack)
        {
            if (this.UnhandledAbortFlag)
            {
                return;
            }
            try
            {
                WellTableUpdateEventArg analyzed = this.analyzer.AnalyzeField(channelImageStack);
                this.previewData?.RaiseUpdateWellTableAfterAnalysisByWell(analyzed);
            }
            catch (Exception e)
            {
                this.UnhandledAbortFlag = true;
                ErrorOccurredImageAnalyzer(e);
            }
        }
    }
}
