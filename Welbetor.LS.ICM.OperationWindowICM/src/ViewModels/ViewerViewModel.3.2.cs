/*
 * Keeps the viewer's per-tab sub-viewmodels in step with the measurement viewmodel and the loaded
 * measurement. It subscribes to status, setting-reload, calibration-ratio and channel-registration
 * events, passes the current imaging and analysis protocols to each tab viewer, and rebuilds the
 * per-channel brightness list. It queries the measurement's image database through ImageCursor
 * objects, either for a Z position or for the earliest capture time, which is the origin of the
 * timestamps shown in each tab. Tab changes map an index to a tab, switch panel visibility and
 * reload images. WindowCloseProcess detaches event handlers from the measurement objects and tab
 * viewers when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Chooses which imaging protocol the viewer describes. In current-measurement mode, the
        /// Linking and LinkingMeasure recording modes use the viewer-only settings, and other modes
        /// use the imaging part of the measurement viewmodel's source settings. In other modes it
        /// is the loaded measurement's imaging protocol, or null when no measurement is loaded.
        /// </summary>
        public ImagingProtocolProvider MeasurementSetting
        {
            get
            {
                if (viewerMode == ViewerMode.CurrentMeasurement)
                {
                    if (MeasurementViewModel.RecordingMode == ERecordingMode.Linking || MeasurementViewModel.RecordingMode == ERecordingMode.LinkingMeasure)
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
                    return measurement != null ? measurement.ImagingProtocol : null;
                }
            }
        }

        private void OnMeasurementViewModelChanged(MeasurementViewModel measurementViewModel)
        {
            // The subscription makes later setting reloads refresh the tab viewers, and the direct
            // call applies the current settings straight away.
            measurementViewModel.MeasurementSettingReloaded += new EventHandler(measurementViewModel_MeasurementSettingReloaded);
            UpdateMeasurementSetting();
        }

        private void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            UpdateMeasurementSetting();
        }

        private void Analysis_UpdateExcuteAnalysisFlagEvent()
        {
            // A change to the analysis-execution flag can only change whether the region setting
            // control is shown, so this is the only property raised.
            RaisePropertyChanged(
                nameof(RegionSettingControlVisibility)
                );
        }

        /// <summary>
        /// Maps the analysis Z target to the displayed Z image type: MIP shows MAX, SUM shows SUM,
        /// and any other target shows SNAP. It returns early, leaving the view as it is, when the
        /// protocol status is Success and the timelapse select type is Select. When only the series
        /// changed, the type is left alone.
        /// </summary>
        private void Analysis_UpdateAnalysisSequenceSettingEvent(bool isChangedOnlySeries)
        {
            ZTargetType zt = Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Success &&
               Measurement.ImagingProtocol.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Select) return;
            // Stores the type before the switch so it can be compared with the result afterwards.
            ZImageType ViewZTypeBuff = ViewZImageType;
            if (!isChangedOnlySeries)
            {

                switch (zt)
                {
                    case ZTargetType.MIP:
                        ViewZImageType = ZImageType.MAX;
                        break;
                    case ZTargetType.SUM:
                        ViewZImageType = ZImageType.SUM;
                        break;
                    default:
                        ViewZImageType = ZImageType.SNAP;
                        break;
                }
            }
            // Images are reloaded here only when the type did not change and the target is a
            // projection. For example, target SUM with the view already showing SUM reloads, while
            // target SNAP with the view on SNAP does not.
            if (ViewZTypeBuff == ViewZImageType)
            {
                if (zt == ZTargetType.MIP || zt == ZTargetType.SUM) DataBaseAccess();
            }
        }

        private void Analysis_UpdateObjectDetectSettingListEvent()
        {
            UpdateAnalysisProtocol();
        }

        private void Analysis_UpdateObjectLinkSettingEvent()
        {
            UpdateAnalysisProtocol();
        }

        /// <summary>
        /// Gives the same imaging protocol (null when there is no measurement) to all seven tab
        /// viewers. It then refreshes the analysis protocol and rebuilds the brightness list.
        /// ChannelRegisted ignores its arguments, so it can be called with nulls.
        /// </summary>
        public void UpdateMeasurementSetting()
        {
            ImagingProtocolProvider mis = measurement != null ? measurement.ImagingProtocol : null;
            LiveViewerViewModel.ImagingProtocolProvider = mis;
            ZstackViewerViewModel.ImagingProtocolProvider = mis;
            ChannelViewerViewModel.ImagingProtocolProvider = mis;
            AreaViewerViewModel.ImagingProtocolProvider = mis;
            WellPlateViewerViewModel.ImagingProtocolProvider = mis;
            ThumbnailViewerViewModel.ImagingProtocolProvider = mis;
            SurfaceViewerViewModel.ImagingProtocolProvider = mis;
            UpdateAnalysisProtocol();

            ChannelRegisted(null, null);
        }

        public void UpdateAnalysisProtocol()
        {
            // Region adjustment gets no analysis protocol when either the measurement or its
            // protocol is missing.
            RegionAdjustViewModel.AnalysisProtocolProvider = (measurement != null && measurement.Protocol != null) ? measurement.Protocol.Analysis : null;
            RaisePropertyChanged(nameof(RegionSettingControlVisibility));
        }


        private MeasurementViewModel measurementViewModel;
        /// <summary>
        /// The setter stores the viewmodel and subscribes to its status and calibration-ratio
        /// events. It passes the viewmodel to the live, Z-stack, channel and area viewers, and
        /// registers three channel-registration handlers in order: this class, the channel viewer,
        /// then the live viewer. The value must not be null, because the field is stored first and
        /// the next statement dereferences it. Each assignment adds the handlers again, and
        /// WindowCloseProcess removes one copy of each.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                measurementViewModel = value;
                value.MeasurementStatusChanged += new EventHandler(measurementViewModel_MeasurementStatusChanged);
                value.CalibRatioChanged += new EventHandler(value_CalibRatioChanged);
                LiveViewerViewModel.MeasurementViewModel = value;
                ZstackViewerViewModel.MeasurementViewModel = value;
                ChannelViewerViewModel.MeasurementViewModel = value;

                AreaViewerViewModel.MeasurementViewModel = value;
                value.ChannelRegisted += new EventHandler(ChannelRegisted);
                value.ChannelRegisted += new EventHandler(ChannelViewerViewModel.ChannelRegisted);
                value.ChannelRegisted += new EventHandler(LiveViewerViewModel.ChannelRegisted);
            }
        }

        /// <summary>
        /// Makes bound controls re-query whether each viewer command can run, for example after the
        /// measurement status changes. Commands that have not been created yet are skipped.
        /// </summary>
        public void UpdateViewerCommand()
        {
            if (autoPlayCommand != null) ((RelayCommand<string>)autoPlayCommand).RaiseCanExecuteChanged();
            if (ToolOperationCommand != null) ((RelayCommand<string>)toolOperationCommand).RaiseCanExecuteChanged();
            if (saveImageCommand != null) ((RelayCommand<string>)saveImageCommand).RaiseCanExecuteChanged();
            if (createMovieCommand != null) ((RelayCommand<string>)createMovieCommand).RaiseCanExecuteChanged();
            if (sendToImageJCommand != null) ((RelayCommand<object>)sendToImageJCommand).RaiseCanExecuteChanged();
            if (exportTiffFileCommand != null) ((RelayCommand<string>)exportTiffFileCommand).RaiseCanExecuteChanged();
            if (openOutputFolderCommand != null) ((RelayCommand)openOutputFolderCommand).RaiseCanExecuteChanged();
        }

        /// <summary>計測状態が変化したとき
        /// </summary>
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            // Without a measurement or recording items the folder is null, and
            // UpdateReportPropertry then disables reporting and analysis.
            string output = Measurement != null && Measurement.RecordingItems != null ? Measurement.RecordingItems.ReportFolder : null;
            UpdateReportPropertry(output);

            // Stops auto-play on every status change. This also creates the auto-play command and
            // its timer hook if they did not exist yet.
            AutoPlayCommand.Execute("Stop");

            UpdateViewerCommand();

            CheckDataBaseAccess();

            // Caches whether every well uses the same setting. This is read only when a protocol
            // is available, and the cached value is kept otherwise.
            if (MeasurementSetting != null)
            {
                usesSameSettingParWell = MeasurementSetting.Protocol.Wells.UsesSameSettingParWell;
            }
            // Relies on sender being a MeasurementViewModel. When measuring starts, the exposure,
            // gain and power shown for each channel are cleared, because they describe earlier
            // images.
            if ((sender as MeasurementViewModel).MeasurementStatus == EMeasurementStatus.Measuring)
            {
                foreach (Controls.Brightness br in ListBrightness) 
                {
                    br.ExposureTime = null;
                    br.Gain = null;
                    br.Power = null;
                };
                // In Preview mode the preview area is cleared first and then refilled with the
                // current area's fields, so repeated starts do not accumulate duplicate fields.
                if (MeasurementViewModel.RecordingMode == ERecordingMode.Preview && MeasurementViewModel.CurrentArea != null)
                {
                    previewArea.Fields.Clear();
                    MeasurementViewModel.CurrentArea.Fields.ForEach(a => previewArea.Fields.Add(a));
                }
            }
        }

        /// <summary>
        /// A new calibration ratio changes how stored images are shown, so the current images are
        /// reloaded.
        /// </summary>
        private void value_CalibRatioChanged(object sender, EventArgs e)
        {
            DataBaseAccess();
        }

        /// <summary>
        /// Rebuilds ListBrightness with one entry per channel, in protocol order, with all values
        /// null. Later code indexes it by channel number minus one, so channels numbered 1, 2, 3
        /// land at indexes 0, 1, 2. Without a measurement the list stays empty.
        /// </summary>
        public void ChannelRegisted(object sender, EventArgs e)
        {
            SetupImagePresentationParams();
            ListBrightness.Clear();
            if (measurement != null)
            {
                foreach (Channel channel in measurement.ImagingProtocol.Protocol.ChannelList)
                {
                    var brush = new Controls.Brightness()
                    {
                        ChannelNumber = channel.Number,
                        ChannelName = channel.LightSource.Name,
                        BrightnessValue = null,
                        Power = null,
                        ExposureTime = null,
                        Gain = null
                    };
                    ListBrightness.Add(brush);
                }
            }
            // Notifies by string name, so the text must match the property name exactly.
            RaisePropertyChanged("ListBrightness");
        }

        /// <summary>
        /// Only the viewer of the active tab redraws with the new contrast. The 3D, thumbnail,
        /// past-map and measurement tabs are not refreshed by this handler.
        /// </summary>
        private void ContrastEnhanceParam_ContrastChanged(object sender, EventArgs e)
        {
            if (tabSelection == ViewerTabSelection.ImageView)
            {
                LiveViewerViewModel.UpdateImageByChannel();
            }
            else if (tabSelection == ViewerTabSelection.ZStack)
            {
                ZstackViewerViewModel.UpdateImageByChannel();
            }
            else if (tabSelection == ViewerTabSelection.Channel)
            {
                ChannelViewerViewModel.UpdateImageByChannel();

            }
            else if (tabSelection == ViewerTabSelection.Area)
            {
                AreaViewerViewModel.UpdateImageByChannel();
            }
            else if (tabSelection == ViewerTabSelection.WellPlate)
            {
                WellPlateViewerViewModel.UpdateImageByChannel();
            }
        }

        /// <summary>
        /// When InfoTime is set and at least one of the six viewers holds timestamps, it passes the
        /// elapsed seconds since the capture origin. For example, an origin of 10:00:00 and an
        /// InfoTime of 10:01:30.5 give 90.5. When all six are empty, nothing is updated. When
        /// InfoTime is null, each viewer gets the overload without an argument.
        /// </summary>
        public void UpdateTimeStamp()
        {
            if (InfoTime != null)
            {
                if (LiveViewerViewModel.TimeStampContainer.Count != 0 ||
                    ZstackViewerViewModel.TimeStampContainer.Count != 0 ||
                    ChannelViewerViewModel.TimeStampContainer.Count != 0 ||
                    AreaViewerViewModel.TimeStampContainer.Count != 0 ||
                    WellPlateViewerViewModel.TimeStampContainer.Count != 0 ||
                    ThumbnailViewerViewModel.TimeStampContainer.Count != 0)
                {
                    DateTime timestampOrigin = GetTimeStampOrigin();

                    // TotalSeconds is used, so the value passed is in seconds despite the variable
                    // name.
                    double timeMs = (InfoTime.Value - timestampOrigin).TotalSeconds;
                    LiveViewerViewModel.UpdateTimeStamp(timeMs);
                    ZstackViewerViewModel.UpdateTimeStamp(timeMs);
                    ChannelViewerViewModel.UpdateTimeStamp(timeMs);
                    AreaViewerViewModel.UpdateTimeStamp(timeMs);
                    WellPlateViewerViewModel.UpdateTimeStamp(timeMs);
                    ThumbnailViewerViewModel.UpdateTimeStamp(timeMs);
                }
            }
            else
            {
                LiveViewerViewModel.UpdateTimeStamp();
                ZstackViewerViewModel.UpdateTimeStamp();
                ChannelViewerViewModel.UpdateTimeStamp();
                AreaViewerViewModel.UpdateTimeStamp();
                WellPlateViewerViewModel.UpdateTimeStamp();
                ThumbnailViewerViewModel.UpdateTimeStamp();
            }
        }

        /// <summary>
        /// Looks up the first capture time at time point 1 and Z 1, with well, field and area
        /// chosen to match the active tab. It returns the earlier of that capture time and the
        /// measurement start time. For example, a start of 09:00:05 and a first image at 09:00:02
        /// give 09:00:02. It falls back to the start time when there is no image database or no
        /// image matches.
        /// </summary>
        private DateTime GetTimeStampOrigin()
        {
            //画像DBから撮影開始時刻を取得する。

            //取得結果
            DateTime? dbTimestampOrigin = null;
            ImageCursor dbCursor;


            if (measurement.RecordingItems.ImageDatabase != null)
            {
                //検索条件を作る。 
                //Zとマルチポイント検索条件を絞ると最初のFieldの最初の撮像時刻が取れる。
                //Z = 1
                dbCursor = new ImageCursor();
                dbCursor.TimePointIndex = 1;
                //Thumnail
                if (tabSelection == ViewerTabSelection.Thumbnail)
                {
                    ThumbnailImageViewModel tumbIVM;
                    if (ThumbnailViewerViewModel.ImageTileVMs.Count > 0)
                    {
                        // On the thumbnail tab, the first tile that has a bitmap decides the well,
                        // field and area. When no tile has one, the current cursor is used.
                        tumbIVM = ThumbnailViewerViewModel.ImageTileVMs.FirstOrDefault(vm => vm.BmpSource != null);
                    }
                    else
                    {
                        tumbIVM = null;
                    }

                    if (tumbIVM != null)
                    {
                        dbCursor.WellIndex = tumbIVM.EnableWellIndex;
                        dbCursor.FieldIndex = tumbIVM.F;
                        dbCursor.AreaIndex = tumbIVM.AreaIndex;
                    }
                    else
                    {
                        dbCursor.WellIndex = cursor.WellIndex;
                        dbCursor.FieldIndex = cursor.FieldIndex;
                        dbCursor.AreaIndex = cursor.AreaIndex;
                    }
                }
                //1/100 Preview
                else if (tabSelection == ViewerTabSelection.WellPlate)
                {
                    // The well-plate preview always queries well 1 and takes the field and area
                    // from the current cursor.
                    dbCursor.WellIndex = 1;
                    dbCursor.FieldIndex = cursor.FieldIndex;
                    dbCursor.AreaIndex = cursor.AreaIndex;
                }
                //エリアビュー
                else if (tabSelection == ViewerTabSelection.Area)
                {
                    dbCursor.WellIndex = cursor.WellIndex;
                    // The area view uses its first listed field when there is one. Otherwise the
                    // field index keeps the value the new cursor starts with.
                    if (AreaViewerViewModel.FieldIndexes != null && AreaViewerViewModel.FieldIndexes.Count != 0)
                    {
                        dbCursor.FieldIndex = AreaViewerViewModel.FieldIndexes.First();
                    }
                    dbCursor.AreaIndex = cursor.AreaIndex;
                }
                //その他View
                else
                {
                    dbCursor.WellIndex = cursor.WellIndex;
                    dbCursor.FieldIndex = cursor.FieldIndex;
                    dbCursor.AreaIndex = cursor.AreaIndex;
                }

                // Z is pinned to 1, while the Z range, projection flags and preview mode are
                // copied from the current cursor, so the query matches the kind of image being
                // displayed.
                dbCursor.Zindex = 1;
                dbCursor.ZMax = Z_Max;
                dbCursor.Mip = cursor.Mip;
                dbCursor.Sum = cursor.Sum;
                dbCursor.IsPreviewMode = cursor.IsPreviewMode;

                //画像DBから画像情報を取得する
                List<YCVImage> imgs = new List<YCVImage>();
                // The returned list replaces the empty one, and its Count is read directly, so
                // GetImage is expected to return a list here.
                imgs = measurement.RecordingItems.ImageDatabase.GetImage(dbCursor);

                if (imgs.Count > 0)
                {
                    dbTimestampOrigin = imgs[0].Description.TimeStamp;
                }
            }

            if (dbTimestampOrigin == null)
            {
                return (DateTime)MeasurementContextViewModel.MeasurementStartedTime;
            }

            return MeasurementContextViewModel.MeasurementStartedTime < (DateTime)dbTimestampOrigin ? MeasurementContextViewModel.MeasurementStartedTime : (DateTime)dbTimestampOrigin;
        }

        /// <summary>
        /// Returns the stage Z position of the first image at exactly the current cursor position.
        /// It returns null when CheckDataBaseAccess fails or no image is found. Mip and Sum are
        /// turned off so the query reaches a real slice, which carries a position, and not a
        /// projection.
        /// </summary>
        public decimal? DataBaseAccessGetZRange()
        {

            decimal? zpos = null;

            if (CheckDataBaseAccess())
            {
                //取得結果
                List<YCVImage> imgs = new List<YCVImage>();
                ImageCursor dbCursor = new ImageCursor();
                dbCursor.WellIndex = cursor.WellIndex;
                dbCursor.TimePointIndex = cursor.TimePointIndex;
                dbCursor.FieldIndex = cursor.FieldIndex;
                dbCursor.AreaIndex = cursor.AreaIndex;
                dbCursor.Zindex = cursor.Zindex;
                dbCursor.Mip = false;
                dbCursor.Sum = false;
                imgs = measurement.RecordingItems.ImageDatabase.GetImage(dbCursor);
                if (imgs.Count > 0)
                {
                    zpos = imgs[0].Description.PositionZ;
                }
            }
            return zpos;
        }

        /// <summary>
        /// Copies the time and position of a single image into the info fields and fills the
        /// brightness entry for the image's channel. Channel 2 writes ListBrightness[1], so the
        /// list must have been rebuilt by ChannelRegisted first, or the index is out of range.
        /// </summary>
        private void DataUpdate(YCVImage ycvImage, FootPrintCursor footPrintCursor)
        {
            if (ycvImage != null)
            {
                InfoTime = ycvImage.Description.TimeStamp;
                // F1 keeps one decimal place, so 1234.56 is shown as 1234.6, using the current
                // culture's decimal separator.
                InfoPosX = ycvImage.Description.CenterPositionX.ToString("F1");
                InfoPosY = ycvImage.Description.CenterPositionY.ToString("F1");
                InfoPosZ = ycvImage.Description.PositionZ.ToString("F1");

                ListBrightness[ycvImage.Description.ChannelNumber - 1].Power = ycvImage.Description.LaserPower;
                SetGainStr(ycvImage);
                ListBrightness[ycvImage.Description.ChannelNumber - 1].ExposureTime = ycvImage.Description.ExpotureTime_ms;
            }
        }

        /// <summary>
        /// For Relative and Absolute gain types, the gain text is shown as stored. For any other
        /// type, GainString must be null and the numeric gain is shown with a percent sign, for
        /// example 50 as "50%". A non-null GainString with another type throws
        /// InvalidOperationException. The type is matched against the enum names as text.
        /// </summary>
        private void SetGainStr(YCVImage ycvImage)
        {
            string gStr = string.Empty;

            if (ycvImage.Description.GainType == ECameraGainType.Relative.ToString() ||
                ycvImage.Description.GainType == ECameraGainType.Absolute.ToString())
            {
                gStr = ycvImage.Description.GainString;
            }
            else
            {
                if (ycvImage.Description.GainString == null )
                {
                    gStr = ycvImage.Description.Gain + "%";
                }
                else //上下に分岐のみの筈.
                {
                    throw new InvalidOperationException();
                }
            }

            ListBrightness[ycvImage.Description.ChannelNumber - 1].Gain = gStr;
        }

        /// <summary>
        /// The first image supplies the time and position. Brightness values for all protocol
        /// channels are cleared, then for each channel the first image with that channel number
        /// fills its entry. The inner break means later images of the same channel are ignored. For
        /// example, images for channels 1 and 3 leave channel 2 empty.
        /// </summary>
        private void UpdateImageDescriptionViews(List<YCVImage> listYCVImage)
        {
            if (listYCVImage != null && listYCVImage.Count != 0)
            {
                YCVImage tmpYCVImage = listYCVImage.First();
                if (tmpYCVImage != null)
                {
                    InfoTime = tmpYCVImage.Description.TimeStamp;
                    InfoPosX = tmpYCVImage.Description.CenterPositionX.ToString("F1");
                    InfoPosY = tmpYCVImage.Description.CenterPositionY.ToString("F1");
                    InfoPosZ = tmpYCVImage.Description.PositionZ.ToString("F1");
                }

                foreach (Channel channel in MeasurementSetting.Protocol.ChannelList)
                {
                    ListBrightness[channel.Number - 1].Power = null;
                    ListBrightness[channel.Number - 1].Gain = null;
                    ListBrightness[channel.Number - 1].ExposureTime = null;
                }

                foreach (Channel channel in MeasurementSetting.Protocol.ChannelList)
                {
                    foreach (YCVImage tmp in listYCVImage)
                    {
                        if (tmp.Description.ChannelNumber == channel.Number)
                        {
                            tmpYCVImage = tmp;
                            ListBrightness[tmpYCVImage.Description.ChannelNumber - 1].Power = tmpYCVImage.Description.LaserPower;
                            SetGainStr(tmpYCVImage);
                            ListBrightness[tmpYCVImage.Description.ChannelNumber - 1].ExposureTime = tmpYCVImage.Description.ExpotureTime_ms;
                            break;
                        }
                    }
                }

                // A projected image has no single Z position, and the Z-stack tab shows many
                // slices, so in both cases Z is shown as dashes.
                if (viewZImageType != ZImageType.SNAP)
                {
                    InfoPosZ = "----";
                }

                if (TabSelection == ViewerTabSelection.ZStack)
                {
                    InfoPosZ = "----";
                }
            }
            else
            {
                // With no images the info fields are blanked. Brightness values are cleared only
                // when a protocol is available.
                InfoTime = null;
                InfoPosX = "";
                InfoPosY = "";
                InfoPosZ = "";

                if (MeasurementSetting != null)
                {
                    foreach (Controls.Brightness bri in ListBrightness)
                    {
                        bri.Power = null;
                        bri.Gain = null;
                        bri.ExposureTime = null;
                    }
                }
            }
        }

        /// <summary>
        /// Maps tab indexes 0 to 8 in order: image, Z-stack, channel, area, well plate, 3D,
        /// thumbnail, past map and measurement. Any other index, such as -1 or 9, falls back to the
        /// image view. For example, 6 selects the thumbnail tab.
        /// </summary>
        public void TabSelectionChangedProcess(int selectedIndex)
        {
            if (selectedIndex == 0)
            {
                TabSelection = ViewerTabSelection.ImageView;
            }
            else if (selectedIndex == 1)
            {
                TabSelection = ViewerTabSelection.ZStack;
            }
            else if (selectedIndex == 2)
            {
                TabSelection = ViewerTabSelection.Channel;
            }
            else if (selectedIndex == 3)
            {
                TabSelection = ViewerTabSelection.Area;
            }
            else if (selectedIndex == 4)
            {
                TabSelection = ViewerTabSelection.WellPlate;
            }
            else if (selectedIndex == 5)
            {
                TabSelection = ViewerTabSelection.ThreeD;
            }
            else if (selectedIndex == 6)
            {
                TabSelection = ViewerTabSelection.Thumbnail;
            }
            else if (selectedIndex == 7)
            {
                TabSelection = ViewerTabSelection.PastMap;
            }
            else if (selectedIndex == 8)
            {
                TabSelection = ViewerTabSelection.Measurement;
            }
            else
            {
                TabSelection = ViewerTabSelection.ImageView;
            }

            if (tabSelection == ViewerTabSelection.ImageView)
            {
                // Returning to the image view drops object overlay data and resets the zoom to
                // 1:1.
                LiveViewerViewModel.ObjectDataReset();
                LiveViewerViewModel.ScaleX = 1;
                LiveViewerViewModel.ScaleY = 1;
            }
            if (tabSelection == ViewerTabSelection.Area)
            {
                // Only the area tab shows the area panel in place of the field panel, and it hides
                // the feature table.
                AreaVisibility = Visibility.Visible;
                FieldVisibility = Visibility.Collapsed;
                VisibilityChangedFeatureTable(false);
            }
            else
            {
                AreaVisibility = Visibility.Collapsed;
                FieldVisibility = Visibility.Visible;
                VisibilityChangedFeatureTable(true);
            }

            // When wells have their own settings, the area and field limits for the current well
            // are recomputed before the reload. The measurement must be loaded, because its
            // protocol is read here.
            if (measurement.ImagingProtocol.Protocol.Wells.UsesSameSettingParWell == false)
            {
                UpdateAreasFieldsMaxOnCurrentWell();
            }
            DataBaseAccess();
        }
        /// <summary>
        /// Notifies five tab viewers that the window is closing, then detaches event handlers.
        /// Removing with a new delegate works because C# delegates compare equal when they have the
        /// same target and method, so each line removes one matching subscription made by the
        /// MeasurementViewModel setter or OnMeasurementViewModelChanged.
        /// </summary>
        public void WindowCloseProcess()
        {
            ZstackViewerViewModel.CloseingViewerWindow();
            LiveViewerViewModel.CloseingViewerWindow();
            ChannelViewerViewModel.CloseingViewerWindow();
            AreaViewerViewModel.CloseingViewerWindow();
            WellPlateViewerViewModel.CloseingViewerWindow();

            if (measurementPreviewData != null) measurementPreviewData.LiveImageUpdated -= new EventHandler<ImageUpdateEventArg>(measurementPreviewData_LiveImageUpdated);
            if (measurementContextViewModel != null) measurementContextViewModel.SampleContainerSelected -= new EventHandler(measurementContextViewModel_SampleContainerSelected);
            if (MeasurementViewModel != null)
            {
                MeasurementViewModel.MeasurementStatusChanged -= new EventHandler(measurementViewModel_MeasurementStatusChanged);
                MeasurementViewModel.MeasurementSettingReloaded -= new EventHandler(measurementViewModel_MeasurementSettingReloaded);
                MeasurementViewModel.CalibRatioChanged -= new EventHandler(value_CalibRatioChanged);
                MeasurementViewModel.ChannelRegisted -= new EventHandler(ChannelRegisted);
                MeasurementViewModel.ChannelRegisted -= new EventHandler(ChannelViewerViewModel.ChannelRegisted);
                MeasurementViewModel.ChannelRegisted -= new EventHandler(LiveViewerViewModel.ChannelRegisted);
            }

            if (LiveViewerViewModel != null) LiveViewerViewModel.InfoImageMouseChanged -= new EventHandler<MouseMoveOnImageEventArg>(EachTabViewer_InfoImageMouseChanged);
            if (ZstackViewerViewModel != null) ZstackViewerViewModel.InfoImageMouseChanged -= new EventHandler<MouseMoveOnImageEventArg>(EachTabViewer_InfoImageMouseChanged);
            if (ChannelViewerViewModel != null) ChannelViewerViewModel.InfoImageMouseChanged -= new EventHandler<MouseMoveOnImageEventArg>(EachTabViewer_InfoImageMouseChanged);
            if (AreaViewerViewModel != null) AreaViewerViewModel.InfoImageMouseChanged -= new EventHandler<MouseMoveOnImageEventArg>(EachTabViewer_InfoImageMouseChanged);
            if (WellPlateViewerViewModel != null) WellPlateViewerViewModel.InfoImageMouseChanged -= new EventHandler<MouseMoveOnImageEventArg>(EachTabViewer_InfoImageMouseChanged);

        }

        #region プロパティ

        private ViewerIndex viewerIndex;
        /// <summary>
        /// ビューアのインデックス
        /// </summary>
        public ViewerIndex ViewerIndex
        {
            get
            {
                return viewerIndex;
            }
            set
            {
                viewerIndex = value;
                // Raises the change notification on every assignment, even when the value is the
                // same.
                RaisePropertyChanged("ViewerIndex");
            }
        }

        #endregion

        #region MeasurementDataSource

        /// <summary>
        /// UpdateReportPropertry writes the output folder into this setting.
        /// </summary>
        public ImageExportSetting ImageExportSetting
        {
            get { return imageExportSetting; }
        }

        private ImageExportSettingViewModel imageExportSettingViewModel;

        /// <summary>
        /// Created once, on first access. The total time point count is the context's last time
        /// point, or t_Max when that is null, and it is not updated after creation.
        /// </summary>
        public ImageExportSettingViewModel ImageExportSettingViewModel
        {
            get
            {
                if (imageExportSettingViewModel == null)
                {
                    imageExportSettingViewModel = new ImageExportSettingViewModel()
                    {
                        Source = ImageExportSetting,
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        TotalTimePointCount = MeasurementContextViewModel.LastTimePoint ?? t_Max,
                    };
                }

                return imageExportSettingViewModel;
            }
        }

        /// <summary>
        /// A report maker exists from construction, and the setter can replace it.
        /// </summary>
        private ReportMaker reportMaker = new ReportMaker();
        public ReportMaker ReportMaker
        {
            get { return reportMaker; }

            set { reportMaker = value; }
        }

        private bool canReportData;
        public bool CanReportData
        {
            get { return canReportData; }
            set { canReportData = value; RaisePropertyChanged("CanReportData"); }
        }
        private bool canAnalysisData;
        public bool CanAnalysisData
        {
            get { return canAnalysisData; }
            set { canAnalysisData = value; RaisePropertyChanged("CanAnalysisData"); }
        }

        /// <summary>
        /// Reporting needs a completed measurement and a non-empty folder. Analysis also needs a
        /// feature database. For example, a completed measurement with an empty folder disables
        /// both.
        /// </summary>
        public void UpdateReportPropertry(string reportFolder)
        {
            ImageExportSetting.OutputFolder = reportFolder;
            CanReportData = MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Completed && reportFolder != null && reportFolder != "";
            CanAnalysisData = CanReportData
                && reportFolder != null
                && Measurement != null && Measurement.RecordingItems != null && Measurement.RecordingItems.FeatureDataBase != null
                && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Completed;
        }

        #endregion


        #region オートプレイ
        /// <summary>
        /// The first access creates the command and hooks the auto-play timer tick with a
        /// one-second interval. The null check keeps the tick handler from being attached more than
        /// once.
        /// </summary>
        private ICommand autoPlayCommand;
        public ICommand AutoPlayCommand
        {
            get
            {
                if (autoPlayCommand == null)
                {
                    autoPlayCommand = new DelegateCommand<string>(this.AutoPlayCommandExecute, this.AutoPlayCommandCanExecute);
                    AutoPlayDispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
                    AutoPlayDispatcherTimer.Interval = TimeSpan.FromMilliseconds((double)1000);
                }

                return autoPlayCommand;
            }
        }
        #endregion
    }
}
