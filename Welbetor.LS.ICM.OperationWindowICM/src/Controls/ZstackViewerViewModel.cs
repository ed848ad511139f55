using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The Z-stack tab: one reduced image per Z slice of the current field, all channels merged.
    /// Slices come from the database (past results) or from the live acquisition, and the viewer
    /// tools (scale bar, text, time stamp) lie over them as in the other viewers.
    /// </summary>
    public class ZstackViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Measurement: the viewer of the measurement window, where the Z range can be set from a
        /// slice. Result: a viewer of past results.
        /// </summary>
        public enum EnumViewerMode
        {
            Measurement,
            Result,
        }

        private ImagingProtocolProvider imagingProtocolProvider;
        private ZstackImageViewModel currentMouseCursorZstackImageViewModel;
        private Dictionary<string, Action> toolOperationDic;

        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get => imagingProtocolProvider;
            set { imagingProtocolProvider = value; RaisePropertyChanged(nameof(MeasurementSetting)); }
        }

        public ImagingProtocol MeasurementSetting => imagingProtocolProvider?.Protocol;

        public ImageViewerParameter ImageViewerParameter { get; set; }

        public MeasurementPrevirewData MeasurementPrevirewData { get; set; }

        public MeasurementViewModel MeasurementViewModel { get; set; }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        public ZRangeViewModel ZRangeViewModel { get; set; }

        public EnumViewerMode ViewerMode { get; set; } = EnumViewerMode.Measurement;

        public ObservableCollection<Brightness> ListBrightness { get; set; } = new ObservableCollection<Brightness>();

        /// <summary> Images are shown at 1/ReducedScale of their size. </summary>
        public int ReducedScale { get; private set; } = 4;

        public ObservableCollection<ZstackImageViewModel> ZStackImageViewModels { get; } = new ObservableCollection<ZstackImageViewModel>();

        /// <summary> The slice last right-clicked; the Z range menu works on it. </summary>
        public ZstackImageViewModel CurrentMouseCursorZstackImageViewModel
        {
            get => currentMouseCursorZstackImageViewModel;
            set { currentMouseCursorZstackImageViewModel = value; RaisePropertyChanged(nameof(CurrentMouseCursorZstackImageViewModel)); }
        }

        public ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer { get; } = new ObservableCollection<ScaleBarControlViewModel>();

        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer { get; } = new ObservableCollection<ViewerTextBoxViewModel>();

        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer { get; } = new ObservableCollection<TimeStampControlViewModel>();

        /// <summary> Set by the view: empties and re-measures the slice list. </summary>
        public Action DataClearProcess { get; set; }

        /// <summary> Set by the view: lays the slices out again. </summary>
        public Action UpdateLayoutViewer { get; set; }

        /// <summary> Set by the view: clears the drawing effects. </summary>
        public Action EffectClear { get; set; }

        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged = (sender, arg) => { };

        public event EventHandler BrightnessChanged = (sender, arg) => { };

        public void ReducedScaleChange(double reducedScale)
        {
            ReducedScale = Math.Max(1, (int)reducedScale);
            RaisePropertyChanged(nameof(ReducedScale));
        }

        /// <summary>
        /// Shows the brightness of every channel under the mouse, and its place in sensor pixels.
        /// </summary>
        public void ImageMouseMove(Point point, ZstackImageViewModel imageViewModel, double width, double height)
        {
            var first = imageViewModel?.ChannelImages.Values.FirstOrDefault();
            if (first == null || width <= 0 || height <= 0)
            {
                return;
            }
            int x = (int)(point.X * first.Width / width);
            int y = (int)(point.Y * first.Height / height);
            foreach (var brightness in ListBrightness)
            {
                YCVImage image;
                if (imageViewModel.ChannelImages.TryGetValue(brightness.ChannelNumber, out image) && image.data != null
                    && x >= 0 && y >= 0 && x < image.Width && y < image.Height)
                {
                    brightness.BrightnessValue = image.data[x + y * image.Width];
                }
                else
                {
                    brightness.BrightnessValue = null;
                }
            }
            BrightnessChanged(this, EventArgs.Empty);
            int binning = Math.Max(1, first.Description?.BinningNumber ?? 1) * ReducedScale;
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg { PosX = x, PosY = y, BinningNumber = binning });
        }

        public void ImageMouseLeave()
        {
            foreach (var brightness in ListBrightness)
            {
                brightness.BrightnessValue = null;
            }
            BrightnessChanged(this, EventArgs.Empty);
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg { PosX = null, PosY = null });
        }

        public void CloseingViewerWindow()
        {
            ZstackViewerDataClear();
        }

        /// <summary>
        /// Merges every slice again, for channels shown or hidden.
        /// </summary>
        public void UpdateImageByChannel()
        {
            if (MeasurementSetting == null) return;
            foreach (var item in ZStackImageViewModels)
            {
                item.UpdateBmpSource(MeasurementSetting.ChannelList);
            }
        }

        public void Reset()
        {
            ZstackViewerDataClear();
            ClearTool();
        }

        public void ZstackViewerDataClear()
        {
            ZStackImageViewModels.Clear();
            CurrentMouseCursorZstackImageViewModel = null;
            DataClearProcess?.Invoke();
        }

        public void PreDataBaseImageUpdate()
        {
            foreach (var item in ZStackImageViewModels)
            {
                item.ChannelImages.Clear();
            }
        }

        /// <summary>
        /// The channel images of the slice zIndex (0 = first slice) read from the database.
        /// </summary>
        public void DataBaseImageUpdate(List<YCVImage> images, int zIndex)
        {
            if (images == null || zIndex < 0) return;
            var slice = GetSlice(zIndex);
            foreach (var image in images)
            {
                int channel = image.Description?.Channel is int number ? number : slice.ChannelImages.Count + 1;
                slice.ChannelImages[channel] = image;
            }
            if (MeasurementSetting != null)
            {
                slice.UpdateBmpSource(MeasurementSetting.ChannelList);
            }
        }

        public void PostDataBaseImageUpdate()
        {
            UpdateLayoutViewer?.Invoke();
        }

        /// <summary>
        /// An image came in live: the slice of the cursor's Z shows the merged channel images of
        /// the preview data.
        /// </summary>
        public void LiveImageUpdate(FootPrintCursor footPrintCursor)
        {
            if (footPrintCursor == null || MeasurementSetting == null) return;
            var slice = GetSlice(Math.Max(0, footPrintCursor.Z - 1));
            slice.UpdateBmpSource(MeasurementSetting.ChannelList);
        }

        public void UpdateTimeStamp(double seconds)
        {
            foreach (var item in TimeStampContainer)
            {
                item.Duration = seconds;
            }
        }

        private Dictionary<string, Action> ToolOperationDic => toolOperationDic ?? (toolOperationDic = new Dictionary<string, Action>
        {
            { "ScaleBar", AddScaleBar },
            { "TextBox", AddTextBlock },
            { "TimeStamp", AddTimeStamp },
            { "Clear", ClearTool },
        });

        /// <summary> parameter: "ScaleBar", "TextBox", "TimeStamp" or "Clear". </summary>
        public void ToolOperation(string parameter)
        {
            ToolOperationDic[parameter]();
        }

        public void AddScaleBar()
        {
            var first = ZStackImageViewModels.SelectMany(item => item.ChannelImages.Values).FirstOrDefault();
            var viewModel = new ScaleBarControlViewModel(ImagingProtocolProvider, first?.Width ?? 0, first?.Height ?? 0,
                OperationWindowICM.ViewerMode.Preview, 1d / ReducedScale);
            viewModel.Delete = item => ScaleBarContainer.Remove(item);
            ScaleBarContainer.Add(viewModel);
        }

        public void AddTextBlock()
        {
            var viewModel = new ViewerTextBoxViewModel();
            viewModel.Delete = item => TextBlockContainer.Remove(item);
            TextBlockContainer.Add(viewModel);
        }

        public void AddTimeStamp()
        {
            var viewModel = new TimeStampControlViewModel();
            viewModel.Delete = item => TimeStampContainer.Remove(item);
            TimeStampContainer.Add(viewModel);
        }

        public void ClearTool()
        {
            ScaleBarContainer.Clear();
            TextBlockContainer.Clear();
            TimeStampContainer.Clear();
        }

        private ZstackImageViewModel GetSlice(int zIndex)
        {
            while (ZStackImageViewModels.Count <= zIndex)
            {
                ZStackImageViewModels.Add(new ZstackImageViewModel { ZIndex = ZStackImageViewModels.Count });
            }
            return ZStackImageViewModels[zIndex];
        }
    }

    /// <summary>
    /// One Z slice of the Z-stack viewer: its channel images and their merged picture.
    /// </summary>
    public class ZstackImageViewModel : ViewModelBase
    {
        private System.Windows.Media.Imaging.BitmapSource bmpSource;

        /// <summary> 0 = first slice. </summary>
        public int ZIndex { get; set; }

        /// <summary> 1-based slice number as shown. </summary>
        public int ZNumber => ZIndex + 1;

        public Dictionary<int, YCVImage> ChannelImages { get; } = new Dictionary<int, YCVImage>();

        public System.Windows.Media.Imaging.BitmapSource BmpSource { get => bmpSource; set { bmpSource = value; RaisePropertyChanged(nameof(BmpSource)); } }

        public void UpdateBmpSource(IEnumerable<Channel> channels)
        {
            var merge = new ImageStackMerge();
            foreach (var item in ChannelImages)
            {
                merge.ChannelImageDic[item.Key] = item.Value;
            }
            BmpSource = merge.ChannelImageDic.Count == 0 ? null : merge.GetColorCompositImage(channels.ToList());
        }
    }

    /// <summary>
    /// Sets the top, centre or bottom of the Z range (SnapMode in the command parameter) to the Z
    /// of the slice last right-clicked.
    /// </summary>
    public class SetZrangeZStackViewerCommand : System.Windows.Input.ICommand
    {
        public ZstackViewerViewModel ZstackViewerViewModel { get; set; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return ZstackViewerViewModel?.ZRangeViewModel != null && ZstackViewerViewModel.CurrentMouseCursorZstackImageViewModel != null;
        }

        public void Execute(object parameter)
        {
            if (!CanExecute(parameter) || !(parameter is SnapMode)) return;
            var zRange = ZstackViewerViewModel.ZRangeViewModel;
            // Slices run from the bottom of the range upward, one step apart.
            var z_um = zRange.BottomAbs_um + zRange.StepHeight_um * ZstackViewerViewModel.CurrentMouseCursorZstackImageViewModel.ZIndex;
            switch ((SnapMode)parameter)
            {
                case SnapMode.Top:
                    zRange.SetTopAbs_um(z_um);
                    break;
                case SnapMode.Bottom:
                    zRange.SetBottomAbs_um(z_um);
                    break;
                default:
                    zRange.SetCenterAbs_um(z_um);
                    break;
            }
        }
    }
}
