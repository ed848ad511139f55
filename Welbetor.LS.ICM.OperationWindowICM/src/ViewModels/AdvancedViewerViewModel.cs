/*
 * Drives an image viewer that shows one well, field, time point, Z slice and channel, either as a
 * raw recorded image or as the input and output images of an analysis preview. The view binds the
 * index properties. Changing the well, field or time calls the ShowOriginalImage delegate supplied
 * by the owner, while changing Z calls UpdatePreviewImage directly. Raw images come from the
 * measurement's image database or from a MIP or sum projection, and they are grey-scaled with a
 * range held in SharingScalingInfo, which the master viewer computes and other viewers reuse.
 * UpdateProcessedImage caches the preview lists so that a later Z change can redraw them;
 * SetWellLabels must run before any well index is used.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Function = Welbetor.LS.ICM.Model.Models.Function;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class AdvancedViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Maps the analysis Z target to the Z image type passed when building region view models
        /// for label images; a Z target missing from this map makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        static Dictionary<ZTargetType, ZImageType> zTargetConvertMap =
            new Dictionary<ZTargetType, ZImageType>()
            {
                { ZTargetType.CenterOne, ZImageType.Slice },
                { ZTargetType.MIP, ZImageType.MIP },
                { ZTargetType.Sum, ZImageType.SUM },
            };

        /// <summary>
        /// Maps the Z target to the (Mip, Sum) flags put on an ImageCursor: CenterOne reads plain
        /// slices, MIP sets only the first flag and Sum only the second.
        /// </summary>
        static Dictionary<ZTargetType, Tuple<bool, bool>> convertZTargetToBoolMap =
            new Dictionary<ZTargetType, Tuple<bool, bool>>()
            {
                { ZTargetType.CenterOne, Tuple.Create(false, false) },
                { ZTargetType.MIP, Tuple.Create(true ,false) },
                { ZTargetType.Sum, Tuple.Create(false, true) },
            };

        /// <summary>
        /// When true, UpdateOriginalImage recomputes the shared raw-image range and
        /// UpdateProcessedImage recomputes the shared float scaling; otherwise the values already
        /// in SharingScalingInfo are used as they are.
        /// </summary>
        bool isMaster;
        public bool IsMaster { get { return isMaster; } set { isMaster = value; } }

        /// <summary> The viewer settings (which mouse button drags the image); null keeps the defaults. </summary>
        public ImageViewerParameter ImageViewerParameter { get; set; }

        bool isOriginalImage = false;
        public bool IsOriginalImage { get { return isOriginalImage; } set { isOriginalImage = value; RaisePropertyChanged("IsOriginalImage"); } }

        int tIndex = 1;
        /// <summary>
        /// Only a differing value is stored; it then notifies and invokes ShowOriginalImage, so
        /// that delegate must be assigned before the view can change the time index.
        /// </summary>
        public int TIndex { get { return tIndex; } set { if (tIndex != value) { tIndex = value; RaisePropertyChanged("TIndex"); ShowOriginalImage(); } } }
        int tIndexMin = 1;
        public int TIndexMin { get { return tIndexMin; } set { tIndexMin = value; RaisePropertyChanged("TIndexMin"); } }
        int tIndexMax = 1;
        public int TIndexMax { get { return tIndexMax; } set { tIndexMax = value; RaisePropertyChanged("TIndexMax"); } }

        int wIndex = 1;
        /// <summary>
        /// Zero-based position in EnabledWellLabels (0 to WIndexMax), not a well number.
        /// </summary>
        public int WIndex
        {
            get { return wIndex; }
            set
            {
                if (wIndex != value)
                {
                    wIndex = value;
                    RaisePropertyChanged("WIndex");
                    // The field range depends on the well, so it is recomputed here, and a field
                    // index beyond the new maximum is pulled down, e.g. field 5 shown and the new
                    // well has 3 fields gives 3.
                    WellLabel = EnabledWellLabels[wIndex];

                    FIndexMax = GetFieldMaxInCurrentWell(wIndex);
                    if (fIndex > FIndexMax)
                    {
                        // The backing field is written so that the FIndex setter does not trigger
                        // its own redraw; the single ShowOriginalImage call below covers both
                        // changes.
                        fIndex = FIndexMax;
                        RaisePropertyChanged("FIndex");
                    }

                    ShowOriginalImage();
                }
            }
        }

        /// <summary>
        /// When all wells share one setting, the count comes from that setting whatever wIndex is;
        /// otherwise wIndex indexes the enabled, non-ignored wells, and that filtered order is
        /// assumed to match EnabledWellLabels, which SetWellLabels builds with the same test.
        /// </summary>
        private int GetFieldMaxInCurrentWell(int wIndex)
        {
            var mSet = MainViewModel.Current.WellAnalysisSelecterViewModel.MeasurementSetting;

            var sameSettingInAll = mSet.Wells.UsesSameSettingParWell;
            if (sameSettingInAll)
            {
                var settingInAll = mSet.Wells.SameSetting;
                return settingInAll.GetFieldsTotalCount();
            }
            else
            {
                var settingInAll = mSet.Wells.Where(w=>w.IsEnabled && w.IsIgnore == false).ToArray();
                return settingInAll[wIndex].GetFieldsTotalCount();
            }
        }

        int wIndexMin;
        public int WIndexMin { get { return wIndexMin; } set { wIndexMin = value; RaisePropertyChanged("WIndexMin"); } }
        int wIndexMax;
        public int WIndexMax { get { return wIndexMax; } set { wIndexMax = value; RaisePropertyChanged("WIndexMax"); } }        

        /// <summary>
        /// Positions well, field, time and Z together by writing backing fields, so no index
        /// notification or image refresh fires; only the Max properties notify. If no enabled well
        /// sits at (col, row), well and field stay as they were, but time and Z are still applied.
        /// SingleOrDefault throws if two labels share a column and row.
        /// </summary>
        public void SetIndexParams(
            int col, int row,
            int t, int f, int z,
            int tMax, int fMax, int zMax)
        {
            var wLabel = EnabledWellLabels.SingleOrDefault(w => (w.Col == col && w.Row == row));
            if (wLabel != null)
            {
                wIndex = EnabledWellLabels.IndexOf(wLabel);
                wellLabel = EnabledWellLabels[wIndex];

                var fMx = GetFieldMaxInCurrentWell(wIndex);
                FIndexMax = fMx;
                fIndex = f;
            }

            TIndexMax = tMax;
            tIndex = t;
            
            ZIndexMax = zMax;
            zIndex = z;
        }

        /// <summary>
        /// CenterOne keeps zMax slices, while MIP and Sum reduce the stack to one projected image,
        /// so the range becomes 1. The index resets to 1 only when the maximum actually changes,
        /// and it is written to the backing field so no redraw happens here.
        /// </summary>
        public void SetIndexZ(int z, int zMax)
        {
            ZTargetType zTarget = Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;            
            if (zTarget == ZTargetType.CenterOne)
            {
                if (ZIndexMax != zMax)
                {
                    ZIndexMax = zMax;
                    zIndex = 1;
                }                
            }
            else if (zTarget == ZTargetType.MIP || zTarget == ZTargetType.Sum)
            {
                if (ZIndexMax != 1)
                {
                    ZIndexMax = 1;
                    zIndex = 1;
                }
            }
        }

        /// <summary>
        /// Goes through the WIndex setter so the label, field range and redraw follow; a position
        /// with no enabled well is ignored, and choosing the well already shown does nothing
        /// because the setter skips equal values.
        /// </summary>
        public void SetCurrentWell(int col, int row)
        {
            var wLabel = EnabledWellLabels.SingleOrDefault(w => (w.Col == col && w.Row == row));
            if (wLabel != null)
            {
                WIndex = EnabledWellLabels.IndexOf(wLabel);
            }
        }


        WellLabel wellLabel;
        public WellLabel WellLabel { get { return wellLabel; } set { wellLabel = value; RaisePropertyChanged("WellLabel"); } }

        /// <summary>
        /// A well counts as enabled when IsEnabled is true and IsIgnore is false, and rows become 0
        /// when IsShowRowLabel is false. WIndexMax is the enabled count minus one, e.g. 96 enabled
        /// wells give indices 0 to 95, and none gives -1.
        /// </summary>
        public void SetWellLabels(Wells ws, bool IsShowRowLabel = true)
        {
            var rowMax = ws.GetRowMax();
            var colMax = ws.GetColumnMax();
            WellRows = rowMax;
            WellColumns = colMax;

            // wellL is a deferred query that is enumerated twice below, so WellLabels and
            // EnabledWellLabels hold separately created WellLabel objects; lookups therefore match
            // on column and row, never by reference.
            var wellL = ws.Select(w => new WellLabel(w.Column, IsShowRowLabel ? w.Row : 0, w.Number, (w.IsIgnore == false && w.IsEnabled == true)));
            WellLabels = wellL.ToList();
            EnabledWellLabels = wellL.Where(w => w.IsEnabled).ToList();
            WIndexMax = EnabledWellLabels.Count() - 1;
        }

        public List<WellLabel> WellLabels { get; set; }
        public List<WellLabel> EnabledWellLabels { get; set; }


        int wellRows;
        public int WellRows { get { return wellRows; } set { wellRows = value; RaisePropertyChanged("WellRows"); RaisePropertyChanged("IsMultiRow"); } }
        /// <summary>
        /// Derived from wellRows, which is why the WellRows setter also raises this property.
        /// </summary>
        public bool IsMultiRow { get { return wellRows > 1; } } 

        int wellColumns;
        public int WellColumns { get { return wellColumns; } set { wellColumns = value; RaisePropertyChanged("WellColumns"); } }

        ICommand wellChooseCommand;
        public ICommand WellChooseCommand
        {
            // Created on first access; the label, which may come from WellLabels, is resolved
            // against the enabled list through its column and row.
            get { return wellChooseCommand ?? (wellChooseCommand = new RelayCommand<WellLabel>(lbl=>
            {                
                SetCurrentWell(lbl.Col, lbl.Row);                
            })); }
        }

        int fIndex = 1;
        public int FIndex
        {
            get { return fIndex; }
            set
            {
                // Same pattern as TIndex: one-based field within 1 to FIndexMax, and only a change
                // triggers ShowOriginalImage.
                if (fIndex != value)
                {
                    fIndex = value;
                    RaisePropertyChanged("FIndex");
                    ShowOriginalImage();                    
                }
            }
        }
        int fIndexMin = 1;
        public int FIndexMin { get { return fIndexMin; } set { fIndexMin = value; RaisePropertyChanged("FIndexMin"); } }
        int fIndexMax = 1;
        public int FIndexMax { get { return fIndexMax; } set { fIndexMax = value; RaisePropertyChanged("FIndexMax"); } }

        int zIndex = 1;
        public int ZIndex
        {
            get { return zIndex; }
            set
            {
                if (zIndex != value)
                {
                    zIndex = value;
                    RaisePropertyChanged("ZIndex");
                    // Unlike the other indices, Z redraws through UpdatePreviewImage: raw mode
                    // reloads the slice, and analysis mode reselects it from the cached preview
                    // lists.
                    UpdatePreviewImage();
                }
            }
        }
        int zIndexMin = 1;
        public int ZIndexMin { get { return zIndexMin; } set { zIndexMin = value; RaisePropertyChanged("ZIndexMin"); } }
        int zIndexMax = 1;
        public int ZIndexMax { get { return zIndexMax; } set { zIndexMax = value; RaisePropertyChanged("ZIndexMax"); } }

        /// <summary>
        /// Intensity under the mouse, set by MouseMovedOnImageView and reset to 0 by
        /// ImageMouseLeave; it keeps its last value while the cursor is outside the image.
        /// </summary>
        int cursorPositionGrayValue;
        public int CursorPositionGrayValue { get { return cursorPositionGrayValue; } set { cursorPositionGrayValue = value; RaisePropertyChanged("CursorPositionGrayValue"); } }

        int detectedObjectsCount;
        public int DetectedObjectsCount { get { return detectedObjectsCount; } set { detectedObjectsCount = value; RaisePropertyChanged("DetectedObjectsCount"); } }

        double imageDisplayRatio = 1.0;
        public double ImageDisplayRatio { get { return imageDisplayRatio; } set { imageDisplayRatio = value; RaisePropertyChanged("ImageDisplayRatio"); } }

        double horizontalScrollPosition;
        public double HorizontalScrollPosition { get { return horizontalScrollPosition; } set { horizontalScrollPosition = value; RaisePropertyChanged("HorizontalScrollPosition"); } }

        double verticalScrollPosition;
        public double VerticalScrollPosition { get { return verticalScrollPosition; } set { verticalScrollPosition = value; RaisePropertyChanged("VerticalScrollPosition"); } }

        /// <summary>
        /// The Before members show the input side of a preview and the Processed members show the
        /// output; each bitmap is for display, while its FilteredImage source supplies the pixel
        /// data read for the cursor value.
        /// </summary>
        BitmapSource beforeImage;
        public BitmapSource BeforeImage { get { return beforeImage; } set { beforeImage = value; RaisePropertyChanged("BeforeImage"); } }
        public FilteredImage BeforeImageSource { get; set; }

        BitmapSource processedImage;
        public BitmapSource ProcessedImage { get { return processedImage; } set { processedImage = value; RaisePropertyChanged("ProcessedImage"); } }
        public FilteredImage ProcessedImageSource { get; set; }
        BitmapSource binaryImage;

        public BitmapSource BinaryImage { get { return binaryImage; } set { binaryImage = value; RaisePropertyChanged("BinaryImage"); } }
        BitmapSource beforeBinaryImage;
        public BitmapSource BeforeBinaryImage { get { return beforeBinaryImage; } set { beforeBinaryImage = value; RaisePropertyChanged("BeforeBinaryImage"); } }

        RegionAdjustViewModel regionAdjustViewModel;
        public RegionAdjustViewModel RegionAdjustViewModel { get { return regionAdjustViewModel; } set { regionAdjustViewModel = value; } }

        RegionsViewModel regions;
        public RegionsViewModel Regions { get { return regions; } set { regions = value; RaisePropertyChanged("Regions"); } }
        RegionsViewModel beforeRegions;
        public RegionsViewModel BeforeRegions { get { return beforeRegions; } set { beforeRegions = value; RaisePropertyChanged("BeforeRegions"); } }



        /// <summary>
        /// Size of the label image; the scale properties relate it to the camera image, e.g. camera
        /// width 2048 and label width 1024 give RegionScaleWidth 2.0.
        /// </summary>
        int regionWidth;
        public int RegionWidth { get { return regionWidth; } set { regionWidth = value; RaisePropertyChanged("RegionWidth"); } }
        int regionHeight;
        public int RegionHeight { get { return regionHeight; } set { regionHeight = value; RaisePropertyChanged("RegionHeight"); } }
        double regionScaleWidth;
        public double RegionScaleWidth { get { return regionScaleWidth; } set { regionScaleWidth = value; RaisePropertyChanged("RegionScaleWidth"); } }
        double regionScaleHeight;
        public double RegionScaleHeight { get { return regionScaleHeight; } set { regionScaleHeight = value; RaisePropertyChanged("RegionScaleHeight"); } }

        int imageWidth;
        public int ImageWidth
        {
            get
            {
                // Read fresh from the selected channel's camera on every access; the field only
                // keeps the last value read.
                imageWidth = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
                return imageWidth;
            }
        }

        int imageHeight;
        public int ImageHeight
        {
            get
            {
                imageHeight = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel;
                return imageHeight;
            }
        }
        public ScalingInfo SharingScalingInfo { get; set; }

        public double InfoImageMouseX { get; set; }
        public double InfoImageMouseY { get; set; }
        /// <summary>
        /// p, width and height are in view coordinates; nothing happens until a processed image
        /// source has been set.
        /// </summary>
        public void MouseMoveOnProcessedImage(Point p, double width, double height)
        {
            // 現在表示する画像から、画像の仕様上の縦横幅を取得する（リサイズ対応）
            var showingImage = ProcessedImageSource;
            if (showingImage == null)
            {
                return;
            }
            MouseMovedOnImageView(ref p, width, height, showingImage);
        }

        public void MouseMoveOnBeforeImage(Point p, double width, double height)
        {
            // 現在表示する画像から、画像の仕様上の縦横幅を取得する（リサイズ対応）
            var showingImage = BeforeImageSource;
            if (showingImage == null)
            {
                return;
            }
            MouseMovedOnImageView(ref p, width, height, showingImage);
        }

        /// <summary>
        /// Maps the view point to image pixels proportionally, e.g. an image 2048 pixels wide shown
        /// 512 wide with p.X 100 gives X 400. InfoImageMouseX/Y are set before the bounds checks,
        /// so they can hold coordinates outside the image.
        /// </summary>
        private void MouseMovedOnImageView(ref Point p, double width, double height, FilteredImage showingImage)
        {
            double imageWidth = showingImage.Width;
            double imageHeight = showingImage.Height;

            var imageotiginalSizePoint = new Point() { X = imageWidth * p.X / width, Y = imageHeight * p.Y / height };
            InfoImageMouseX = imageotiginalSizePoint.X;
            InfoImageMouseY = imageotiginalSizePoint.Y;

            // 0以上width以下にする
            if ((int)imageotiginalSizePoint.X < 0 || (int)imageotiginalSizePoint.X >= imageWidth)
            {
                return;
            }

            // 0以上height以下にする
            if ((int)imageotiginalSizePoint.Y < 0 || (int)imageotiginalSizePoint.Y >= imageHeight)
            {
                return;
            }

            // Pixel data is row-major, so the index is X plus Y times the image width.
            int locationOfArrayPixelDataByPoint = (int)imageotiginalSizePoint.X + (int)imageotiginalSizePoint.Y * showingImage.Width;

            if (showingImage.ImageType == EImageType.Float)
            {
                var float32Value = showingImage.FloatData[locationOfArrayPixelDataByPoint];
                int diff = showingImage.Description.MaxIntensity - showingImage.Description.MinIntensity;
                // Float pixels are mapped linearly onto the description's intensity range and
                // truncated, e.g. min 100, max 4100 and value 0.5 give 100 + 0.5 * 4000 = 2100.
                CursorPositionGrayValue = (int)(float32Value * diff + showingImage.Description.MinIntensity);
            }
            else
            {
                CursorPositionGrayValue = showingImage.Data[locationOfArrayPixelDataByPoint];
            }
        }

        /// <summary>
        /// Called when the mouse leaves the image; clearing the value to 0 stops the readout from
        /// keeping the last pixel.
        /// </summary>
        public void ImageMouseLeave()
        {
            CursorPositionGrayValue = 0;
        }
        
        MeasurementPrevirewData measurementPreviewData;
        public MeasurementPrevirewData MeasurementPreviewData { get { return measurementPreviewData; } set { measurementPreviewData = value; } }

        public ImagingProtocolProvider ImagingProtocolProvider { get { return Measurement.ImagingProtocol; } }




        /// <summary>
        /// Taken from the main viewer on every access; ImagingProtocolProvider and every protocol
        /// lookup in this class go through it.
        /// </summary>
        public Measurement Measurement
        {
            get
            {
                var mes = MainViewModel.Current.ViewerViewModel.Measurement;               
                return mes;
            }
        }

        /// <summary>
        /// Raw mode reloads with zChange true, so even the master keeps the shared range and
        /// fetches only the current slice; analysis mode redraws the cached lists, and
        /// UpdateAnalysisImage skips those that are null.
        /// </summary>
        public void UpdatePreviewImage()
        {
            if (IsOriginalImage)
            {
                UpdateOriginalImage(true);
            }
            else
            {
                UpdateAnalysisImage(inputImageIE, outputImageIE);
                UpdateAnalysisImage(inputBinaryIE, outputBinaryIE);
                UpdateAnalysisImage(inputRegionIE, outputRegionIE);
            }
        }

        /// <summary>
        /// Does nothing without a selected channel. ClearImages sets IsOriginalImage to false, so
        /// it is set back to true afterwards, even on the early returns below, which leave the
        /// panes empty.
        /// </summary>
        public void UpdateOriginalImage(bool zChange = false)
        {
            if (SelectedChannel == null)
            {
                return;
            }
            ClearImages();

            IsOriginalImage = true;

            ZTargetType zTarget = Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
            var res = convertZTargetToBoolMap[zTarget];

            // マスタータブで変更された画像に見えるように暫定的に画像を作り変えてSharingScalingInfo.OriginalMinMaxにセットする
            ViewerImageData images = null;
            // The master fetches the whole Z stack (no Zindex on the cursor) and builds the
            // histogram from the middle slice, e.g. ZIndexMin 1 and ZIndexMax 5 give (5 + 1) / 2 -
            // 1 = 2, the third image; a stack shorter than ZIndexMax clears the shared range and
            // stops.
            if (IsMaster && (zChange == false))
            {
                var cursor = new ImageCursor();
                cursor.TimePointIndex = TIndex;
                cursor.WellNumber = WellLabel.WellNumber;
                cursor.WellIndex = WellLabel.WellNumber;             
                cursor.FieldIndex = FIndex;
                cursor.ChannelIndex = SelectedChannel.Number;
                cursor.ChannelNumber = SelectedChannel.Number;                
                cursor.Mip = res.Item1;
                cursor.Sum = res.Item2;
                
                images = GetImage(cursor);
                if (images.Images == null || images.Images.Count < ZIndexMax)
                {
                    SharingScalingInfo.OriginalMinMax = null;
                    return;
                }
                var hist = ImageHistogramMaker.MakeUIHistogram(images.Images[(ZIndexMax + ZIndexMin) / 2 - 1].Data, 255);
                int max = hist.Maxσ;
                // For a flat image, where max equals min, max is raised by one so that the range
                // passed to the grey-scale conversion is not zero-wide.
                if (hist.Maxσ == hist.Minσ && hist.Maxσ < 65535)
                {
                    max = hist.Maxσ + 1;
                }
                SharingScalingInfo.OriginalMinMax = Tuple.Create(hist.Minσ, max);
            }

            // A viewer that is not the master shows nothing until a master has stored a range.
            if (SharingScalingInfo.OriginalMinMax == null)
            {
                return;
            }

            YCVImage ycv = null;            
            // The master reuses the stack it already fetched and picks slice ZIndex - 1; otherwise
            // only the current slice is requested, and the first image returned is used.
            if (images != null)
            {
                ycv = images.Images[ZIndex - 1];
            }
            else
            {
                var cursor = new ImageCursor();
                cursor.TimePointIndex = TIndex;
                cursor.WellNumber = WellLabel.WellNumber;
                cursor.WellIndex = WellLabel.WellNumber;
                cursor.FieldIndex = FIndex;
                cursor.Zindex = ZIndex;
                cursor.ChannelIndex = SelectedChannel.Number;
                cursor.ChannelNumber = SelectedChannel.Number;
                cursor.Mip = res.Item1;
                cursor.Sum = res.Item2;

                var i = GetImage(cursor);
                if (i.Images == null || i.Images.Count == 0)
                {
                    return;
                }
                ycv = i.Images.First();
            }

            ProcessedImageSource = FilteredImage.FromYCVImage(ycv);

            var img = YCVImageWrapper.ToGrayScaledBitmap(ProcessedImageSource, SharingScalingInfo.OriginalMinMax.Item1, SharingScalingInfo.OriginalMinMax.Item2);            
            ProcessedImage = img;
                        
            // The raw image fills both panes, so the same bitmap and source are shared by the
            // Before and Processed properties.
            BeforeImage = img;
            BeforeImageSource = ProcessedImageSource;
            return;
        }

        /// <summary>
        /// Redraws from lists passed in, usually the cached ones; unlike UpdateProcessedImage,
        /// these callbacks do not update the caches, and null lists are skipped.
        /// </summary>
        public void UpdateAnalysisImage(IEnumerable<FilteredImage> input, IEnumerable<FilteredImage> output)
        {
            if (input != null)
            {
                UpdateProcessedImage_(input,
                    (list, source, img) =>
                    {
                        BeforeImageSource = source;
                        BeforeImage = img;
                    },
                    (list, img) =>
                    {
                        BeforeBinaryImage = img;
                    },
                    (list, img) =>
                    {
                        BeforeRegions = img;
                    });
            }
            if (output != null)
            {
                UpdateProcessedImage_(output,
                    (list, source, img) =>
                    {
                        ProcessedImageSource = source;
                        ProcessedImage = img;
                    },
                    (list, img) =>
                    {
                        BinaryImage = img;
                    },
                    (list, img) =>
                    {
                        Regions = img;
                    });
            }
        }


        Welbetor.LS.ICM.Models.ModelData.Schema.Channel selectedChannel;
        public Welbetor.LS.ICM.Models.ModelData.Schema.Channel SelectedChannel { get { return selectedChannel; } set { selectedChannel = value; } }

        public void UpdateOriginalImageByChannel(Welbetor.LS.ICM.Models.ModelData.Schema.Channel ch)
        {
            SelectedChannel = ch;            
            UpdateOriginalImage(false);
        }




        Action showOriginalImage;
        public Action ShowOriginalImage { get { return showOriginalImage; } set { showOriginalImage = value; } }

        public ViewerMode ViewerMode { get { return MainViewModel.Current.ViewerViewModel.ViewerMode; } }


        


        public MeasurementContextViewModel MeasurementContextViewModel { get { return MainViewModel.Current.ViewerViewModel.MeasurementContextViewModel; } }

        /// <summary>
        /// Wraps the fetched list; a null Images means nothing was read, which callers treat as no
        /// image.
        /// </summary>
        private class ViewerImageData
        {            
            public List<YCVImage> Images;
        }
        /// <summary>
        /// In Preview mode images are read only while the recording status is Browse; in any other
        /// status Images stays null.
        /// </summary>
        private ViewerImageData GetImage(ImageCursor cursor)
        {
            var res = new ViewerImageData();            
            List<YCVImage> images = null;
            
            if (ViewerMode == ViewerMode.Preview)
            {
                var status = MeasurementContextViewModel.RecordingMode.Status;
                if (status == ERecordingMode.Browse)
                {
                    images = GetImageFromImageDataBase(cursor);                    
                }
            }
            else
            {
                images = GetImageFromImageDataBase(cursor);               
            }
            res.Images = images;
            return res;
        }

        private List<Welbetor.LS.ICM.Models.ModelData.Data.YRegions> GetYRegions(
            ImageCursor cursor, List<ObjectDetectSetting> objectDetectSetting)
        {
            // With no region database there are no regions to read, so null is returned.
            if (Measurement.RecordingItems.RegionDataBase == null)
            {
                return null;
            }
            return Measurement.RecordingItems.RegionDataBase.GetYRegions(cursor, objectDetectSetting);
        }

        /// <summary>
        /// Null Mip or Sum flags count as false. A projection is built only when Z series values
        /// exist and MIP or sum is requested; the converter's result offers both, and only the
        /// requested one is kept, so the list holds at most one image. Otherwise images come from
        /// the image database.
        /// </summary>
        private List<YCVImage> GetImageFromImageDataBase(ImageCursor cursor)
        {
            var mip = cursor.Mip ?? false;
            var sum = cursor.Sum ?? false;
            var zSeriesItemValues = Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
            var isMipOrSum = mip || sum;
            if (zSeriesItemValues != null && isMipOrSum)
            {
                var result = new List<YCVImage>();
                var filteredImage = Function.SelectedProjectionImageConverterCreator.Create(Measurement, cursor, SelectedChannel, true).Convert();
                YCVImage img = null;
                if (mip)
                {
                    img = filteredImage.MIPImage;
                }
                else if (sum)
                {
                    img = filteredImage.SumImage;
                }
                if (img != null)
                {
                    result.Add(img);
                }
                return result;
            }
            else
            {
                return Measurement.RecordingItems.ImageDatabase.GetDyanmicImage(cursor, true);
            }
        }

        /// <summary>
        /// Preview lists written by UpdateProcessedImage, redrawn by UpdatePreviewImage on a Z
        /// change and cleared by ClearImages.
        /// </summary>
        IEnumerable<FilteredImage> inputImageIE;
        IEnumerable<FilteredImage> inputBinaryIE;
        IEnumerable<FilteredImage> inputRegionIE;
        IEnumerable<FilteredImage> outputImageIE;
        IEnumerable<FilteredImage> outputBinaryIE;
        IEnumerable<FilteredImage> outputRegionIE;

        public void UpdateProcessedImage(MethodPreviewCallbackInfo inf)
        {
            // For a float output, the master recomputes the shared float scaling from one image:
            // the first for MIP or Sum, or the centre slice for CenterOne.
            if (IsMaster == true &&
                inf.OutputImage.First().ImageType == EImageType.Float)
            {
                int center = 1;
                var analysisSSetting = Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting;
                if (analysisSSetting.ZTarget == ZTargetType.CenterOne)
                {                    
                    center = (ZIndexMax + ZIndexMin) / 2;
                    if (analysisSSetting.ZSeries.ItemValues != null)
                    {
                        // With Z series values, the centre becomes the one-based position of the
                        // value nearest the midpoint of min and max, ties taking the smaller
                        // value, e.g. {2, 4, 9}: midpoint 5, distances 3, 1, 4, so 4 at position
                        // 2.
                        center = (analysisSSetting.ZSeries.ItemValues.Max() + analysisSSetting.ZSeries.ItemValues.Min()) / 2;

                        var mindiff = analysisSSetting.ZSeries.ItemValues.Select(b => new { a = b, c = Math.Abs(b - center) }).Min(a => a.c);
                        var mindiff_z = analysisSSetting.ZSeries.ItemValues.Where(b => (mindiff == Math.Abs(b - center))).Min();
                        center = analysisSSetting.ZSeries.ItemValues.ToList().IndexOf(mindiff_z) + 1;
                    }
                }
                // First throws if the output list has fewer than center images.
                var tmp = inf.OutputImage.Where((FilteredImage x, int index) => index == center - 1).First()  ;
                var sm = FilteredImageUtil.GetSigmaMinMax(tmp);
                SharingScalingInfo.FloatMinMax = sm;
                SharingScalingInfo.FloatValueMinMax = new Tuple<int, int>(tmp.Description.MinIntensity, tmp.Description.MaxIntensity);
            }

            // Routes input and output through the same dispatcher; these callbacks also cache each
            // list so that a Z change can redraw it.
            UpdateProcessedImage_(inf.InputImage,
                (list, source, img) =>
                {
                    inputImageIE = list;
                    BeforeImageSource = source;
                    BeforeImage = img;
                },
                (list, img) =>
                {
                    inputBinaryIE = list;
                    BeforeBinaryImage = img;
                },
                (list, img) =>
                {
                    inputRegionIE = list;
                    BeforeRegions = img;
                });
            UpdateProcessedImage_(inf.OutputImage,
                (list, source, img) =>
                {
                    outputImageIE = list;
                    ProcessedImageSource = source;
                    ProcessedImage = img;
                },
                (list, img) =>
                {
                    outputBinaryIE = list;
                    BinaryImage = img;
                },
                (list, img) =>
                {
                    outputRegionIE = list;
                    Regions = img;
                });
        }

        /// <summary>
        /// Dispatches on the first image's type: float goes to a grey bitmap using the shared float
        /// scaling, binary to a red overlay, label to region view models. Each branch calls only
        /// its own callback, and an empty list makes First throw.
        /// </summary>
        private void UpdateProcessedImage_(
            IEnumerable<FilteredImage> sourceImgL, 
            Action<IEnumerable<FilteredImage>, FilteredImage, BitmapSource> destImg,
            Action<IEnumerable<FilteredImage>, BitmapSource> destBin,
            Action<IEnumerable<FilteredImage>, RegionsViewModel> destLabel)
        {
            // Turns a Z value into its one-based position in the Z series, e.g. series {2, 4, 9}
            // with ZIndex 4 gives 2, and ZIndex 3 gives -1, so no image matches; without a series
            // the index is used as the position itself.
            var getZindex = new Func<int, int>((targetZIndex) =>
            {
                var analysisSSetting = Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting;
                var zvalue = analysisSSetting.ZSeries.ItemValues;
                if (zvalue != null)
                {
                    if (zvalue.Contains(targetZIndex) == false)
                    {
                        return -1;
                    }
                    else
                    {
                        targetZIndex = analysisSSetting.ZSeries.ItemValues.ToList().IndexOf(targetZIndex) + 1;
                    }
                }
                return targetZIndex;
            });
            if (sourceImgL.First().ImageType == EImageType.Float)
            {
                // CenterOne picks the current slice, while MIP and Sum produce one projected
                // image, so the first is taken.
                var originalImage = 
                    Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget == ZTargetType.CenterOne ?
                    sourceImgL.Where((FilteredImage x, int index) => index == getZindex(ZIndex) - 1).FirstOrDefault() :
                    sourceImgL.First();

                BitmapSource orgB = null;
                if (originalImage != null)
                {
                    // When no slice matched, orgB stays null and the callback clears the pane.
                    orgB = FilteredImageUtil.Float32ToGrayScaledBitmap(originalImage, SharingScalingInfo.FloatMinMax, SharingScalingInfo.FloatValueMinMax);
                }
                destImg(sourceImgL, originalImage, orgB);
            }
            if (sourceImgL.First().ImageType == EImageType.Binary)
            {
                var originalImage =
                    Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget == ZTargetType.CenterOne ?
                    sourceImgL.Where((FilteredImage x, int index) => index == getZindex(ZIndex) - 1).FirstOrDefault() :
                    sourceImgL.First();
                BitmapSource excludedB = null;
                if (originalImage != null)
                {
                    // An unmatched slice likewise passes a null overlay, which clears the binary
                    // layer.
                    excludedB = FilteredImageUtil.ToBinaryImageBitmap(originalImage, System.Windows.Media.Colors.Red, 127);
                }
                destBin(sourceImgL, excludedB);
            }
            if (sourceImgL.First().ImageType == EImageType.Label)
            {
                // Only the first image's label data is used; it sets the object count and the
                // scale between label and camera sizes.
                var originalImage = sourceImgL.First();
                var l = new List<YRegions>() { originalImage.LabelData };
                DetectedObjectsCount = originalImage.LabelData.Count;
                RegionWidth = originalImage.LabelData.Width;
                RegionHeight = originalImage.LabelData.Height;
                RegionScaleWidth = (double)ImageWidth / (double)l.First().Width;
                RegionScaleHeight = (double)ImageHeight / (double)l.First().Height;

                var zImageType = zTargetConvertMap[originalImage.LabelData.ZTarget];

                // A Z index is passed only for CenterOne; projections have no slice to select.
                int? zIndexlist = null;
                if (Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget == ZTargetType.CenterOne)
                {
                    zIndexlist = zIndex;
                }
                var rwm = MainViewModel.Current.ViewerViewModel.CreateRegionViewModelList(l, zIndexlist, zImageType, 
                    Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues);

                // 他で固定的に指定してきた
                // テスト記録での結果再解析なので、2Dビューアと言っても
                // この状態
                if(rwm != null)
                {
                    // Each region view model is made visible before it is handed on.
                    foreach (var r in rwm)
                    {
                        r.Visibility = Visibility.Visible;
                    }
                }
                destLabel(sourceImgL, rwm);
            }
        }

        /// <summary>
        /// Also resets IsOriginalImage and the cached lists, so a later Z change in analysis mode
        /// draws nothing until UpdateProcessedImage runs again.
        /// </summary>
        public void ClearImages()
        {
            BeforeImage = null;
            ProcessedImage = null;
            BeforeBinaryImage = null;
            BinaryImage = null;
            BeforeRegions = null;
            Regions = null;
            BeforeImageSource = null;
            ProcessedImageSource = null;
            DetectedObjectsCount = 0;
            inputImageIE = null;
            inputBinaryIE = null;
            inputRegionIE = null;
            outputImageIE = null;
            outputBinaryIE = null;
            outputRegionIE = null;
            IsOriginalImage = false;
        }
    }
}
