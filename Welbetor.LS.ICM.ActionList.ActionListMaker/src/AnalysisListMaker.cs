using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionListMaker
{
    /// <summary>
    /// The measurements the analysis works on: the one being recorded (set when the program
    /// starts) and the past one selected in the measurement list; and the action lists that
    /// analyse their images after they were taken.
    /// </summary>
    public class AnalysisListMaker
    {
        public Measurement CurrentMeasurement { get; set; }

        public Measurement SelectedPastMeasurement { get; set; }

        /// <summary>
        /// The analysis of a measurement's taken images: the experiment makes the analysis folder
        /// and feature database for the mode (a past measurement's new analysis, or the preview
        /// analysis), then each field is analysed (one step a field; isCancelled stops the list
        /// between fields and methods), the well table is told of each well's new statistics and
        /// reportProgress of the fields done of all; at the end the database gets its end time. A
        /// past analysis writes its result file (at the start an unfinished one, at the end a
        /// completed one) and the measurement lists it. PastAnalyze analyses the recorded fields,
        /// PreRecAnalyze the pre-recording's (preview) fields, OneFieldAnalyze and SingleObject the
        /// preview field the footprint cursor is on; only time points of the analysis T series.
        /// A field that fails stops the list with its exception.
        /// </summary>
        public ActionComponent MakeAnalysisSequence(EAnalysisMode mode, Measurement measurement, Func<bool> isCancelled, Action<int, int> reportProgress = null)
        {
            if (mode == EAnalysisMode.Undetermined || mode == EAnalysisMode.SimultaneousMinimumActionRule)
            {
                throw new ArgumentException("No analysis runs in the mode " + mode + ".", nameof(mode));
            }
            AppModel appModel = AppModel.CurrentInstance;
            Experiment experiment = appModel.Experiment;
            bool isPast = measurement != experiment.CurrentMeasurement || mode == EAnalysisMode.PastAnalyze;
            if (isPast && measurement != this.SelectedPastMeasurement)
            {
                throw new InvalidOperationException("The measurement to analyse is not the current one (past analysis: not the selected past one).");
            }
            bool isPreview = mode != EAnalysisMode.PastAnalyze;
            MeasurementProtocol protocol = measurement.Protocol.MeasurementProtocol;
            ImageAnalyzer analyzer = null;
            var fields = new List<ImageDescription>();

            var list = new ActionComposite { IsCancelledPending = isCancelled };
            list.Add(new AnalysisActionItem(() =>
            {
                // A single object's analysis writes where a one-field analysis does (the preview analysis).
                experiment.ChangeRecordingItems_Analysis(mode == EAnalysisMode.SingleObject ? EAnalysisMode.OneFieldAnalyze : mode, isPast);
                RecordingItems items = measurement.RecordingItems;
                if (mode == EAnalysisMode.PastAnalyze)
                {
                    MeasurementContext context = measurement.MeasurementContext ?? (measurement.MeasurementContext = new MeasurementContext());
                    context.AnalysisStartedTime = DateTime.Now;
                    context.AnalysisEndTime = null;
                    context.HasAnalysisCompleted = null;
                    context.AnalysisResult = null;
                    new MeasurementResultsWriter().SaveFilesOfAnalysisStart(measurement.ExperimentFolderPath, measurement, appModel.SettingProvider, EMeasurementStatus.AnalyzingOnly);
                }
                analyzer = new ImageAnalyzer(protocol.AnalysisProtocol, protocol.ImagingProtocol, items.FeatureDataBase,
                    ImageAnalyzer.CreateUnitConverters(protocol.ImagingProtocol), measurement.SourceImageInfoDic)
                {
                    RegionPathCreator = items.RegionPathCreator,
                    ResultToWriter = region => region.Regions.Save(region.FilePath),
                    IsCancelled = isCancelled,
                };
                var cursor = new ImageCursor { IsPreviewMode = isPreview };
                if (mode == EAnalysisMode.OneFieldAnalyze || mode == EAnalysisMode.SingleObject)
                {
                    FootPrintCursor footPrint = appModel.MeasurementContextViewModel.FootPrintCursor;
                    cursor.PreviewWellIndex = footPrint.CurrentWell?.Number ?? footPrint.W;
                    cursor.PreviewFieldIndex = footPrint.F;
                }
                int[] timePoints = protocol.AnalysisProtocol.AnalysisSequenceSetting.TSeries.ItemValues;
                fields.AddRange(items.ImageDatabase.ImageIndex.FindImages(cursor)
                    .Where(image => timePoints == null || timePoints.Contains(image.T))
                    .GroupBy(image => Tuple.Create(image.T, image.WellNumber, image.F)).OrderBy(field => field.Key).Select(field => field.First()));
            }));

            var fieldList = new ActionComposite { GetIndexCountDelegate = () => fields.Count, IsCancelledPending = isCancelled };
            fieldList.Add(new AnalysisActionItem(index =>
            {
                int[] zSeries = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
                WellTableUpdateEventArg analyzed = analyzer.AnalyzeField(ReadField(measurement.RecordingItems.ImageDatabase, isPreview, fields[index], zSeries));
                appModel.MeasurementContextViewModel?.MeasurementPrevirewData.RaiseUpdateWellTableAfterAnalysisByWell(analyzed);
                reportProgress?.Invoke(index + 1, fields.Count);
            }));
            list.Add(fieldList);

            list.Add(new AnalysisActionItem(() =>
            {
                RecordingItems items = measurement.RecordingItems;
                var info = items.FeatureDataBase.GetFeatureDBInfo();
                info.EndAnalysisTime = DateTimeOffset.Now;
                items.FeatureDataBase.SetFeatureDBInfo(info);
                if (mode == EAnalysisMode.PastAnalyze)
                {
                    MeasurementContext context = measurement.MeasurementContext;
                    context.AnalysisEndTime = DateTime.Now;
                    context.HasAnalysisCompleted = true;
                    context.AnalysisResult = EMeasurementResult.Completed;
                    string folder = GetAnalysisFolder(measurement);
                    new MeasurementResultMaker().SaveAnalysisResult(folder, true, measurement, appModel.SettingProvider, false);
                    // The measurement's list, read now if it was not yet, may have found it already.
                    if (!measurement.Analyses.Any(analysis => analysis.Directory.FullName == new DirectoryInfo(folder).FullName))
                    {
                        measurement.AddAnalysisData(folder);
                    }
                }
            }));
            return list;
        }

        /// <summary>
        /// The method preview of one field: the detections of the measurement's analysis protocol up
        /// to the job's object run on the field's images (recorded, else preview), methodExecuted
        /// getting each method of that object with its input and output images and progressChanged
        /// (sender, "Execute", method name, percent of the object's methods) after it; the token
        /// stops it between methods (OperationCanceledException). Nothing is written.
        /// </summary>
        public ActionComponent MakeMethodPreviewSequence(Measurement measurement, JobAnalysisOneField job, CancellationToken token,
            Action<object, string, string, int> progressChanged, Action<MethodPreviewCallbackInfo> methodExecuted)
        {
            MeasurementProtocol protocol = measurement.Protocol.MeasurementProtocol;
            return new AnalysisActionItem(() =>
            {
                int methodCount = protocol.AnalysisProtocol.ObjectDetectSettingList.FirstOrDefault(setting => setting.Name == job.objName)?.ImagingAlgorithm.Count ?? 1;
                int done = 0;
                var analyzer = new ImageAnalyzer(protocol.AnalysisProtocol, protocol.ImagingProtocol, null,
                    ImageAnalyzer.CreateUnitConverters(protocol.ImagingProtocol), measurement.SourceImageInfoDic)
                {
                    IsCancelled = () => token.IsCancellationRequested,
                    MethodExecuted = info =>
                    {
                        methodExecuted(info);
                        progressChanged(this, "Execute", info.Method.MethodName, ++done * 100 / methodCount);
                    },
                };
                var field = new ImageDescription { WellNumber = job.WellNumber, F = job.FieldIndex, T = job.TIndex };
                int[] zSeries = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
                ImageDatabase database = measurement.RecordingItems.ImageDatabase;
                ChannelImageStack<YCVImage> stacks = ReadField(database, false, field, zSeries);
                analyzer.DetectForPreview(job.objName, stacks.Count > 0 ? stacks : ReadField(database, true, field, zSeries));
            });
        }

        private static string GetAnalysisFolder(Measurement measurement)
        {
            return Path.Combine(measurement.ExperimentFolderPath, measurement.RecordingItems.FolderName, measurement.RecordingItems.AnalysisRelativePath);
        }

        /// <summary>
        /// A field's images by channel number, each channel's Z slices of the Z series (all when it
        /// has none) numbered from 1 in Z order.
        /// </summary>
        private static ChannelImageStack<YCVImage> ReadField(ImageDatabase database, bool isPreview, ImageDescription field, int[] zSeries)
        {
            var cursor = new ImageCursor { WellNumber = field.WellNumber, FieldIndex = field.F, TimePointIndex = field.T, IsPreviewMode = isPreview };
            var stacks = new ChannelImageStack<YCVImage>();
            foreach (var channel in database.GetImage(cursor).Where(image => zSeries == null || zSeries.Contains(image.Description.Z)).GroupBy(image => image.Description.ChannelNumber))
            {
                var stack = new ImageStack<YCVImage>();
                foreach (YCVImage image in channel.OrderBy(image => image.Description.Z))
                {
                    stack.Add(stack.Count + 1, image);
                }
                stacks.Add(channel.Key, stack);
            }
            return stacks;
        }

        /// <summary>A step of an analysis list: its work for the loop's index</summary>
        private class AnalysisActionItem : ActionItem
        {
            private readonly Action<int> work;

            public AnalysisActionItem(Action work)
                : this(index => work())
            {
            }

            public AnalysisActionItem(Action<int> work)
            {
                this.work = work;
            }

            public override ExecResult Exec()
            {
                return Exec(0);
            }

            public override ExecResult Exec(int index)
            {
                this.work(index);
                return ExecResult.OK;
            }
        }
    }
}
