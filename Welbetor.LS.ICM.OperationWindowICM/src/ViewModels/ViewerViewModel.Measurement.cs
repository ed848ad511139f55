/*
 * Keeps the viewer's measurement state in step with the measurement and hands it to the child
 * viewer view models (live, Z-stack, channel, area, well plate, thumbnail, surface), each of which
 * gets its own copy of the reference through a property. Setters here subscribe to and unsubscribe
 * from measurement events, so swapping the measurement view model or the preview data rewires the
 * handlers. When channels are registered, ListBrightness is rebuilt in place with one entry per
 * channel. Image descriptions then fill those entries by ChannelNumber - 1, together with the time
 * and position info fields. Elapsed time for the viewers is measured from a time-stamp origin,
 * which is read back from the image database at the first time point.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Application = System.Windows.Application;
using Rectangle = System.Windows.Shapes.Rectangle;
using Welbetor.LS.ICM.Model.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : ViewModelBase
    {

        /// <summary>
        /// The setter stores the value and pushes it to each of the seven child viewers that
        /// already exists, skipping null ones. A viewer created after this assignment only receives
        /// the parameter when the property is set again.
        /// </summary>
        public Models.ModelData.Schema.ImageViewerParameter ImageViewerParameter
        {
            get
            {
                return imageViewerParameter;
            }
            set
            {
                imageViewerParameter = value;
                if (this.LiveViewerViewModel != null)
                {
                    this.LiveViewerViewModel.ImageViewerParameter = imageViewerParameter;
                }
                if (this.ZstackViewerViewModel != null)
                {
                    this.ZstackViewerViewModel.ImageViewerParameter = imageViewerParameter;
                }
                if (this.ChannelViewerViewModel != null)
                {
                    this.ChannelViewerViewModel.ImageViewerParameter = imageViewerParameter;
                }
                if (this.AreaViewerViewModel != null)
                {
                    this.AreaViewerViewModel.ImageViewerParameter = imageViewerParameter;
                }
                if (this.WellPlateViewerViewModel != null)
                {
                    this.WellPlateViewerViewModel.ImageViewerParameter = imageViewerParameter;
                }
                if (this.ThumbnailViewerViewModel != null)
                {
                    this.ThumbnailViewerViewModel.ImageViewerParameter = imageViewerParameter;
                }
                if (this.SurfaceViewerViewModel != null)
                {
                    this.SurfaceViewerViewModel.ImageViewerParameter = imageViewerParameter;
                }
            }
        }

        /// <summary>
        /// Well plate controls are picked from the protocol's well count. One well hides all three,
        /// 2 to 4 wells show the plate but not row/column, and 5 or more show both. The well plate
        /// viewer is collapsed in every case. For example, Wells.Count == 3 takes the middle
        /// branch, and a count of 0 also lands there because 0 &lt; 5.
        /// </summary>
        private void measurementContextViewModel_SampleContainerSelected(MeasurementContextViewModel sender, Models.ModelData.Schema.SampleContainer sampleContainer)
        {
            if (sampleContainer == null)
            {
                return;
            }

            var mode = sender.AttachmentProvider.AttachmentType;

            if (this.MeasurementSetting.Protocol.Wells.Count == 1)
            {
                WellPlateVisibility = Visibility.Collapsed;
                WellRowColVisibility = Visibility.Collapsed;
                WellPlateViewerVisibility = Visibility.Collapsed;
            }
            else if (this.MeasurementSetting.Protocol.Wells.Count < 5)
            {
                WellPlateVisibility = Visibility.Visible;
                WellRowColVisibility = Visibility.Collapsed;
                WellPlateViewerVisibility = Visibility.Collapsed;
            }
            else
            {
                WellPlateVisibility = Visibility.Visible;
                WellRowColVisibility = Visibility.Visible;
                WellPlateViewerVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Not backed by a field: every read goes through MainViewModel.Current to the well plate's
        /// button collection, so it always reflects that shared instance.
        /// </summary>
        public ObservableCollection<WellBtnViewModel> ListButtons
        {
            get
            {
                return MainViewModel.Current.WellAnalysisSelecterViewModel.WellPlateViewModel.WellBtnViewModels;
            }
        }

        /// <summary>
        /// Only in Preview mode does assigning subscribe the live image handler on the new value
        /// and pass it to the live, Z-stack, channel and area viewers. Outside Preview the value is
        /// stored and nothing else happens.
        /// </summary>
        public MeasurementPrevirewData MeasurementPreviewData
        {
            get
            {
                return measurementPreviewData;
            }
            set
            {
                measurementPreviewData = value;
                if (viewerMode == ViewerMode.Preview)
                {
                    measurementPreviewData.LiveImageUpdated += measurementPreviewData_LiveImageUpdated;
                    LiveViewerViewModel.MeasurementPrevirewData = value;
                    ZstackViewerViewModel.MeasurementPrevirewData = value;
                    ChannelViewerViewModel.MeasurementPrevirewData = value;
                    AreaViewerViewModel.MeasurementPrevirewData = value;
                }
            }
        }

        public bool IsSuspendLiveImageUpdatedEvent
        {
            get
            {
                return isSuspendLiveImageUpdatedEvent;
            }
            set
            {
                // Only a change of value acts: turning true removes the live image handler and
                // turning false adds it again. measurementPreviewData must be set before the flag
                // is changed.
                if (isSuspendLiveImageUpdatedEvent != value)
                {
                    isSuspendLiveImageUpdatedEvent = value;
                    if (isSuspendLiveImageUpdatedEvent)
                    {
                        measurementPreviewData.LiveImageUpdated -= measurementPreviewData_LiveImageUpdated;
                    }
                    else
                    {
                        measurementPreviewData.LiveImageUpdated += measurementPreviewData_LiveImageUpdated;
                    }
                }
            }
        }

        /// <summary>
        /// The same collection instance is handed to all seven child viewers without null checks,
        /// so every child must exist before this is set. ChannelRegisted later edits the list in
        /// place rather than replacing it.
        /// </summary>
        public ObservableCollection<Brightness> ListBrightness
        {
            get
            {
                return listBrightness;
            }
            set
            {
                listBrightness = value;
                LiveViewerViewModel.ListBrightness = ListBrightness;
                ZstackViewerViewModel.ListBrightness = ListBrightness;
                ChannelViewerViewModel.ListBrightness = listBrightness;
                AreaViewerViewModel.ListBrightness = listBrightness;
                WellPlateViewerViewModel.ListBrightness = listBrightness;
                ThumbnailViewerViewModel.ListBrightness = listBrightness;
                SurfaceViewerViewModel.ListBrightness = listBrightness;
            }
        }



        /// <summary>
        /// Read-only access to the viewer-only protocol provider, which MeasurementSetting returns
        /// for Z scan and full sample scan previews.
        /// </summary>
        public ImagingProtocolProvider MeasurementSettingOnlyViewerViewModel
        {
            get
            {
                return measurementSettingOnlyViewerViewModel;
            }
        }

        /// <summary>
        /// The provider depends on the mode. In Preview, ZScan and FullSampleScan use the
        /// viewer-only provider, and every other recording mode uses the source measurement
        /// setting's target imaging. Outside Preview the loaded measurement's imaging protocol is
        /// used, or null when no measurement is loaded, which is why callers check for null before
        /// use.
        /// </summary>
        public ImagingProtocolProvider MeasurementSetting
        {
            get
            {
                if (viewerMode == ViewerMode.Preview)
                {
                    if (MeasurementViewModel.RecordingMode == ERecordingMode.ZScan
                        || MeasurementViewModel.RecordingMode == ERecordingMode.FullSampleScan)
                    {
                        return MeasurementSettingOnlyViewerViewModel;
                    }
                    else
                    {
                        return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging;
                    }
                }
                else
                {
                    if (measurement == null)
                    {
                        return null;
                    }

                    return measurement.ImagingProtocol;
                }
            }
        }

        private void OnMeasurementViewModelChanged(MeasurementViewModel measurementViewModel)
        {
            // Subscribing and then refreshing at once makes the viewers match the current settings
            // without waiting for the first reload event.
            measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;

            UpdateMeasurementSetting();
        }

        private void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            UpdateMeasurementSetting();
        }

        private void Analysis_UpdateExcuteAnalysisFlagEvent()
        {
            // Only the region setting control's visibility depends on the execute-analysis flag,
            // so that is all that is re-raised.
            RaisePropertyChanged(nameof(RegionSettingControlVisibility));
        }

        private void Analysis_UpdateAnalysisSequenceSettingEvent(bool isChangedOnlySeries)
        {
            //ZtargetでViewerの表示を変更
            ZTargetType zTargetType = Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;

            //アイドル状態かつTimeタイムラプスの場合は触らない
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle
                && Measurement.ImagingProtocol.Protocol.TimelapsSetting.TimelapseSelectType
                == ETimelapseSelectType.Normal)
            {
                return;
            }

            // The previous type is kept so the method can tell whether the assignment below
            // actually changed it.
            var beforeZImageType = ViewZImageType;
            // When only the series changed, the Z view type is left as it is, and only the refresh
            // check below runs.
            if (!isChangedOnlySeries)
            {
                // MIP and SUM targets map to their projection image types; every other Z target
                // shows a single slice.
                switch (zTargetType)
                {
                    case ZTargetType.MIP:
                        ViewZImageType = ZImageType.MIP;
                        break;
                    case ZTargetType.SUM:
                        ViewZImageType = ZImageType.SUM;
                        break;
                    default:
                        ViewZImageType = ZImageType.Slice;
                        break;
                }
            }

            //ZImageTypeに変更がない場合はリフレッシュも走らないのでここでリフレッシュ
            if (beforeZImageType == ViewZImageType
                && (zTargetType == ZTargetType.MIP || zTargetType == ZTargetType.SUM))
            {
                DataBaseAccess();
            }
        }

        private void Analysis_UpdateObjectDetectSettingListEvent()
        {
            // Both object detection and object link changes are handled the same way: the analysis
            // protocol is re-read from the measurement.
            UpdateAnalysisProtocol();
        }

        private void Analysis_UpdateObjectLinkSettingEvent()
        {
            UpdateAnalysisProtocol();
        }

        /// <summary>
        /// Order matters here: viewers get the imaging provider first, then the analysis protocol
        /// is set, then ChannelRegisted rebuilds the brightness entries from that measurement's
        /// channel list.
        /// </summary>
        public void UpdateMeasurementSetting()
        {
            if ((measurement != null) && (measurement.Protocol != null))
            {
                var proto = measurement.Protocol.MeasurementProtocol;
            }

            // Without a measurement, null is pushed to every viewer, clearing their provider.
            var imagingProtocolProvier = measurement != null ? measurement.ImagingProtocol : null;

            LiveViewerViewModel.ImagingProtocolProvider = imagingProtocolProvier;
            ZstackViewerViewModel.ImagingProtocolProvider = imagingProtocolProvier;
            ChannelViewerViewModel.ImagingProtocolProvider = imagingProtocolProvier;
            AreaViewerViewModel.ImagingProtocolProvider = imagingProtocolProvier;
            WellPlateViewerViewModel.ImagingProtocolProvider = imagingProtocolProvier;
            ThumbnailViewerViewModel.ImagingProtocolProvider = imagingProtocolProvier;
            SurfaceViewerViewModel.ImagingProtocolProvider = imagingProtocolProvier;

            UpdateAnalysisProtocol();

            // Called directly with null arguments because ChannelRegisted uses neither sender nor
            // event args.
            ChannelRegisted(null, null);
        }

        public void UpdateAnalysisProtocol()
        {
            // The region adjust view model gets the measurement's analysis section, or null when
            // there is no measurement or protocol.
            RegionAdjustViewModel.AnalysisProtocolProvider = measurement != null && measurement.Protocol != null ? measurement.Protocol.Analysis : null;

            RaisePropertyChanged(nameof(RegionSettingControlVisibility));
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                // Handlers are removed from the previous instance before the field changes.
                // Removal by a new delegate works because C# delegates compare equal on target and
                // method. Assigning the same instance again therefore detaches and re-attaches
                // without duplicating handlers.
                if (measurementViewModel != null)
                {
                    measurementViewModel.MeasurementStatusChanged -= measurementViewModel_MeasurementStatusChanged;
                    measurementViewModel.CalibRatioChanged -= new EventHandler(value_CalibRatioChanged);
                    measurementViewModel.ChannelRegisted -= new EventHandler(ChannelRegisted);
                    measurementViewModel.ChannelRegisted -= new EventHandler(ChannelViewerViewModel.ChannelRegisted);
                    measurementViewModel.ChannelRegisted -= new EventHandler(LiveViewerViewModel.ChannelRegisted);
                    measurementViewModel.SourceMeasurementContextViewModel.ProtocolStatus.SatusChanged -= ProtocolStatus_SatusChanged;
                    measurementViewModel.SourceMeasurementContextViewModel.HandlingProtocolStatus.SatusChanged -= HandlingProtocolStatus_SatusChanged;
                }

                measurementViewModel = value;
                // Only the live, Z-stack, channel and area viewers receive the measurement view
                // model.
                LiveViewerViewModel.MeasurementViewModel = value;
                ZstackViewerViewModel.MeasurementViewModel = value;
                ChannelViewerViewModel.MeasurementViewModel = value;
                AreaViewerViewModel.MeasurementViewModel = value;

                if (measurementViewModel != null)
                {
                    measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
                    measurementViewModel.CalibRatioChanged += new EventHandler(value_CalibRatioChanged);
                    // ChannelRegisted fans out to three handlers: this view model's own, then the
                    // channel viewer's, then the live viewer's.
                    measurementViewModel.ChannelRegisted += new EventHandler(ChannelRegisted);
                    measurementViewModel.ChannelRegisted += new EventHandler(ChannelViewerViewModel.ChannelRegisted);
                    measurementViewModel.ChannelRegisted += new EventHandler(LiveViewerViewModel.ChannelRegisted);
                    measurementViewModel.SourceMeasurementContextViewModel.ProtocolStatus.SatusChanged += ProtocolStatus_SatusChanged;
                    measurementViewModel.SourceMeasurementContextViewModel.HandlingProtocolStatus.SatusChanged += HandlingProtocolStatus_SatusChanged;
                }

                // Runs even when value is null, so the tool status is recomputed after every
                // assignment.
                UpdateToolOperationStatus();
            }
        }

        private void ProtocolStatus_SatusChanged(object sender, SatusChangedEventArg<EProtocolStatus> e)
        {
            // Both protocol status and handling status changes lead to the same recomputation of
            // the tool operation status.
            UpdateToolOperationStatus();
        }

        private void HandlingProtocolStatus_SatusChanged(object sender, SatusChangedEventArg<EHandlingProtocolStatus> e)
        {
            UpdateToolOperationStatus();
        }

        /// <summary>
        /// Each command that has been created re-raises CanExecuteChanged so bound controls query
        /// it again. The casts require sendToImageJCommand to be a RelayCommand&lt;object&gt;,
        /// openOutputFolderCommand a plain RelayCommand and the others RelayCommand&lt;string&gt;;
        /// any other type throws InvalidCastException.
        /// </summary>
        public void UpdateViewerCommand()
        {

            if (this.autoPlayCommand != null)
            {
                ((RelayCommand<string>)autoPlayCommand).RaiseCanExecuteChanged();
            }
            if (ToolOperationCommand != null)
            {
                ((RelayCommand<string>)toolOperationCommand).RaiseCanExecuteChanged();
            }
            if (this.saveImageCommand != null)
            {
                ((RelayCommand<string>)saveImageCommand).RaiseCanExecuteChanged();
            }
            if (this.createMovieCommand != null)
            {
                ((RelayCommand<string>)createMovieCommand).RaiseCanExecuteChanged();
            }
            if (this.sendToImageJCommand != null)
            {
                ((RelayCommand<object>)sendToImageJCommand).RaiseCanExecuteChanged();
            }
            if (this.exportTiffFileCommand != null)
            {
                ((RelayCommand<string>)exportTiffFileCommand).RaiseCanExecuteChanged();
            }
            if (this.openOutputFolderCommand != null)
            {
                ((RelayCommand)openOutputFolderCommand).RaiseCanExecuteChanged();
            }
        }

        public void RaiseTimepointItemsPropertyChanged()
        {
            // Lets bindings for the current and maximum time point and for database availability
            // re-read their values together.
            RaisePropertyChanged(nameof(T_Current));
            RaisePropertyChanged(nameof(T_Max));
            RaisePropertyChanged(nameof(EnableDataBase));
        }

        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            // The report folder becomes null when there is no measurement or no recording items,
            // and UpdateReportPropertry receives that null.
            string reportFolder = Measurement == null || Measurement.RecordingItems == null ? null : Measurement.RecordingItems.ReportFolder;
            UpdateReportPropertry(reportFolder);

            //AutoPlayCommand stop
            AutoPlayCommandExecute("Stop");

            //コマンド再評価
            UpdateViewerCommand();

            CheckDataBaseAccess();

            // The per-well setting flag is copied only while a measurement setting is available;
            // otherwise the last value stays.
            if (MeasurementSetting != null)
            {
                if (MeasurementSetting.Protocol.Wells.UsesSameSettingParWell == true)
                {
                    usesSameSettingParWell = true;
                }
                else
                {
                    usesSameSettingParWell = false;
                }
            }

            // The sender must be a MeasurementViewModel: the as-cast gives null for any other
            // sender and the property read would then throw.
            if (
                (sender as MeasurementViewModel).MeasurementStatus ==
                EMeasurementStatus.Idle
                )
            {
                //BrightnessClear
                foreach (Brightness brightness in ListBrightness)
                {
                    // On returning to Idle, the capture values shown for each channel are cleared;
                    // the channel entries themselves remain.
                    brightness.ExposureTime = null;
                    brightness.Gain = null;
                    brightness.Power = null;
                }

                if (this.MeasurementViewModel.RecordingMode == ERecordingMode.AreaScan)
                {
                    if (this.MeasurementViewModel.CurrentArea != null)
                    {
                        // In area scan, the preview area's fields are replaced by the current
                        // area's fields, keeping the same Fields collection instance.
                        previewArea.Fields.Clear();
                        this.MeasurementViewModel.CurrentArea
                            .Fields.ForEach(a =>
                            {
                                previewArea.Fields.Add(a);
                            }
                            );
                    }
                }
            }
        }

        private void value_CalibRatioChanged(object sender, EventArgs e)
        {
            // A changed calibration ratio is applied by reloading through DataBaseAccess.
            DataBaseAccess();
        }

        /// <summary>
        /// Rebuilds the brightness list in place, so the instance shared with the child viewers
        /// stays the same. One entry is added per protocol channel, in list order, with all values
        /// null. Later code indexes the list by ChannelNumber - 1, which matches only when channels
        /// are numbered 1..n in that order. For example, channels 1, 2, 3 give entries at indexes
        /// 0, 1, 2, and an image from channel 2 writes ListBrightness[1].
        /// </summary>
        public void ChannelRegisted(object sender, EventArgs e)
        {
            SetupImagePresentationParams();

            // Without a measurement the list is left empty.
            ListBrightness.Clear();
            if (measurement != null)
            {
                {
                    foreach (Welbetor.LS.ICM.Models.ModelData.Schema.Channel channel in
                        measurement.ImagingProtocol.Protocol.ChannelList)
                    {
                        Brightness brightness = new Brightness()
                        {
                            ChannelNumber = channel.Number,
                            ChannelName = channel.LightSource.Name,
                            BrightnessValue = null,
                            Power = null,
                            ExposureTime = null,
                            Gain = null,
                        };
                        ListBrightness.Add(brightness);
                    }
                }
            }
            // Clearing and adding edit the collection but do not raise a change for the property
            // itself, so that is raised here.
            RaisePropertyChanged(nameof(ListBrightness));
        }

        /// <summary>
        /// Contrastが変更された際のイベントハンドラ
        /// </summary>
        private void ContrastEnhanceParam_ContrastChanged(object sender, EventArgs e)
        {
            // Only the viewer for the selected tab redraws; the thumbnail and surface tabs have no
            // case here and are not redrawn by this handler.
            switch (tabSelection)
            {
                case ViewerTabSelection.ImageView:
                    this.LiveViewerViewModel.UpdateImageByChannel();
                    break;
                case ViewerTabSelection.ZStack:
                    this.ZstackViewerViewModel.UpdateImageByChannel();
                    break;
                case ViewerTabSelection.Channel:
                    this.ChannelViewerViewModel.UpdateImageByChannel();
                    break;
                case ViewerTabSelection.Area:
                    this.AreaViewerViewModel.UpdateImageByChannel();
                    break;
                case ViewerTabSelection.WellPlate:
                    this.WellPlateViewerViewModel.UpdateImageByChannel();
                    break;
            }
        }

        /// <summary>
        /// 表示中の画像のタイムスタンプから経過時間を求め、各ビューアに反映する
        /// </summary>
        public void UpdateTimeStamp()
        {
            // With no time on the shown image, every viewer is reset to 0 seconds. With a time,
            // the update happens only if at least one of the six viewers holds time stamps.
            if (InfoTime != null)
            {
                var startTime = MeasurementContextViewModel.MeasurementStartedTime;
                if (
                    (LiveViewerViewModel.TimeStampContainer.Count > 0)
                    || (ZstackViewerViewModel.TimeStampContainer.Count > 0)
                    || (ChannelViewerViewModel.TimeStampContainer.Count > 0)
                    || (AreaViewerViewModel.TimeStampContainer.Count > 0)
                    || (WellPlateViewerViewModel.TimeStampContainer.Count > 0)
                    || (ThumbnailViewerViewModel.TimeStampContainer.Count > 0)
                    )
                {
                    DateTime startOfProjectTime;
                    // At the first time point the image's own time is the origin, so the elapsed
                    // time is 0. Otherwise the origin comes from the database. For example, origin
                    // 10:00:00 and InfoTime 10:02:30 give sec = 150.
                    startOfProjectTime = T_Current == 1 ? InfoTime.Value : GetTimeStampOrigin();
                    double sec = (InfoTime.Value - startOfProjectTime).TotalSeconds;
                                   
                    LiveViewerViewModel.UpdateTimeStamp(sec);
                    ZstackViewerViewModel.UpdateTimeStamp(sec);
                    ChannelViewerViewModel.UpdateTimeStamp(sec);
                    AreaViewerViewModel.UpdateTimeStamp(sec);
                    WellPlateViewerViewModel.UpdateTimeStamp(sec);
                    ThumbnailViewerViewModel.UpdateTimeStamp(sec);
                }
            }

            else
            {
                double sec = 0;
                LiveViewerViewModel.UpdateTimeStamp(sec);
                ZstackViewerViewModel.UpdateTimeStamp(sec);
                ChannelViewerViewModel.UpdateTimeStamp(sec);
                AreaViewerViewModel.UpdateTimeStamp(sec);
                WellPlateViewerViewModel.UpdateTimeStamp(sec);
                ThumbnailViewerViewModel.UpdateTimeStamp(sec);
            }
        }

        /// <summary>
        /// Time-lapse measurement におけるstart of time-lapseから見た
        /// measurementのstart時刻を返す
        /// </summary>
        /// <returns>Time-lapse measurementにおけるstart of time-lapseから見たmeasurementのstart時刻</returns>
        private DateTime GetTimeStampOrigin()
        {
            DateTime? retDT = null;
            // Requires measurement and its RecordingItems to be non-null. Without an image
            // database, the measurement start time is returned.
            if (measurement.RecordingItems.ImageDatabase != null)
            {
                ImageCursor cursorForTimeStampOrigin = new ImageCursor();
                // The query always targets the first time point, so the origin is that image's
                // time stamp at the same position.
                cursorForTimeStampOrigin.TimePointIndex = 1;
                if (tabSelection == ViewerTabSelection.Thumbnail)
                {
                    // While no tile has a bitmap yet, the cursor's values are used.
                    var thumbnailImageViewModel = ThumbnailViewerViewModel.ImageTileVMs.Count > 0 ? ThumbnailViewerViewModel.ImageTileVMs.FirstOrDefault(vm => vm.BmpSource != null) : null;
                    if (thumbnailImageViewModel != null)
                    {
                        // The first thumbnail tile that already has a bitmap decides the well,
                        // field and area.
                        cursorForTimeStampOrigin.WellIndex = thumbnailImageViewModel.EnableWellIndex;
                        cursorForTimeStampOrigin.FieldIndex = thumbnailImageViewModel.F;
                        cursorForTimeStampOrigin.AreaIndex = thumbnailImageViewModel.AreaIndex;
                    }
                    else
                    {
                        cursorForTimeStampOrigin.WellIndex = cursor.WellIndex;
                        cursorForTimeStampOrigin.FieldIndex = cursor.FieldIndex;
                        cursorForTimeStampOrigin.AreaIndex = cursor.AreaIndex;
                    }
                }
                else
                {
                    // WellPlateタブの場合は固定の値を設定。
                    if (tabSelection == ViewerTabSelection.WellPlate)
                    {
                        // The well plate tab always reads well 1 for the origin, whatever cell is
                        // selected.
                        cursorForTimeStampOrigin.WellIndex = 1;
                    }
                    else
                    {
                        // WellPlateタブ以外の場合はカーソルの値を設定
                        cursorForTimeStampOrigin.WellIndex = cursor.WellIndex;
                    }
                    //  AreaタブのそれぞれのAreaに表示されている一番左上のFieldの情報を取得すればいい
                    if (tabSelection == ViewerTabSelection.Area)
                    {
                        //  AreaタブのそれぞれのAreaに表示されている一位置情報リストを取得
                        var fieldIndexes = AreaViewerViewModel.FieldIndexes;

                        //  一番左上に表示されているFieldのindex情報を取得
                        if (fieldIndexes?.Count > 0)
                        {
                            // If the area viewer has no field indexes, FieldIndex keeps the new
                            // cursor's default.
                            cursorForTimeStampOrigin.FieldIndex = fieldIndexes.First();   //  一番左上FieldのFieldIndex
                        }
                    }
                    else
                    {
                        //　Areaタブ以外の場合はカーソルの値を設定
                        cursorForTimeStampOrigin.FieldIndex = cursor.FieldIndex;
                    }
                    cursorForTimeStampOrigin.AreaIndex = cursor.AreaIndex;
                }

                // Z is fixed at index 1 while the MIP/SUM flags and preview mode follow the
                // current cursor.
                cursorForTimeStampOrigin.Zindex = 1;
                cursorForTimeStampOrigin.ZMax = Z_Max;
                cursorForTimeStampOrigin.Mip = cursor.Mip;
                cursorForTimeStampOrigin.Sum = cursor.Sum;
                cursorForTimeStampOrigin.IsPreviewMode = cursor.IsPreviewMode;

                List<YCVImage> listYCVImage = new List<YCVImage>();
                listYCVImage = this.measurement.RecordingItems.ImageDatabase.GetImage(cursorForTimeStampOrigin);
                // Only the first returned image's time stamp is used.
                if (listYCVImage.Count > 0)
                {
                    retDT = listYCVImage[0].Description.TimeStamp;
                }
            }

            if (retDT == null)
            {
                return MeasurementContextViewModel.MeasurementStartedTime;
            }

            // Returns the later of the measurement start and the found time stamp. For example,
            // start 09:00 with an image at 09:05 gives 09:05, and an image stamped 08:59 gives
            // 09:00.
            if (MeasurementContextViewModel.MeasurementStartedTime < retDT)
            {
                return retDT.Value;
            }
            else
            {
                return MeasurementContextViewModel.MeasurementStartedTime;
            }
        }

        /// <summary>
        /// 現在の撮像条件にマイクロスキャンを元に撮像したデータベースが存在した場合、ｚレンジを取得します。
        /// </summary>
        /// <returns>ｚの上限と下限を返します。</returns>
        public decimal? DataBaseAccessGetZRange()
        {
            // Returns the Z position of the first image at the current cursor. It returns null
            // when CheckDataBaseAccess fails or the query finds nothing.
            decimal? z = null;
            if (CheckDataBaseAccess())
            {
                var param = new ImageCursor();
                List<YCVImage> listYCVImage = new List<YCVImage>();
                param.WellIndex = cursor.WellIndex;
                param.TimePointIndex = cursor.TimePointIndex;
                param.FieldIndex = cursor.FieldIndex;
                param.AreaIndex = cursor.AreaIndex;                
                param.Zindex = cursor.Zindex;
                // MIP and SUM are forced off so the query asks for the slice itself, whatever
                // projection the current view uses.
                param.Mip = false;
                param.Sum = false;

                listYCVImage = this.measurement.RecordingItems.ImageDatabase.GetImage(param);
                {
                    if (listYCVImage.Count > 0)
                    {
                        z = listYCVImage[0].Description.PositionZ;
                    }
                }
            }
            return z;
        }

        private void DataUpdate(YCVImage ycvImage, FootPrintCursor footPrintCursor)
        {
            // IYCVImageInfomation情報から情報UPDATE
            if (ycvImage != null)
            {
                // The image description fills the time and position info fields.
                InfoTime = ycvImage.Description.TimeStamp;
                InfoPosX = ycvImage.Description.CenterPositionX;
                InfoPosY = ycvImage.Description.CenterPositionY;
                InfoPosZ = ycvImage.Description.PositionZ;

                // Indexing by ChannelNumber - 1 assumes ListBrightness holds an entry for that
                // channel; otherwise ArgumentOutOfRangeException is thrown.
                ListBrightness[ycvImage.Description.ChannelNumber - 1].Power = ycvImage.Description.LaserPower;
                SetGainStr(ycvImage);
                ListBrightness[ycvImage.Description.ChannelNumber - 1].ExposureTime = ycvImage.Description.ExpotureTime_ms;
            }
        }

        private void SetGainStr(YCVImage ycvImage)
        {
            string str = string.Empty;
            // The gain type is compared by enum name. Manual and GainNumber keep the recorded gain
            // string as it is.
            if (ycvImage.Description.GainType == ECameraGainType.Manual.ToString()
                || ycvImage.Description.GainType == ECameraGainType.GainNumber.ToString())
            {
                ///GainかGainNumber
                str = ycvImage.Description.GainString;
            }
            else if (ycvImage.Description.GainString == null)
            {
                ///Auto?
                str = ycvImage.Description.Gain.ToString() + "%";
            }
            else
            {
                ///不明
                throw new InvalidOperationException();
            }
            ListBrightness[ycvImage.Description.ChannelNumber - 1].Gain = str;
        }

        private void UpdateImageDescriptionViews(List<YCVImage> listYCVImage)
        {
            if (listYCVImage != null && listYCVImage.Count > 0)
            {
                // Time and position come from the first image in the list only.
                YCVImage ycvImage = listYCVImage.First();


                if (ycvImage != null)
                {
                    InfoTime = ycvImage.Description.TimeStamp;
                    InfoPosX = ycvImage.Description.CenterPositionX;
                    InfoPosY = ycvImage.Description.CenterPositionY;
                    InfoPosZ = ycvImage.Description.PositionZ;
                }

                // Every protocol channel is reset first, so a channel with no image in this list
                // shows no values.
                foreach (Channel channel in MeasurementSetting.Protocol.ChannelList)
                {
                    ListBrightness[channel.Number - 1].Power = null;
                    ListBrightness[channel.Number - 1].Gain = null;
                    ListBrightness[channel.Number - 1].ExposureTime = null;
                }

                Dictionary<int, bool> dicBrightnessInitialized = new Dictionary<int, bool>();

                // MeasurementSetting情報に記載されているチャンネル分繰り返す
                foreach (Channel channel in MeasurementSetting.Protocol.ChannelList)
                {
                    foreach (YCVImage image in listYCVImage)
                    {
                        if (image.Description.ChannelNumber == channel.Number)
                        {
                            YCVImage ycvImageForBrigThresholdInitialized = image;

                            ListBrightness[ycvImageForBrigThresholdInitialized.Description.ChannelNumber - 1].Power = ycvImageForBrigThresholdInitialized.Description.LaserPower;
                            SetGainStr(ycvImageForBrigThresholdInitialized);
                            ListBrightness[ycvImageForBrigThresholdInitialized.Description.ChannelNumber - 1].ExposureTime = ycvImageForBrigThresholdInitialized.Description.ExpotureTime_ms;

                            break;
                        }
                    }
                }
            }
            else
            {
                // A null or empty list clears the info fields. Brightness values are reset only
                // while a measurement setting exists.
                ClearInfo();

                if (MeasurementSetting != null)
                {
                    foreach (Brightness brigh in ListBrightness)
                    {
                        brigh.Power = null;
                        brigh.Gain = null;
                        brigh.ExposureTime = null;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the time and the X, Y and Z position info to null.
        /// </summary>
        private void ClearInfo()
        {
            InfoTime = null;
            InfoPosX = null;
            InfoPosY = null;
            InfoPosZ = null;
        }
    }
}
