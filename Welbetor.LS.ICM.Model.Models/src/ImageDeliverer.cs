/*
 * Routes each captured camera image to the live viewer, the image file writer, the map image
 * writer and the analysis thread. DeliverNewImage fills the image descriptions, waits until the
 * image's time point is at the head of alignmentQueue, then queues the viewer delivery on a
 * background BlockingTaskWorker and calls the slice writer on the caller's thread. The
 * IsDelivarableTo... setters attach handlers to private events and start or stop
 * ImageDelivererForImageWriter and ImageDelivererForAnalysis instances, choosing the Rec or
 * Preview instance from the recording mode at that moment. On the viewer path each slice is
 * stacked per channel, and the last Z of a stack triggers MIP, SUM, map and analysis output.
 * ResetDelivParam creates alignmentQueue, so it has to run before DeliverNewImage, and the
 * recording mode should not change between enabling and disabling a destination because it selects
 * which instance is stopped.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using System.Linq;
using System.IO;
using System.Windows.Interop;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Contexts;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Analysis.ImageAnalyzing;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.Model.Models
{
  public class ImageDeliverer : IDisposable
  {
    private Experiment experiment;
    /// <summary>
    /// Writer instance for Rec mode, created only when IsDelivarableToImageWriter turns true while
    /// recording; it stays null until then, which is why every use below checks it first.
    /// </summary>
    private ImageDelivererForImageWriter imageDelivererForImageWriterRec;
    /// <summary>
    /// Writer instance for every non-Rec mode (preview, map, current area); it also receives map
    /// images from DeliverToMapImages.
    /// </summary>
    private ImageDelivererForImageWriter imageDelivererForImageWriterPreview;
    private MeasurementContextViewModel measurementContext;
    private SettingProvider setting;
    /// <summary>
    /// Cursors waiting to be delivered, in the order DeliverNewImage must dispatch them; each
    /// DeliverNewImage call removes exactly one entry from the head, and ResetDelivParam replaces
    /// the whole queue.
    /// </summary>
    public ConcurrentQueue<FootPrintCursor> alignmentQueue;
    private OMEImageDescriptionMaker omeImageDescriptionMaker;

    /// <summary>
    /// Used as the prefix of the trace log lines written by this class.
    /// </summary>
    private string Name
    {
      get { return typeof(ImageDeliverer).Name; }
    }

    /// <summary>
    /// Forwards subscriptions to the current Rec writer; a handler added while that writer is null
    /// is dropped without error, and a writer created later by IsDelivarableToImageWriter starts
    /// with no handlers, so subscribe after enabling the writer.
    /// </summary>
    public event Action<ImageDescription> AddImageIndexForImageWriterRec
    {
      add
      {
        if (imageDelivererForImageWriterRec != null)
        {
          imageDelivererForImageWriterRec.AddImageIndexEvent += value;
        }
      }
      remove
      {
        if (imageDelivererForImageWriterRec != null)
        {
          imageDelivererForImageWriterRec.AddImageIndexEvent -= value;
        }
      }
    }
    /// <summary>
    /// Same forwarding as above for the rollback notification; the same null and ordering rule
    /// applies.
    /// </summary>
    public event Action RollbackImageIndexForImageWriterRec
    {
      add
      {
        if (imageDelivererForImageWriterRec != null)
        {
          imageDelivererForImageWriterRec.RollbackImageIndexEvent += value;
        }
      }
      remove
      {
        if (imageDelivererForImageWriterRec != null)
        {
          imageDelivererForImageWriterRec.RollbackImageIndexEvent -= value;
        }
      }
    }

    /// <summary>
    /// Forwards subscriptions to the current Preview writer; a handler added before that writer
    /// exists is dropped.
    /// </summary>
    public event Action<ImageDescription> AddImageIndexForImageWriterPreview
    {
      add
      {
        if (imageDelivererForImageWriterPreview != null)
        {
          imageDelivererForImageWriterPreview.AddImageIndexEvent += value;
        }
      }
      remove
      {
        if (imageDelivererForImageWriterPreview != null)
        {
          imageDelivererForImageWriterPreview.AddImageIndexEvent -= value;
        }
      }
    }
    /// <summary>
    /// Rollback forwarding for the Preview writer, with the same rule that the writer must already
    /// exist.
    /// </summary>
    public event Action RollbackImageIndexForImageWriterPreview
    {
      add
      {
        if (imageDelivererForImageWriterPreview != null)
        {
          imageDelivererForImageWriterPreview.RollbackImageIndexEvent += value;
        }
      }
      remove
      {
        if (imageDelivererForImageWriterPreview != null)
        {
          imageDelivererForImageWriterPreview.RollbackImageIndexEvent -= value;
        }
      }
    }

    private delegate void ImageDelivererEventHandler(object sender, ImageDelivererEventArgs e);
    private delegate void ImageDelivererForAnalysisEventHandler(object sender, ImageDeliverForAnalysisEventArgs e);

    /// <summary>
    /// Raised from the UI worker for every delivered image; DeliverToLiveImage and
    /// DeliverToBroadRangePreviewImages attach here.
    /// </summary>
    private event ImageDelivererEventHandler deliverEventUI;
    /// <summary>
    /// Raised synchronously inside DeliverNewImage for slice images; DeliverToImageWriter attaches
    /// here.
    /// </summary>
    private event ImageDelivererEventHandler deliverEventWriter;
    /// <summary>
    /// Raised for finished MIP images by SaveMipImage; shares the same writer handler as the slice
    /// event.
    /// </summary>
    private event ImageDelivererEventHandler deliverEventProjection;
    /// <summary>
    /// Raised for finished SUM images by SaveSUMImage.
    /// </summary>
    private event ImageDelivererEventHandler deliverEventProjectionSUM;
    /// <summary>
    /// Raised by SaveMapImage; DeliverToMapImages attaches here when broad-range preview delivery
    /// is on.
    /// </summary>
    private event ImageDelivererEventHandler deliverEventMap;
    /// <summary>
    /// Raised by AnalysisImages with the per-channel stacks of one field.
    /// </summary>
    private event ImageDelivererForAnalysisEventHandler deliverAnalysisEvent;

    #region SaveImgeInfo

    /// <summary>
    /// File options used outside PreRec and Rec, with MIP always requested so preview Z stacks
    /// produce a MIP.
    /// </summary>
    private SaveImageFileInfo previewSaveImageFileInfo = new SaveImageFileInfo { ExistsMIP = true };
    public MeasurementContextViewModel MeasurementContextViewModel
    {
      get { return measurementContext; }
      set { measurementContext = value; }
    }
    /// <summary>
    /// In PreRec and Rec the protocol's own file options decide which slice, MIP and SUM outputs
    /// exist; any other mode uses previewSaveImageFileInfo. The property is read on each access, so
    /// a mode change takes effect on the next image.
    /// </summary>
    public SaveImageFileInfo SaveImgeInfo
    {
      get
      {
        SaveImageFileInfo ret;
        switch (MeasurementContextViewModel.RecordingMode.Status)
        {
          case ERecordingMode.PreRec:
          case ERecordingMode.Rec:
            ret = experiment.CurrentProtocol.Imaging.Protocol.ImageFileInfo;
            break;
          default:
            ret = previewSaveImageFileInfo;
            break;
        }
        return ret;
      }
    }

    #endregion SaveImgeInfo

    /// <summary>
    /// Serialises the dequeue from alignmentQueue and the dispatch to the UI worker and writer
    /// across concurrent DeliverNewImage calls.
    /// </summary>
    private object lockobj = new object();

    #region Analysis

    /// <summary>
    /// Both analysis instances exist from construction, and IsDelivarableToAnalysis replaces the
    /// one for the current mode with a new instance each time analysis is switched on.
    /// </summary>
    private ImageDelivererForAnalysis imageDelivererForAnalysisRec = new ImageDelivererForAnalysis();
    private ImageDelivererForAnalysis imageDelivererForAnalysisPreview = new ImageDelivererForAnalysis();

    #endregion Analysis

    /// <summary>
    /// Time stamp of the last image chosen to redraw the viewer; SetImageUpdateFlg compares new
    /// images against it for the 0.2 s throttle, and ResetDelivParam sets it back to MinValue so
    /// the first image after a reset always passes.
    /// </summary>
    private DateTime previosUpdateImageTime = DateTime.MinValue;

    public ImageDeliverer(MeasurementContextViewModel context, Experiment experiment, SettingProvider setting)
    {
      this.measurementContext = context;
      this.experiment = experiment;
      this.setting = setting;

      // Default filler for image descriptions; the public property can be replaced, and every
      // description fill in this class goes through it.
      FillImageDescriptionDelig = FillImageDescriptionDef;

      // The OME description maker is registered as static delegates on ImageDatabase, so
      // constructing another ImageDeliverer replaces the generators set here.
      omeImageDescriptionMaker = new OMEImageDescriptionMaker(experiment, context, setting.System, setting.System.OMEOptions.WritesOMEXMLToEachImageTag270);
      ImageDatabase.EncodeImageDescriptionDeligate = omeImageDescriptionMaker.GenOMEDescriptionForEachImage;
      ImageDatabase.EncodeImageDescriptionOriginalDeligate = omeImageDescriptionMaker.GenImageDescriptionXMLForEachImage;
    }

    #region deliverEvent

    public void DeliverNewImage(DelivererDataPackage imageForView, DelivererDataPackage imageForWriter, FootPrintCursor cursor)
    {
      // Both packages get their W, T, Z, C and camera fields from the cursor before anything else
      // sees them, because the writer builds file names from these descriptions.
      FillImageDescriptionDelig(imageForView.Image, ZImageType.Slice, cursor);
      FillImageDescriptionDelig(imageForWriter.Image, ZImageType.Slice, cursor);

      // The cursor is cloned so that later changes to the caller's cursor, such as
      // IsForceImageUpdate set by the viewer path, act on this image's own copy.
      ImageDelivererEventArgs ea = new ImageDelivererEventArgs
      {
        ImageForViewer = imageForView,
        ImageForWriter = imageForWriter,
        FootPrintCursor = cursor.Clone() as FootPrintCursor
      };

      // Spins in 1 ms sleeps until the cursor at the head of alignmentQueue has this image's T,
      // which keeps concurrent callers in queue order; after more than 1000 retries it throws.
      // First throws if the queue is empty, so a matching cursor must be queued before this call.
      int retryCount = 0;
      while (alignmentQueue.First().T != ea.FootPrintCursor.T)
      {
        Thread.Sleep(1);
        retryCount = retryCount + 1;
        if (retryCount > 1000)
        {
          throw new Exception("debug for alignmentQueue");
        }
      }
      lock (lockobj)
      {
        // Removes the head entry whose T just matched; the value itself is not used.
        alignmentQueue.TryDequeue(out var dummy);
        // Calls the UI worker's PopException before queuing more work; WaitTaskCompletion makes
        // the same call after each wait.
        ThrowWorkerException();
        if (deliverEventUI != null)
        {
          UIDeliveringWorker.EnqueueTask(() =>
          {
            // During Normal time-lapse, for any time point other than the first and the last, the
            // worker sleeps 5% of the viewer delivery time afterwards, capped at 150 ms. Example:
            // a 400 ms delivery gives 20 ms of sleep; a 4000 ms delivery gives 200 ms, cut to 150.
            // The sleep holds the worker, so the next UI task waits with it.
            double viewerBlockingRatio = experiment.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal &&
                                         ea.FootPrintCursor.T != 1 && ea.FootPrintCursor.T != ea.FootPrintCursor.T_Count ? 0.05 : 0;
            var sw = Stopwatch.StartNew();
            deliverEventUI(this, ea);
            long elapsedMs = sw.ElapsedMilliseconds;
            Provider.Current.WriteLog(new TraceLog { Information = string.Format("{0} Image Derivering to viewer Elapsed {1}ms", Name, elapsedMs) });

            int sleepMs = (int)(elapsedMs * viewerBlockingRatio);
            int sleepMsMax = 150; // VisualFreezのとき、超高速連続タイムラプスの撮影が停止するのを防止するため。
            sleepMs = sleepMs < sleepMsMax ? sleepMs : sleepMsMax;
            if (sleepMs > 0)
            {
              Thread.Sleep(sleepMs);
            }
          });
        }
        // Slice writing runs on the caller's thread inside the lock and only when the current file
        // options ask for slice images; MIP and SUM images reach the writer through their own
        // events instead.
        if (deliverEventWriter != null && SaveImgeInfo.ExistsSlice)
        {
          deliverEventWriter(this, ea);
        }
      }
    }

    private void ThrowWorkerException()
    {
      UIDeliveringWorker.PopException();
    }

    /// <summary>
    /// MIP,SUMの記入を行います。
    /// </summary>
    public Action<YCVImage, ZImageType, FootPrintCursor> FillImageDescriptionDelig { get; set; }

    #endregion deliverEvent

    #region UIDeliveringWorker

    /// <summary>
    /// Created on first use through UIDeliveringWorker; both completion callbacks log only waits
    /// longer than 1 ms.
    /// </summary>
    private BlockingTaskWorker uiDeliveringWorker;
    /// <summary>
    /// ライブイメージ転送Workerです。
    /// </summary>
    private BlockingTaskWorker UIDeliveringWorker
    {
      get
      {
        if (uiDeliveringWorker == null)
        {
          // The worker is built with 1 as its constructor argument; SetUIDelivParam and
          // ResetDelivParam later set its MaxReadyQueueCount, and SetImageUpdateFlg reads
          // ReadyQueueCount to decide whether the viewer has caught up.
          uiDeliveringWorker = new BlockingTaskWorker(1) { Name = "UIDeliveringWorker" };
          uiDeliveringWorker.WaitCompleted = (span) =>
          {
            if (span > TimeSpan.FromMilliseconds(1))
            {
              LogHelper.WriteTotalMillisecondsToTraceLog(Name, uiDeliveringWorker.Name + " Wait Completion Elapsed", span, true);
            }
          };
          uiDeliveringWorker.EnqueueCompleted = (span) =>
          {
            if (span > TimeSpan.FromMilliseconds(1))
            {
              LogHelper.WriteTotalMillisecondsToTraceLog(Name, uiDeliveringWorker.Name + " Wait Enqueue Elapsed", span, true);
            }
          };
        }
        return uiDeliveringWorker;
      }
    }

    #endregion UIDeliveringWorker

    #region IsDelivarableToBroadRangePreviewImages

    private bool isDelivarableToBroadRangePreviewImages;
    /// <summary>
    /// プレビュー広域画像の配送先の設定を行います。
    /// </summary>
    public bool IsDelivarableToBroadRangePreviewImages
    {
      get { return isDelivarableToBroadRangePreviewImages; }
      set
      {
        // Subscriptions change only when the value actually changes, so setting true twice does
        // not attach the handlers twice.
        if (isDelivarableToBroadRangePreviewImages != value)
        {
          if (value)
          {
            // The map handler is attached together with the preview handler, so map images are
            // written only while broad-range preview delivery is on.
            deliverEventUI += DeliverToBroadRangePreviewImages;
            //深度合成画像　MIPプレビューにマップ画像出力用が設定されている時の出力先
            deliverEventMap += DeliverToMapImages;
          }
          else
          {
            deliverEventUI -= DeliverToBroadRangePreviewImages;
            deliverEventMap -= DeliverToMapImages;
          }
        }
        isDelivarableToBroadRangePreviewImages = value;
      }
    }
    private void DeliverToBroadRangePreviewImages(object sender, ImageDelivererEventArgs e)
    {
      var image = e.ImageForViewer.Image;
      // Only the cursor is passed to the preview map update; the image itself is not handed over
      // here.
      MeasurementContextViewModel.MeasurementPrevirewData.UpdataMapImage(e.FootPrintCursor);
    }
    private void DeliverToMapImages(object sender, ImageDelivererEventArgs e)
    {
      // Works on a clone of the viewer image, whose description then receives the map paths. The
      // file goes to mapFolder\saveDir\fileName, and the relative path saveDir\fileName is kept
      // next to it. The writer image rides along as AttachedImageForMapDatabase, and the Preview
      // writer must already exist, which IsDelivarableToImageWriter arranges in Map and
      // CurrentArea modes.
      YCVImage image = (YCVImage)e.ImageForViewer.Image.Clone();
      YCVImage imageForWriter = e.ImageForWriter.Image;
      try
      {
        string mapFolder = experiment.CurrentMeasurement.RecordingItems.MapFolder;
        string saveDir = experiment.MapDirectoryDataBase.CurrentSaveImageFolder;
        string previewMapImagesDir = Path.Combine(mapFolder, saveDir);
        // The save folder is created on demand before the first map image of that folder is
        // written.
        if (!Directory.Exists(previewMapImagesDir))
        {
          Directory.CreateDirectory(previewMapImagesDir);
        }
        string fileName = ImageUtility.GetFileName(image.Description);
        string fullPath = Path.Combine(mapFolder, saveDir, fileName);
        string relativePath = Path.Combine(saveDir, fileName);
        image.Description.FileNameFullPath = fullPath;
        image.Description.FileNameRelativePath = relativePath;
        image.AttachedImageForMapDatabase = imageForWriter;
        imageDelivererForImageWriterPreview.DeliverToImageWriterMapImage(image);
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }
    #endregion IsDelivarableToBroadRangePreviewImages

    #region IsDelivarableToImageWriter
    private bool isDelivarableToImageWriter = false;

    /// <summary>
    /// 画像ファイルと情報ファイルの制作を開始する、画像書き込み用トレッドを起動します。
    /// </summary>
    public bool IsDelivarableToImageWriter
    {
      get { return isDelivarableToImageWriter; }
      set
      {
        // Work is done only on a real change of value, so a repeated true does not start a second
        // writer thread.
        if (value != isDelivarableToImageWriter)
        {
          if (value)
          {
            // The same handler serves slice, MIP and SUM images, so all three go through the path
            // and compression logic of DeliverToImageWriter.
            deliverEventWriter += DeliverToImageWriter;
            deliverEventProjection += DeliverToImageWriter;
            deliverEventProjectionSUM += DeliverToImageWriter;

            // The image index learns the W, T, Z and C ranges and the folder dividing method
            // before any image is written; if the index is null this set-up is skipped.
            var widx = experiment.CurrentMeasurement.RecordingItems.ImageDatabase.ImageIndex;
            if (widx != null)
            {
              widx.SetDimensionsRange(measurementContext.FootPrintCursor.W_Count,
                                      measurementContext.FootPrintCursor.T_Count,
                                      measurementContext.FootPrintCursor.Z_Count,
                                      measurementContext.FootPrintCursor.C_Count,
                                      setting.User.OtherUserParameters.FolderDividingMethod);
              // ゲッターに使用
              widx.GetZSlicesCountFromChannelIndexDelegate = experiment.CurrentMeasurement.ImagingProtocol.GetChannelsZIndexes;
              widx.GetChannelIndexMaxFromSubItemDelegate = experiment.CurrentMeasurement.ImagingProtocol.GetChannelIndexMaxFromSubItem;
              // Single-map wells, whether Map mode without multi-well or CurrentArea, use the
              // single-map well number calculation; every other mode uses the normal one.
              if ((MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Map && MeasurementContextViewModel.IsMultiWellMapMode == false)
                || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.CurrentArea)
              {
                widx.GetWellNumberDelegate = experiment.CurrentMeasurement.ImagingProtocol.GetWellNumberSingleMap; //ウェルID計算用
              }
              else
              {
                widx.GetWellNumberDelegate = experiment.CurrentMeasurement.ImagingProtocol.GetWellNumber; //ウェルID計算用
              }
            }
            if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
              // A new Rec writer is created on each enable, so handlers added earlier through the
              // forwarding events are not carried over.
              imageDelivererForImageWriterRec = new ImageDelivererForImageWriter();
              imageDelivererForImageWriterRec.StartImageWriterThread(experiment.CurrentMeasurement.RecordingItems.ImageDatabase
                , true);
            }
            else
            {
              imageDelivererForImageWriterPreview = new ImageDelivererForImageWriter();
              //深度合成画像　MIPプレビューにマップ画像出力用が設定されている時の出力先
              if ((MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Map)
                || (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.CurrentArea && MeasurementContextViewModel.LaserMode == LaserMode.Multicolor))
              {
                imageDelivererForImageWriterPreview.StartImageWriterThread(experiment.CurrentMeasurement.RecordingItems.ImageDatabase
                  , experiment.MapDirectoryDataBase);
              }
              else
              {
                imageDelivererForImageWriterPreview.StartImageWriterThread(experiment.CurrentMeasurement.RecordingItems.ImageDatabase
                  , false);
              }
            }
          }
          else
          {
            deliverEventWriter -= DeliverToImageWriter;
            deliverEventProjection -= DeliverToImageWriter;
            deliverEventProjectionSUM -= DeliverToImageWriter;

            // The instance to stop is chosen by the current recording mode, not by the one in
            // force at enable time, so the mode must not change while the writer is on.
            if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
              if (imageDelivererForImageWriterRec != null)
              {
                imageDelivererForImageWriterRec.ExitImageWriterThread();
              }

            }
            else
            {
              if (imageDelivererForImageWriterPreview != null)
              {
                imageDelivererForImageWriterPreview.ExitImageWriterThread();
              }

            }
          }
        }
        // The flag is stored even when nothing changed, which has no effect since it already
        // equals value.
        isDelivarableToImageWriter = value;
      }
    }

    private void DeliverToImageWriter(object sender, ImageDelivererEventArgs e)
    {
      // Soft-focus images are never written to disk.
      if (e.FootPrintCursor.IsSoftFocus)
      {
        return;
      }

      string folderPath;
      string fileName;
      // Rec paths also take the cursor's F_Count into account; preview paths do not. Both calls
      // return the folder and give the file name through the out parameter.
      if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
      {
        folderPath = experiment.CurrentMeasurement.RecordingItems.ImageFileNameCreator
          .CreateFilePathRec(experiment.ExperimentFolderPath
                            , experiment.CurrentMeasurement.RecordingItems.FolderName
                            , e.ImageForViewer.Image.Description
                            , e.FootPrintCursor.F_Count
                            , out fileName
                            );

      }
      else
      {
        folderPath = experiment.CurrentMeasurement.RecordingItems.ImageFileNameCreator
          .CreateFilePathPreview(experiment.ExperimentFolderPath
                                , experiment.CurrentMeasurement.RecordingItems.FolderName
                                , e.ImageForViewer.Image.Description
                                , out fileName
                                );
      }

      e.SetImagePath(fileName, folderPath);
      // The slice written here carries no map attachment; only DeliverToMapImages sets one.
      e.ImageForWriter.Image.AttachedImageForMapDatabase = null;

      // The compression option is read from the global user settings for each image, so a change
      // applies to the next image written.
      var compType = AppModel.CurrentInstance.SettingProvider.User.ImageCompressParameter.GetTiffCompressOption();
      if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
      {
        if (imageDelivererForImageWriterRec != null)
        {
          // Rec hands over the whole package and counts it in TotalImageCount; preview hands over
          // only the image and is not counted. Nothing is written or counted when the matching
          // writer is null.
          imageDelivererForImageWriterRec.DeliverToImageWriterDDP(e.ImageForWriter, compType);
          MeasurementContextViewModel.TotalImageCount++;
        }
      }
      else
      {
        if (imageDelivererForImageWriterPreview != null)
        {
          imageDelivererForImageWriterPreview.DeliverToImageWriterYCVImage(e.ImageForWriter.Image, compType);
        }
      }
    }
    /// <summary>
    /// UIOnly waits for the viewer worker alone; UI_Analyzer_Writer then drains analysis and the
    /// writer too.
    /// </summary>
    public enum EWaitTaskMode { UIOnly, UI_Analyzer_Writer }
    public void WaitTaskCompletion(EWaitTaskMode mode, Action<BlockingTaskWorkerCompletionEventArg> postProcess = null)
    {
      switch (mode)
      {
        case EWaitTaskMode.UIOnly:
          UIDeliveringWorker.WaitTaskCompletion(null);
          this.ThrowWorkerException();
          break;
        case EWaitTaskMode.UI_Analyzer_Writer:
          // The UI worker is drained first because its handler is what builds MIP, SUM and
          // analysis stacks and passes them on, so analysis and writer work are only complete once
          // the UI queue is empty.
          UIDeliveringWorker.WaitTaskCompletion(null);
          this.ThrowWorkerException();

          if (IsDelivarableToAnalysis)
          {
            ImageDelivererForAnalysis imageDelivererForAnalysis = imageDelivererForAnalysisPreview;
            if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
              imageDelivererForAnalysis = imageDelivererForAnalysisRec;
            }
            if (imageDelivererForAnalysis != null)
            {
              // Analysis is drained before the writer because analysis results are written through
              // DeliverToImageWriterRegion of the writer.
              imageDelivererForAnalysis.WaitTaskCompletion();
            }
          }

          if (IsDelivarableToImageWriter)
          {
            ImageDelivererForImageWriter imageDelivererForImageWriter = imageDelivererForImageWriterPreview;
            if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
              imageDelivererForImageWriter = imageDelivererForImageWriterRec;
            }
            if (imageDelivererForImageWriter != null)
            {
              // postProcess is passed only to the writer wait; the UI and analysis waits ignore
              // it.
              imageDelivererForImageWriter.WaitTaskCompletion(postProcess);
            }
          }
          break;

      }
    }
    #endregion IsDelivarableToImageWriter

    #region IsDelivarableToLiveImage

    private bool isDelivarableToLiveImage;
    /// <summary>
    /// リアルタイム表示を行います
    /// </summary>
    public bool IsDelivarableToLiveImage
    {
      get { return isDelivarableToLiveImage; }
      set
      {
        if (isDelivarableToLiveImage != value)
        {
          if (value)
          {
            // Like the other flags, the handler is attached only on a real change of value.
            deliverEventUI += DeliverToLiveImage;
          }
          else
          {
            deliverEventUI -= DeliverToLiveImage;
          }
        }
        isDelivarableToLiveImage = value;
      }
    }

    /// <summary>
    /// The previous... indices hold the footprint of the last redrawn image.
    /// DeliverToLiveImageMainthread writes them and SetImageUpdateFlg reads them, and all start at
    /// 0.
    /// </summary>
    private int previousWellIndex;
    private int previousFieldIndex;
    private int previousTimePointIndex;
    private int previousAreaIndex;
    private bool previosIsSoftFocus;
    private const double MAX_UPDATE_VIEW_FPS = 5;
    /// <summary>
    /// Upper bound on how much exposure time the UI ready queue may cover; SetUIDelivParam divides
    /// it by the exposure to size the queue.
    /// </summary>
    private const double MAX_VIEW_ELAPSED_TIMEOUT_MS = 3000;
    /// <summary>
    /// Number of images in a row that skipped the viewer redraw; it is copied into each event and
    /// reset to 0 on the next redraw.
    /// </summary>
    private int imageUpdateSkipCount = 0;

    #region テキスト焼き付け処理

    /// <summary>
    /// Text renderer for dummy camera images, created with binning 1 on first use and replaced by
    /// FillImageDescriptionDef when the image binning differs.
    /// </summary>
    private AsciiTextImage ti = null;
    /// <summary>
    /// 画像サイズに対応したデジタルビューテキストの作成。
    /// </summary>
    private AsciiTextImage Ti
    {
      get
      {
        if (ti == null)
        {
          ti = new AsciiTextImage(1);
        }
        return ti;

      }

      set
      {
        ti = value;
      }
    }


    #endregion テキスト焼き付け処理

    //リアルタイム表示の処理　ライブ画像のDeliver
    private void DeliverToLiveImage(object sender, ImageDelivererEventArgs e)
    {
      // Runs on the UI worker for each delivered image, decides whether the viewer redraws,
      // prepares the images if needed and then runs DeliverToLiveImageMainthread on the dispatcher
      // thread.
      FootPrintCursor fp = e.FootPrintCursor;
      var imageForWriter = e.ImageForWriter.Image;
      var darkImgForForWriter = e.ImageForWriter.DarkImage; //CameraDarkChargeIntensityをFill済み
      var imageForView = e.ImageForViewer.Image;
      var darkImgForView = e.ImageForViewer.DarkImage;

      SetImageUpdateFlg(imageForWriter, fp);
      // The event carries the count of images skipped before this one, read before the counter is
      // updated below.
      e.SkipCount = imageUpdateSkipCount;

      // Skipped images still increment the package's action count, and the method returns before
      // any stack, MIP, SUM or analysis work for them.
      if (fp.IsForceImageUpdate == false)
      {
        imageUpdateSkipCount = imageUpdateSkipCount + 1;
        e.ImageForWriter.IncrementActionCount();
        return; //画像描画処理をスキップ
      }
      else
      {
        // Preparation is needed only when either completion flag has a value; with both flags null
        // the images are used as delivered.
        if ((e.ImageForWriter.IsRotateAndCorrectionCompleted.HasValue
          || e.ImageForViewer.IsTrimmingCompleted.HasValue))
        {
          try
          {
            // The package semaphore is held while images may be replaced, and it is released in
            // finally even if correction or trimming throws.
            e.ImageForWriter.WaitWithSemaphore();
            // When run, rotation and correction are applied to the writer package if not yet done,
            // the viewer package then takes the writer's image and dark image, and trimming is
            // applied to the viewer if not yet done. With both flags already true this step is
            // skipped and the viewer keeps its own images.
            var fillAction = new Action(() =>
            {
              // 演算は、UIスレッドでも実行するので必要な時だけ実行します。
              if (e.ImageForWriter.IsRotateAndCorrectionCompleted == false)
              {
                ((DelivererDataPackage)(e.ImageForWriter)).DoRotateAndCorrection((DelivererDataPackage)(e.ImageForWriter));
              }
              e.ImageForViewer.Image = e.ImageForWriter.Image;
              e.ImageForViewer.DarkImage = e.ImageForWriter.DarkImage;

              if (e.ImageForViewer.IsTrimmingCompleted == false)
              {
                ((DelivererDataPackage)(e.ImageForWriter)).DoTrimming((DelivererDataPackage)(e.ImageForViewer)
                                                                    , (DelivererDataPackage)(e.ImageForWriter)
                                                                    , e.ImageForWriter.Image
                                                                    , e.ImageForWriter.DarkImage);
              }
            });

            if (e.ImageForWriter.IsRotateAndCorrectionCompleted == false || e.ImageForViewer.IsTrimmingCompleted == false)
            {
              fillAction();
            }

            imageForWriter = e.ImageForWriter.Image;
            darkImgForForWriter = e.ImageForWriter.DarkImage; //CameraDarkChargeIntensityをFill済み
            imageForView = e.ImageForViewer.Image;
            darkImgForView = e.ImageForViewer.DarkImage;
          }
          finally
          {
            e.ImageForWriter.ReleaseWithSemaphore();
          }
        }
        e.ImageForWriter.IncrementActionCount();
        imageUpdateSkipCount = 0;
      }

      // When already on the dispatcher thread the main-thread work runs inline; otherwise
      // Dispatcher.Invoke blocks the UI worker until it finishes, which keeps viewer deliveries in
      // order.
      if (Util.UtilExpress.IsDispatcherThread(Thread.CurrentThread))
      {
        DeliverToLiveImageMainthread(e);
        return; //UIスレッドからの設定はすぐに反映
      }
      else
      {

        Action<ImageDelivererEventArgs> a = DeliverToLiveImageMainthread;
        var fpc = fp;
        // On the last soft-focus slice the view model's cursor leaves soft-focus mode before the
        // final delivery; both branches then deliver the same way.
        if (fpc.IsSoftFocus && experiment.CurrentImagingProtocol.FocusSetting.SFParameter.SFSlices == fpc.Z)
        {
          MeasurementContextViewModel.FootPrintCursor.IsSoftFocus = false;
          System.Windows.Application.Current.Dispatcher.Invoke(a, e);
          return;
        }
        else
        {
          System.Windows.Application.Current.Dispatcher.Invoke(a, e);
        }
      }
    }

    /// <summary>
    /// Decides whether this image redraws the viewer, writing the answer into the cursor's
    /// IsForceImageUpdate. Outside interval time-lapse, every image redraws. Inside it, a redraw
    /// happens on a well, area or field change, at the first or last time point, for the rest of a
    /// time point already shown, or when the cursor already asked for one.
    /// </summary>
    private void SetImageUpdateFlg(YCVImage img, FootPrintCursor footPrintCursor)
    {
      if (experiment.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal)
      {
        // A change of well, area or field always redraws, so the first image of a new position is
        // never skipped.
        if (previousWellIndex != footPrintCursor.W || previousAreaIndex != footPrintCursor.A || previousFieldIndex != footPrintCursor.F)
        {
          footPrintCursor.IsForceImageUpdate = true;
        }
        else if (footPrintCursor.T == 1 || footPrintCursor.T == footPrintCursor.T_Count || footPrintCursor.IsForceImageUpdate || footPrintCursor.T == previousTimePointIndex)
        {
          footPrintCursor.IsForceImageUpdate = true;
        }
        else if (previousTimePointIndex != footPrintCursor.T
          && img.Description.TimeStamp >= previosUpdateImageTime + TimeSpan.FromSeconds(0.2) //タイムスタンプが表示されるiteration内は必ず最後のチャンネルまで表示する
          && UIDeliveringWorker.ReadyQueueCount <= 0                                        //画面を表示し終わっていたら、表示を行う（タイムラプスのスキップで更新）
          )
        {
          footPrintCursor.IsForceImageUpdate = true;
        }
        // This method never sets the flag to false, so a cursor that arrives with
        // IsForceImageUpdate already true always redraws.
        if (footPrintCursor.IsForceImageUpdate)
        {
          previosUpdateImageTime = img.Description.TimeStamp;
        }
      }
      else
      {
        footPrintCursor.IsForceImageUpdate = true;
      }
    }

    private void DeliverToLiveImageMainthread(ImageDelivererEventArgs e)
    {
      FootPrintCursor fp = e.FootPrintCursor;
      var imageForWriter = e.ImageForWriter.Image; //輝度は合わせない
      var darkImgForForWriter = e.ImageForWriter.DarkImage; //CameraDarkChargeIntensityをFill済み
      var imageForViewerX = e.ImageForViewer.Image;
      var darkImgForViewerX = e.ImageForViewer.DarkImage;
      MeasurementPrevirewData prevData = MeasurementContextViewModel.MeasurementPrevirewData;
      int skipCount = e.SkipCount;

      #region 足跡情報を保存し、足跡情報に変化があったら、画像画面の描画もリセットする。

      // A new well or time point clears the channel stacks so slices of different positions are
      // never combined into one MIP or SUM; the ternaries amount to storing the new index.
      if (previousWellIndex != fp.W || previousTimePointIndex != fp.T)
      {
        previousWellIndex = previousWellIndex == fp.W ? previousWellIndex : fp.W;
        previousTimePointIndex = previousTimePointIndex == fp.T ? previousTimePointIndex : fp.T;

        prevData.ClearChannelImageStacks();
      }
      // An area change is recorded without clearing the stacks.
      if (previousAreaIndex != fp.A)
      {
        previousAreaIndex = previousAreaIndex == fp.A ? previousAreaIndex : fp.A;
      }
      // A field change clears the stacks like a well or time point change.
      if (previousFieldIndex != fp.F)
      {
        previousFieldIndex = previousFieldIndex == fp.F ? previousFieldIndex : fp.F;

        prevData.ClearChannelImageStacks();
      }

      // Switching soft focus on or off calls RemoveChannelImageStacks rather than
      // ClearChannelImageStacks.
      if (previosIsSoftFocus != fp.IsSoftFocus)
      {
        previosIsSoftFocus = fp.IsSoftFocus;

        prevData.RemoveChannelImageStacks();
      }
      #endregion 足跡情報を保存し、足跡情報に変化があったら、画像を一度リセットする。

      #region ImageStack初期化
      //枚数に合わせて、リストを作成する
      if (!prevData.ChannelImageStacks.ContainsKey(fp.CurrentChannel.Number))//Channel別にListを作っている
      {
        // A channel seen for the first time gets a viewer stack and an original stack, both
        // starting with the camera's DarkCharge_ADU as a single offset.
        int currentDarkOffsetValue = (int)fp.CurrentChannel.CameraSetting.Camera.DarkCharge_ADU;
        ImageStackProjection prevRingImages = new ImageStackProjection { DarkOffsetValue = currentDarkOffsetValue };
        ImageStackProjection originalImages = new ImageStackProjection { DarkOffsetValue = currentDarkOffsetValue };

        prevData.ChannelImageStacks[fp.CurrentChannel.Number] = prevRingImages;
        prevData.ChannelOriginalImageStacks[fp.CurrentChannel.Number] = originalImages;
      }

      // With flat field correction, the stacks use no per-pixel dark image; they use the mean of
      // the writer dark image, truncated, as one offset. Example: a mean of 100.7 gives 100.
      // Without it, the viewer stack gets the viewer dark image and the original stack gets the
      // writer dark image.
      if (FlatFieldCorrection.FlatFieldCorrctionCanExecute(fp.CurrentChannel, experiment.CurrentProtocol.Imaging.Protocol.FlatFieldCorrectSetting))
      {
        prevData.ChannelImageStacks[fp.CurrentChannel.Number].DarkImage = null;
        prevData.ChannelOriginalImageStacks[fp.CurrentChannel.Number].DarkImage = null;

        int darkOffsetValue = (int)(darkImgForForWriter.Mean);
        prevData.ChannelImageStacks[fp.CurrentChannel.Number].DarkOffsetValue = darkOffsetValue;
        prevData.ChannelOriginalImageStacks[fp.CurrentChannel.Number].DarkOffsetValue = darkOffsetValue;
      }
      else
      {
        prevData.ChannelImageStacks[fp.CurrentChannel.Number].DarkImage = darkImgForViewerX;
        prevData.ChannelOriginalImageStacks[fp.CurrentChannel.Number].DarkImage = darkImgForForWriter;
      }
      #endregion

      // ImageStackが前Actionから引き続き使い回される場合が普通にあります。

      // 画像をStackに追加
      prevData.ChannelImageStacks[fp.CurrentChannel.Number].Add(imageForViewerX, this.SaveImgeInfo.ExistsMIP, this.SaveImgeInfo.ExistsSUM);
      // Both stacks receive the slice with the MIP and SUM switches of the current file options,
      // so what they accumulate follows the recording mode.
      prevData.ChannelOriginalImageStacks[fp.CurrentChannel.Number].Add(imageForWriter, this.SaveImgeInfo.ExistsMIP, this.SaveImgeInfo.ExistsSUM);

      #region MIP SUM生成と表示設定

      // MIP and SUM are emitted only on the last Z of the stack, when the whole stack has been
      // added.
      if (CheakSaveMipImage(fp))
      {
        if (this.SaveImgeInfo.ExistsMIP)
        {
          SaveMipImage(fp);
        }
        if (this.SaveImgeInfo.ExistsSUM)
        {
          SaveSUMImage(fp);
        }
      }
      #endregion MIP SUM生成と表示設定

      #region SetAnalysisImage
      // Analysis runs once per field, on the last Z of the last channel in PreRec or Rec.
      if (CheakAnalysisImage(fp))
      {
        AnalysisImages(prevData);
      }
      #endregion SetAnalysisImage

      #region SetMapImage
      //深度合成画像　MIPプレビューにマップ画像出力用が設定されている時の出力先　
      //マルチウェルモードでのマップ撮影時でもZSlice数は１のため現在も動作に変更はなし
      if (CheackSaveMapImage(fp))
      {
        // Map output uses the viewer MIP of the current channel, taken after this slice was added.
        SaveMapImage(fp);
      }
      #endregion SetMapImage

      //viewerへ画像のみダウンロードし、更新インデックスのdictionaryを更新予約する。
      var addUpdateInfoToViewActoon = new Action(() =>
        {
          prevData.UpdateLiveImage(fp, imageForViewerX, skipCount);
        });

      // The method already runs on the dispatcher thread, so this Invoke runs the live image
      // update inline before returning.
      System.Windows.Application.Current.Dispatcher.Invoke(addUpdateInfoToViewActoon);
    }

    private void AnalysisImages(MeasurementPrevirewData prevData)
    {
      if (deliverAnalysisEvent != null)
      {
        // A non-null TSeries limits analysis to the listed time points; the check uses the view
        // model's cursor T.
        var tSeries = experiment.CurrentMeasurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.TSeries.ItemValues;
        if (tSeries != null && !tSeries.Contains(MeasurementContextViewModel.FootPrintCursor.T))
        {
          return;
        }
        var imageStacks = new ChannelImageStack<YCVImage>();
        int maxCount = prevData.ChannelImageStacks.Max((a) => a.Value.Count);
        foreach (int key in prevData.ChannelImageStacks.Keys)
        {
          int[] zIndexes = experiment.CurrentMeasurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
          // With no ZSeries, each slice is copied with its original Z, and the stack's own MIP and
          // SUM are reused unchanged.
          if (zIndexes == null)
          {
            ImageStack<YCVImage> imageStack = new ImageStack<YCVImage>();
            foreach (var item in prevData.ChannelImageStacks[key])
            {
              imageStack.Add(item.Key, item.Value);
            }
            imageStack.MIPImage = prevData.ChannelImageStacks[key].MipImage;
            imageStack.SumImage = prevData.ChannelImageStacks[key].SumImage;
            imageStacks.Add(key, imageStack);
          }
          else
          {
            ImageStack<YCVImage> imageStack = new ImageStack<YCVImage>();
            // With a ZSeries, only the listed slices are kept and renumbered from 1. Example:
            // zIndexes {1, 3, 5} keep the slices with Z 1, 3 and 5 as Z 1, 2 and 3.
            int zMag = 1; // zIndexes自体の間隔（2 4 6 8 10 なら 2）はRing側が吸収して schema側 ItemValuesにはすでに等間隔への番号置換が終わった数列が入っているので
            //それとItemValues.Count()で足りる。
            foreach (var item in prevData.ChannelImageStacks[key])
            {
              if (zIndexes.Contains(item.Value.Description.Z))
              {
                // Z is overwritten on the description of the image taken from the preview stack,
                // not on a copy.
                item.Value.Description.Z = zMag;// imageStack[z]からアクセスする場合にこちらでなければならない。
                imageStack.Add(zMag, item.Value);
                zMag = zMag + 1;
              }
            }
            // The dark image and offset come from the current channel of the view model cursor and
            // serve every channel in the loop.
            var darkImg = prevData.ChannelImageStacks[MeasurementContextViewModel.FootPrintCursor.CurrentChannel.Number].DarkImage; // this assumes all channels have the same attributes such as binning and exposure.
            var darkImgOffset = prevData.ChannelImageStacks[MeasurementContextViewModel.FootPrintCursor.CurrentChannel.Number].DarkOffsetValue;

            #region MIPSUM

            SumImageProjector prjSum = null;
            YCVImage sumimage = null;
            YCVImage mipimage = null;
            int processedZCount = 0;
            // The first selected slice clears the stack's SumImage and MipImage buffers and seeds
            // them, starting the sum projector with its data and copying it into the MIP. Later
            // slices are added to the sum with the dark image, or with the scalar offset when
            // there is none. These buffers belong to the preview stack, so its full-Z projections
            // are overwritten by this subset.
            foreach (var item in imageStack)
            {
              // 最初はActionCountが0なので、Updateしない。
              if (processedZCount > 0)
              {
                if (darkImg != null)
                {
                  prjSum.AddImage(item.Value.data, darkImg.data);
                }
                else
                {
                  prjSum.AddImage(item.Value.data, darkImgOffset);
                }
              }
              else
              {
                sumimage = prevData.ChannelImageStacks[key].SumImage;
                Array.Clear(sumimage.data, 0, sumimage.data.Length);
                prjSum = new SumImageProjector(item.Value.data);
              }

              if (processedZCount == 0)
              {
                mipimage = prevData.ChannelImageStacks[key].MipImage;
                Array.Clear(mipimage.data, 0, mipimage.data.Length);
                Array.Copy(item.Value.data, mipimage.data, mipimage.data.Length);
              }
              // MIP更新
              if (YCVImageWrapper.GetChannel(item.Value).Method == MethodType.Min || YCVImageWrapper.GetChannel(item.Value).Method == MethodType.TemporalMin)
              {
                Projection_ushort.GetMinimumIntensityProjectedImage2Para(mipimage.data, item.Value.data);
              }
              else
              {
                Projection_ushort.GetMaxmumIntensityProjectedImage2Para(mipimage.data, item.Value.data);
              }
              processedZCount++;
            }
            // The ushort sum is written out only if the projector has not already produced it;
            // with no selected slice prjSum is null and SumImage and MIPImage end up null.
            if (prjSum != null && prjSum.IsCreatedLatestData == false)
            {
              prjSum.SetSumImageToUshort(ref sumimage.data);
            }
            imageStack.SumImage = sumimage;
            imageStack.MIPImage = mipimage;


            #endregion MIPSUM

            imageStacks.Add(key, imageStack);
          }
        }

        // One event carries every channel of the field.
        deliverAnalysisEvent(this, new ImageDeliverForAnalysisEventArgs { ChannelImageStack = imageStacks });
      }
    }

    //MIP：　画像を、視野ごとに備えておくのをやめて、現在の視野に相当する最近のMIP画像があればよい。
    private void SaveMipImage(FootPrintCursor footPrintCursor)
    {
      // The MIP buffers of both stacks get MIP descriptions in place, with Z and PositionZ set to
      // 0, before being handed to the writer through the projection event.
      YCVImage img = MeasurementContextViewModel.MeasurementPrevirewData.ChannelImageStacks[footPrintCursor.CurrentChannel.Number].MipImage;
      FillImageDescriptionDelig(img, ZImageType.MIP, footPrintCursor);

      YCVImage imgOriginal = MeasurementContextViewModel.MeasurementPrevirewData.ChannelOriginalImageStacks[footPrintCursor.CurrentChannel.Number].MipImage;
      FillImageDescriptionDelig(imgOriginal, ZImageType.MIP, footPrintCursor);

      if (deliverEventProjection != null)
      {
        ImageDelivererEventArgs ea = new ImageDelivererEventArgs { FootPrintCursor = footPrintCursor };
        // Each projection is wrapped in a new DelivererDataPackage built with 0.
        ea.ImageForViewer = new DelivererDataPackage(0) { Image = img };
        ea.ImageForWriter = new DelivererDataPackage(0) { Image = imgOriginal };

        deliverEventProjection(this, ea);
      }
    }
    //SUM：　画像を、視野ごとに備えておくのをやめて、現在の視野に相当する最近のSUM画像があればよい。
    private void SaveSUMImage(FootPrintCursor footPrintCursor)
    {
      // Same path as SaveMipImage but for SUM buffers and the SUM event.
      YCVImage img = MeasurementContextViewModel.MeasurementPrevirewData.ChannelImageStacks[footPrintCursor.CurrentChannel.Number].SumImage;
      FillImageDescriptionDelig(img, ZImageType.SUM, footPrintCursor);

      YCVImage imgOriginal = MeasurementContextViewModel.MeasurementPrevirewData.ChannelOriginalImageStacks[footPrintCursor.CurrentChannel.Number].SumImage;
      FillImageDescriptionDelig(imgOriginal, ZImageType.SUM, footPrintCursor);

      if (deliverEventProjectionSUM != null)
      {
        ImageDelivererEventArgs ea = new ImageDelivererEventArgs { FootPrintCursor = footPrintCursor };
        ea.ImageForViewer = new DelivererDataPackage(0) { Image = img };
        ea.ImageForWriter = new DelivererDataPackage(0) { Image = imgOriginal };
        deliverEventProjectionSUM(this, ea);
      }
    }

    //MIP、SUMを書くかどうかを決める。
    private bool CheakSaveMipImage(FootPrintCursor footPrintCursor)
    {
      // Soft-focus stacks never produce MIP or SUM.
      if (footPrintCursor.IsSoftFocus)
      {
        return false;
      }
      else
      {
        // Example: zIxes {1, 2, 3} makes Z 3 the trigger. A single index never produces MIP or
        // SUM, in any mode.
        int[] zIxes = MakeZIxes(footPrintCursor);
        int lastZ = zIxes.Last();
        if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec
          || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.PreRec)
        {
          return zIxes.Length == 1 ? false : (footPrintCursor.Z == lastZ) ? true : false;// 1枚だけの場合MIPをプレビューもレコーディングも作成せず
        }
        else
        {
          // Outside PreRec and Rec, MIP and SUM are made only in ZStack mode, never at Z 1, and
          // only on the last Z of more than one.
          return (measurementContext.StackMode == StackMode.ZStack)
            && (footPrintCursor.Z != 1)
            && (zIxes.Length > 1 && footPrintCursor.Z == lastZ);// 1枚だけの場合MIPを作成せず
        }
      }
    }

    private bool CheakAnalysisImage(FootPrintCursor footPrintCursor)
    {
      // All three conditions are needed: PreRec or Rec, last channel of the well and field, and
      // last Z of that channel.
      bool recordingModeCondition = MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec
                                    || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.PreRec;
      bool lastChannelCondition = experiment.CurrentImagingProtocol.IsLastChannel(footPrintCursor.W, footPrintCursor.F, footPrintCursor.CurrentChannel);
      int lastZ = MakeZIxes(footPrintCursor).Last();
      bool lastZCondition = footPrintCursor.Z == lastZ;

      return recordingModeCondition && lastChannelCondition && lastZCondition;
    }

    private void SaveMapImage(FootPrintCursor footPrintCursor)
    {
      // The viewer MIP is cloned because DeliverToMapImages writes file paths into the description
      // of the image it receives.
      YCVImage img = (YCVImage)MeasurementContextViewModel.MeasurementPrevirewData.ChannelImageStacks[footPrintCursor.CurrentChannel.Number].MipImage.Clone();
      FillImageDescriptionDelig(img, ZImageType.MIP, footPrintCursor);

      var des = (ImageDescription)img.Description.Clone();

      YCVImage imgOriginal = MeasurementContextViewModel.MeasurementPrevirewData.ChannelOriginalImageStacks[footPrintCursor.CurrentChannel.Number].MipImage;
      FillImageDescriptionDelig(imgOriginal, ZImageType.MIP, footPrintCursor);

      if (deliverEventMap != null)
      {
        // The map event carries no cursor; DeliverToMapImages uses only the two images.
        ImageDelivererEventArgs ea = new ImageDelivererEventArgs();
        ea.ImageForViewer = new DelivererDataPackage(0) { Image = img };
        ea.ImageForWriter = new DelivererDataPackage(0) { Image = imgOriginal };
        deliverEventMap(this, ea);
      }
    }

    #region SaveMapDiskImages

    //深度合成画像　MIPプレビューにマップ画像出力用
    public bool CheackSaveMapImage(FootPrintCursor footPrintCursor)
    {
      if (footPrintCursor.IsSoftFocus)
      {
        return false;
      }
      else
      {
        // Only Map mode, or CurrentArea with the multicolor laser mode, produces map images; Snap
        // mode emits every image, other stack modes only the last Z.
        if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Map
          || (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.CurrentArea && MeasurementContextViewModel.LaserMode == LaserMode.Multicolor))
        {
          if (MeasurementContextViewModel.StackMode == StackMode.Snap)
          {
            return true;
          }
          else
          {
            int lastZ = MakeZIxes(footPrintCursor).Last();
            return (footPrintCursor.Z == lastZ) ? true : false;
          }
        }
        return false;
      }
    }

    #endregion

    //MIP、SUMを書く際のZインデックスを取得する
    private int[] MakeZIxes(FootPrintCursor footPrintCursor)
    {
      int[] zIxes;
      // PreRec and Rec take Z indexes per well, field and channel; preview uses the multicolor
      // per-color indexes or the stack-mode indexes.
      if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec
        || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.PreRec)
      {
        zIxes = experiment.CurrentProtocol.Imaging
          .GetChannelsZIndexes(footPrintCursor.W, footPrintCursor.F, footPrintCursor.CurrentChannel);
      }
      else
      {
        if (MeasurementContextViewModel.LaserMode == LaserMode.Multicolor)
        {
          zIxes = experiment.CurrentProtocol.Imaging
            .GetChannelsZIndexesByColorPreview(footPrintCursor.CurrentChannel);
        }
        else
        {
          zIxes = experiment.CurrentProtocol.Imaging
            .GetChannelsZIndexesByPreview(footPrintCursor.CurrentChannel, MeasurementContextViewModel.StackMode);
        }
      }
      return zIxes;
    }
    void FillImageDescriptionDef(YCVImage image, ZImageType zType, FootPrintCursor footPrintCursor)
    {
      // Slices keep the cursor's Z and stage height (Z position plus field bottom offset); MIP and
      // SUM images get Z 0 and PositionZ 0.
      bool is2D = zType != ZImageType.Slice;
      image.Description.Mip = zType == ZImageType.MIP ? true : false;
      image.Description.Sum = zType == ZImageType.SUM ? true : false;
      image.Description.C = footPrintCursor.C;
      image.Description.T = footPrintCursor.T;
      image.Description.F = footPrintCursor.F;
      image.Description.W = footPrintCursor.W;
      image.Description.A = footPrintCursor.A;
      image.Description.Z = is2D == false ? footPrintCursor.Z : 0;

      image.Description.ChannelNumber = footPrintCursor.CurrentChannel.Number;
      image.Description.Channel = footPrintCursor.CurrentChannel;
      image.Description.WellNumber = footPrintCursor.CurrentWell.Number;
      image.Description.ColumnIndex = footPrintCursor.Col.Value;
      image.Description.RowIndex = footPrintCursor.Row.Value;
      image.Description.LightSource = footPrintCursor.CurrentChannel.LightSource.Name;
      image.Description.LaserPower = footPrintCursor.CurrentChannel.LightSource.Power;
      image.Description.ExpotureTime_ms = footPrintCursor.CurrentChannel.LightSource.Exposure;
      IGainParameter gain = footPrintCursor.CurrentChannel.CameraSetting.Gain;
      image.Description.GainType = gain.Type.ToString();
      // A physical gain stores the number and a percent string, such as 50 giving "50%"; an index
      // gain stores only its text; any other gain type throws InvalidOperationException.
      if (gain.Type == ECameraGainType.PhysicalValue)
      {
        image.Description.Gain = gain.Value;
        image.Description.GainString = gain.Value.ToString() + "%";
      }
      else if (gain.Type == ECameraGainType.Index)
      {
        image.Description.GainString = gain.Text;
      }
      else
      {
        throw new InvalidOperationException();
      }
      image.Description.BinningNumber = footPrintCursor.CurrentChannel.CameraSetting.Binning;
      image.Description.CenterPositionX = footPrintCursor.CurrentField.X;
      image.Description.CenterPositionY = footPrintCursor.CurrentField.Y;
      image.Description.PositionZ = is2D == false ? footPrintCursor.CurrentZPosition.Value_um + footPrintCursor.CurrentField.BottomOffset.Value_um : 0;
      var cameraParam = footPrintCursor.CurrentChannel.CameraSetting.Camera;
      // The objective is looked up by the channel's ObjectiveIndex, and the magnification is
      // truncated to int.
      int magnification = (int)experiment.CurrentMeasurement.ImagingProtocol.Protocol.ObjectiveList[footPrintCursor.CurrentChannel.ObjectiveIndex].Magnification;
      image.Description.Magnification = magnification;
      var magCoefficient = AppModel.CurrentInstance.MeasurementContextViewModel.CurrentMagnificationRatio;
      // With no magnification ratio selected, a coefficient of 1 is stored.
      decimal lensMagCoefficientValue = null == magCoefficient ? 1m : magCoefficient.Coefficient;
      image.Description.CalibTableRow = lensMagCoefficientValue;

      // Example: a 6.5 µm cell with 2048 effective pixels gives a side range of 13312.
      image.Description.SideRangeX = (int)(cameraParam.HorizonalCellSize_um * cameraParam.EffectiveHorizontalPixels_pixel);
      image.Description.SideRangeY = (int)(cameraParam.VerticalCellSize_um * cameraParam.EffectiveVerticalPixels_pixel);
      // Example: 6.5 µm cells, 20x and binning 2 give 6.5 / 20 x 2 = 0.65 µm per pixel.
      image.Description.XYResolution_um = decimal.Divide(cameraParam.HorizonalCellSize_um, magnification) * footPrintCursor.CurrentChannel.CameraSetting.Binning;
      image.Description.ZResolution_um = experiment.CurrentMeasurement.ImagingProtocol.Protocol.ZSetting.StepHeight_um;
      Action calcMaxMinIntencityAction = () =>
        {
          ushort min = ushort.MaxValue;
          ushort max = ushort.MinValue;
          ImageHistogramMaker.CalcMinMax(image.data, 0, image.data.Length, ref min, ref max);
          image.Description.MinIntensity = min;
          image.Description.MaxIntensity = max;
        };
      // Live acquisition skips the full-image min/max scan, so those descriptions keep whatever
      // min and max they already had.
      if (!footPrintCursor.IsLiveAcquisition)
      {
        calcMaxMinIntencityAction();
      }

      #region CreateDummyImage

      // Text is drawn only with the dummy camera, only on slice images and only when the
      // description allows it.
      if (AppModel.CurrentInstance.SettingProvider.User.DebugParameter.UseDummyCamera
          && is2D == false && image.Description.IsDrawingTextUsingDummyCameraEnabled
        )
      {
        #region ダミー文字描画

        // The renderer is rebuilt when the image binning differs from the one it was made for.
        if (Ti.Binning != image.Description.BinningNumber) //(新しく生成いたします。）
        {
          Ti = new AsciiTextImage(image.Description.BinningNumber);
        }

        List<string> dummyStrs = new List<string> { };

        // Example: well number 12, row 1, column 3 gives "W0012R01C03".
        dummyStrs.Add("W" + image.Description.WellNumber.ToString("0000") + "R" + image.Description.RowIndex.ToString("00") + "C" + image.Description.ColumnIndex.ToString("00"));
        dummyStrs.Add("W" + image.Description.W.ToString("000") + "A" + image.Description.A.ToString("000") + "F" + image.Description.F.ToString("000"));
        dummyStrs.Add("T" + image.Description.T.ToString("000") + "Z" + image.Description.Z.ToString("000") + "C" + image.Description.C.ToString("0"));

        Action<int, int> drawDummyImages = (left, top) =>
          {
            // Line numbering starts at 1, so the first line is drawn one text height below the top
            // edge, and each further line one height lower.
            int asciiDrawLineNumber = 1;
            foreach (var str in dummyStrs)
            {
              ti.DrawText(left, top + ti.AsciiImgHeight * asciiDrawLineNumber, image.data, image.Width, str,
                          (ushort)image.Description.MinIntensity, (ushort)image.Description.MaxIntensity);
              asciiDrawLineNumber++;
            }
          };
        // With an ROI, the text starts at the ROI corner; otherwise at 0,0.
        if (image.Description.IsRoiEnabled)
        {
          drawDummyImages(image.Description.RoiRectX, image.Description.RoiRectY);
        }
        else
        {
          drawDummyImages(0, 0);
        }
        #endregion ダミー文字描画

        // Min and max are measured again after drawing so they include the text pixels.
        calcMaxMinIntencityAction();

      }
      #endregion
    }
    #endregion

    #region IsDelivarableToAnalysis

    private bool isDelivarableToAnalysis;
    public ImageDelivererForAnalysis ImageDelivererForAnalysis
    {
      get
      {
        // Returns the Rec instance only in Rec mode, and the preview instance in every other mode.
        if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
        {
          return imageDelivererForAnalysisRec;
        }
        else
        {
          return imageDelivererForAnalysisPreview;
        }
      }
    }

    /// <summary>
    /// 画像解析スレッドを起動します
    /// </summary>
    public bool IsDelivarableToAnalysis
    {
      get
      {
        return isDelivarableToAnalysis;
      }
      set
      {
        // Work is done only on a real change of value, and analysis threads are started or stopped
        // to match.
        if (isDelivarableToAnalysis != value)
        {

          if (value)
          {
            deliverAnalysisEvent += DeliverToAnalysis;
            MeasurementProtocol measuermentProtocol = experiment.CurrentMeasurement.Protocol.MeasurementProtocol;
            FeatureDB featureDataBase = experiment.CurrentMeasurement.RecordingItems.FeatureDataBase;
            RegionPathCreator regionPathCreator = experiment.CurrentMeasurement.RecordingItems.RegionPathCreator;

            //チャンネルごとの単位変換器の生成
            Dictionary<int, Welbetor.LS.ICM.Util.UnitConverter> unitConverters = new Dictionary<int, Util.UnitConverter>();
            // A unit converter is built for each enabled channel from its objective, binning,
            // camera cell size and the medium refractive index, keyed by channel number.
            foreach (var channel in measuermentProtocol.ImagingProtocol.EnabledChannels)
            {
              var zIxes = measuermentProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;

              var unitConverter = new Util.UnitConverter
              {
                LensMagnification = (double)measuermentProtocol.ImagingProtocol.ObjectiveList[channel.ObjectiveIndex].Magnification,
                LensMagnificationCoefficient = (double)this.measurementContext.Source.CurrentMagnificationRatio.Coefficient,
                LensImmersionRefractiveIndex = (double)RefractiveIndexes.GetImmersionRefractiveIndex(measuermentProtocol.ImagingProtocol.ObjectiveList[channel.ObjectiveIndex].Immersion),
                HorizontalBinning = (double)channel.CameraSetting.Binning,
                HorizontalCellSize = (double)channel.CameraSetting.Camera.HorizonalCellSize_um,
                VerticalBinning = (double)channel.CameraSetting.Binning,
                VerticalCellSize = (double)channel.CameraSetting.Camera.VerticalCellSize_um,
                ZRange = (double)measuermentProtocol.ImagingProtocol.ZSetting.StepHeight_um,
                MediumRefractiveIndex = (double)this.measurementContext.SelectedSampleContainer.MediumRefractiveIndex,
              };
              // With a ZSeries, the Z range comes from the spacing of its first two entries times
              // the gaps. Example: a 0.5 µm step and {1, 3, 5} pass 0.5 x 2 x 2 = 2.0 with count 3
              // to CalcStepHeight_um. A single entry gives 0.
              if (zIxes != null)
              {
                var zRange = measuermentProtocol.ImagingProtocol.ZSetting.StepHeight_um;
                int count = zIxes.Count();
                if (count > 1)
                {
                  zRange = StepHeightCalculator.CalcStepHeight_um(measuermentProtocol.ImagingProtocol.ZSetting.StepHeight_um
                                                                  * (zIxes[1] - zIxes[0]) * (count - 1), count);
                }
                else
                {
                  zRange = 0;
                }

                unitConverter.ZRange = (double)zRange;
              }
              unitConverters.Add(channel.Number, unitConverter);
            }

            if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
              imageDelivererForAnalysisRec = new ImageDelivererForAnalysis();
              // Analysis results are written by the Rec writer, so that writer must already have
              // been created by IsDelivarableToImageWriter.
              Action<RegionData> resultToWriter = imageDelivererForImageWriterRec.DeliverToImageWriterRegion;
              imageDelivererForAnalysisRec.StartAnalysisThread(measuermentProtocol, featureDataBase, MeasurementContextViewModel.MeasurementPrevirewData
                , resultToWriter, regionPathCreator, unitConverters, experiment.CurrentMeasurement.SourceImageInfoDic);
            }
            else
            {
              imageDelivererForAnalysisPreview = new ImageDelivererForAnalysis();
              // Preview analysis results go to the Preview writer, which likewise has to exist
              // before analysis is switched on.
              Action<RegionData> resultToWriter = imageDelivererForImageWriterPreview.DeliverToImageWriterRegion;
              {
                imageDelivererForAnalysisPreview.StartAnalysisThread(
                  measuermentProtocol, featureDataBase
                  , MeasurementContextViewModel.MeasurementPrevirewData, resultToWriter, regionPathCreator
                  , unitConverters, experiment.CurrentMeasurement.SourceImageInfoDic);
              }
            }
          }
          else
          {
            deliverAnalysisEvent -= DeliverToAnalysis;

            // As with the writer, the instance stopped is chosen by the mode at this moment.
            if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
              imageDelivererForAnalysisRec.ExitAnalysisThread();
            }
            else
            {
              imageDelivererForAnalysisPreview.ExitAnalysisThread();
            }
          }
        }
        isDelivarableToAnalysis = value;
      }
    }

    private void DeliverToAnalysis(object sender, ImageDeliverForAnalysisEventArgs e)
    {
      // Stacks go to the Rec instance in Rec mode and to the preview instance otherwise.
      if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
      {
        imageDelivererForAnalysisRec.DelivertToAnalysis(e.ChannelImageStack);
      }
      else
      {
        imageDelivererForAnalysisPreview.DelivertToAnalysis(e.ChannelImageStack);
      }
    }


    public void WaitForNextFieldMeasurementPossible()
    {
      // With an Unknown recording mode there is nothing to wait for.
      if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Unknown)
      {
        return;
      }

      ImageDelivererForAnalysis imageDelivererForAnalysis;
      if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
      {
        imageDelivererForAnalysis = imageDelivererForAnalysisRec;
      }
      else
      {
        imageDelivererForAnalysis = imageDelivererForAnalysisPreview;
      }
      // Returns at once if the instance for the current mode is null; otherwise blocks until it
      // can take the next field.
      if (imageDelivererForAnalysis == null)
      {
        return;
      }
      imageDelivererForAnalysis.WaitForNextFieldAnalysisPossible();
    }

    #endregion

    public void ResetDelivParam()
    {
      // Restores the smallest UI queue size of 3 and resets the skip counter and the throttle
      // time, so the next image starts fresh.
      UIDeliveringWorker.MaxReadyQueueCount = 3;
      imageUpdateSkipCount = 0;
      previosUpdateImageTime = DateTime.MinValue;

      if (imageDelivererForImageWriterRec != null)
      {
        imageDelivererForImageWriterRec.ResetImageObjectWriterParam();
      }

      // A new queue drops any cursors still waiting; callers must queue new cursors before
      // DeliverNewImage.
      alignmentQueue = new ConcurrentQueue<FootPrintCursor>();
    }

    public int SetUIDelivParam(Welbetor.LS.ICM.Models.ModelData.Schema.CameraSetting aqs)
    {
      // The UI queue covers about 3000 ms of exposures, clamped to 3..60. Example: 10 ms exposures
      // give 300, cut to 60; 100 ms gives 30; 2000 ms gives 1, raised to 3.
      double exposureTime_ms = aqs.Camera.IProperty.ExposureTime_us / 1000d;
      int queueCount = (int)(MAX_VIEW_ELAPSED_TIMEOUT_MS / exposureTime_ms);
      queueCount = queueCount > 3 ? queueCount : 3;
      queueCount = queueCount <= 60 ? queueCount : 60;
      UIDeliveringWorker.MaxReadyQueueCount = queueCount;
      Provider.Current.WriteLog(new TraceLog { Information = "Update UIDeliveringWorkerQueueCount: " + queueCount.ToString() });
      // Returns the value read back from the worker.
      return UIDeliveringWorker.MaxReadyQueueCount;
    }

    public void DeleteImageIndexElementsOfSpecifiedOneField(FootPrintCursor fcursor, ref int remaingCount)
    {
      // Only the Rec writer keeps an image index to delete from; with no Rec writer, remaingCount
      // is left as passed.
      if (imageDelivererForImageWriterRec != null)
      {
        imageDelivererForImageWriterRec.DeleteImageIndexElementsOfSpecifiedOneField(fcursor, ref remaingCount);
      }
    }

    public void SetImageDelivForImageWriterRecParam(int count)
    {
      // Each of these setters forwards to the Rec writer only, and does nothing while it is null.
      if (imageDelivererForImageWriterRec != null)
      {
        imageDelivererForImageWriterRec.SetImageObjectWriterParam(count);
      }
    }
    public void SetImageDelivForImageWriterFlashParam(bool flg)
    {
      if (imageDelivererForImageWriterRec != null)
      {
        imageDelivererForImageWriterRec.SetImageObjectWriterFlashParam(flg);
      }
    }
    public void SetImageDelivForImageWriterDoCancelParam(bool flg)
    {
      if (imageDelivererForImageWriterRec != null)
      {
        imageDelivererForImageWriterRec.SetImageObjectWriterDoCancelParam(flg);
      }
    }

    public void Dispose()
    {
      // Detaches the writer handlers so no new image reaches a writer that is shutting down.
      deliverEventWriter -= DeliverToImageWriter;
      deliverEventProjection -= DeliverToImageWriter;
      deliverEventProjectionSUM -= DeliverToImageWriter;

      if (imageDelivererForImageWriterRec != null)
      {
        imageDelivererForImageWriterRec.ExitImageWriterThread();
      }
      if (imageDelivererForImageWriterPreview != null)
      {
        imageDelivererForImageWriterPreview.ExitImageWriterThread();
      }
      // The field is cleared directly, bypassing the setter, since the writer threads were already
      // stopped above.
      isDelivarableToImageWriter = false;
      // Goes through the lazy property, so a worker is created here if none was made before.
      UIDeliveringWorker.Dispose();
    }
  }
}
