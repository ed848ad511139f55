// Stand-in for the image analysis engine: the analysis protocol's object detection and feature
// methods run in an engine that no file of this program holds (the protocol names its objects and
// reference channels only). This deliverer keeps the real queueing of the fields to analyse on a
// thread of its own, and each field it is handed fails with the engine's absence, reported through
// ErrorOccurredImageAnalyzer, so that a recording with analysis ends with that error.
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Analyses the fields of a measurement on a thread of its own, one field's channel stacks at a
    /// time; at most MaxWaitingFieldCount fields wait (WaitForNextFieldAnalysisPossible holds the
    /// acquisition back until one is done).
    /// </summary>
    public class ImageDelivererForAnalysis
    {
        public const int MaxWaitingFieldCount = 2;

        private BlockingTaskWorker worker;

        /// <summary>An analysis of a field failed; the recording is to stop.</summary>
        public event Action<Exception> ErrorOccurredImageAnalyzer = e => { };

        /// <summary>An analysis failed in a way the analysis itself did not handle.</summary>
        public bool UnhandledAbortFlag { get; private set; }

        public void StartAnalysisThread(MeasurementProtocol protocol, FeatureDB featureDB, MeasurementPrevirewData previewData,
            Action<RegionData> resultToWriter, RegionPathCreator regionPathCreator,
            Dictionary<int, UnitConverter> unitConverters, Dictionary<int, SourceImageInfo> sourceImageInfoDic)
        {
            this.UnhandledAbortFlag = false;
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
            this.UnhandledAbortFlag = true;
            ErrorOccurredImageAnalyzer(new NotSupportedException("Image analysis during the measurement is not available: the analysis engine is not part of this program."));
        }
    }
}
