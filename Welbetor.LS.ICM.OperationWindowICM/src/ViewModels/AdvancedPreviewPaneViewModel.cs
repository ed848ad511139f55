/*
 * Coordinates four image viewer view models in a preview pane, creating each on first use with one
 * shared zoom object and only the first marked as master. InitIndexRanges reads the current well
 * column and row and the T, F and Z indices from MainViewModel.Current, pushes them to the
 * viewers, and then decides whether preview is enabled. The selected page layout sets how many
 * viewers load the original image for the selected detection setting's channel, and how many job
 * descriptors GetJobAnalysisOneFields yields. Processed results come back through
 * UpdateProcessedImage by 1-based job number, matched to viewers in the same fixed order.
 */
using Infragistics.Controls.Charts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Input;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.Models.ModelData.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public  class AdvancedPreviewPaneViewModel : PropertyChangingViewModelBase
    {
       
        private ObjectDetectSettingViewModel selectedObjectDetectSettingViewModel;
        private bool isPreviewEnabled;
        private int selectedPageIndex;
        private EPreviewPage previewPage;
        private AdvancedViewerViewModel advancedViewerViewmodel1;
        private AdvancedViewerViewModel advancedViewerViewmodel2;
        private AdvancedViewerViewModel advancedViewerViewmodel3;
        private AdvancedViewerViewModel advancedViewerViewmodel4;
        private MeasurementPrevirewData measurementPreviewData;
        /// <summary>
        /// Created with the pane, so every viewer built later receives this same instance unless
        /// SharingScalingInfo is replaced first.
        /// </summary>
        private ScalingInfo sharingScalingInfo = new ScalingInfo();
        private MeasurementViewModel measurementViewModel;

        /// <summary>
        /// Preview Page
        /// </summary>
        public AdvancedPreviewPaneViewModel()
        {
            
        }

        /// <summary>
        /// create primary setting image with measurement
        /// </summary>
        /// <param name="measurementSettingUpdated">use if calib param is changed</param>
        public void InitIndexRanges( bool measurementSettingUpdated)
        {
            
            // Every call returns the pane to the first tab page before the viewers are refreshed.
            this.SelectedPageIndex = 0;
            WellAnalysisSelecterViewModel wellAnalysisSelecterViewModel = MainViewModel.Current.WellAnalysisSelecterViewModel;
            int idxC = wellAnalysisSelecterViewModel.ViewerViewModel.CurrentCol;
            int idxR = wellAnalysisSelecterViewModel.ViewerViewModel.CurrentLow;

            var vmr = MainViewModel.Current.ViewerViewModel;

            foreach (var vm in this.AdvancedViewerViewModels)
            {
                // The non-short-circuit | evaluates both operands but gives the same result as ||.
                // With measurementSettingUpdated false, only viewer 1 gets new well labels and
                // T/F/Z positions and the other three keep theirs; with true, all four are reset
                // to the current well and indices.
                if (vm == this.AdvancedViewerViewModel1 | measurementSettingUpdated)
                {
                    vm.SetWellLabels(wellAnalysisSelecterViewModel.MeasurementSetting.Wells, true);
                    vm.SetIndexParams(idxC, idxR, vmr.T_Current, vmr.F_Current, vmr.Z_Current, vmr.T_Max, vmr.F_Max, vmr.Z_Max);
                }
                
            }
            // Runs for every viewer whatever the flag, so all four always share the current Z
            // index and Z maximum.
            foreach (var vm in this.AdvancedViewerViewModels)
            {
                vm.SetIndexZ(MainViewModel.Current.ViewerViewModel.Z_Current, MainViewModel.Current.ViewerViewModel.Z_Max);
            }

            ViewerMode viewerMode = MainViewModel.Current.ViewerViewModel.ViewerMode;
            MeasurementContextViewModel measurementContext = MainViewModel.Current.ViewerViewModel.MeasurementContextViewModel;
            // Enabled needs a measurement context, and then either a viewer mode other than
            // Preview or a recording status of Analysis. Example: mode Preview with status not
            // Analysis gives false. ShowOriginalImage then does nothing, and the command's
            // CanExecute returns false.
            bool rp = (measurementContext != null) && ((viewerMode != ViewerMode.Preview) || measurementContext.RecordingMode.Status == ERecordingMode.Analysis);
            this.IsPreviewEnabled = rp;
        }

        /// <summary>
        /// object detection setting view model
        /// </summary>
        public ObjectDetectSettingViewModel SelectedObjectDetectSettingViewModel
        {
            get
            {
                return this.selectedObjectDetectSettingViewModel;
            }
            set
            {
                // Only a different value is stored. A null value is stored but triggers no image
                // refresh and no change notification.
                if (this.selectedObjectDetectSettingViewModel != value)
                {
                    this.selectedObjectDetectSettingViewModel = value;
                    if (this.selectedObjectDetectSettingViewModel != null)
                    {
                        // The viewers are refreshed before the change notification is raised.
                        this.ShowOriginalImage(this.selectedObjectDetectSettingViewModel);
                        this.RaisePropertyChanged("SelectedObjectDetectSettingViewModel");
                    }
                }
            }
        }

        public bool IsPreviewEnabled
        {
            get
            {
                return this.isPreviewEnabled;
            }
            set
            {
                // Notification is raised on every assignment, even when the value is unchanged.
                this.isPreviewEnabled = value;
                
                this.RaisePropertyChanged("IsPreviewEnabled");
            }
        }

        public int SelectedPageIndex
        {
            get { return this.selectedPageIndex; }
            set { this.selectedPageIndex = value; this.RaisePropertyChanged("SelectedPageIndex");
            }
        }

        /// <summary>
        /// Write-only. A non-null tab item must carry an EPreviewPage in its Tag, or the cast
        /// throws; null is ignored and leaves the page as it was.
        /// </summary>
        public TabItem SelectedPageItem
        {
            set
            {
                if (value!=null)
                    PreviewPage = (EPreviewPage)value.Tag;
            }
        }

        public EPreviewPage PreviewPage
        {
            get { return this.previewPage; }
            set { this.previewPage = value; this.RaisePropertyChanged("PreviewPage"); }
        }
        

        public AdvancedViewerViewModel AdvancedViewerViewModel1
        {
            get
            {                
                // Created on first access as the master viewer. Its refresh callback reads
                // SelectedObjectDetectSettingViewModel at call time, so it always uses the current
                // selection rather than the one held when the viewer was created.
                return advancedViewerViewmodel1 ?? (advancedViewerViewmodel1 = new AdvancedViewerViewModel() { SharingScalingInfo = SharingScalingInfo, IsMaster=true ,ShowOriginalImage =()=> { ShowOriginalImage(this.SelectedObjectDetectSettingViewModel); } });
            }
        }
        
        public AdvancedViewerViewModel AdvancedViewerViewModel2
        {
            get
            {
                // Same construction as viewer 1 but not master; viewers 3 and 4 are built the same
                // way.
                return advancedViewerViewmodel2 ?? (advancedViewerViewmodel2 = new AdvancedViewerViewModel() { SharingScalingInfo = SharingScalingInfo, IsMaster = false, ShowOriginalImage = () => { ShowOriginalImage(this.SelectedObjectDetectSettingViewModel); } });
            }
        }


        public AdvancedViewerViewModel AdvancedViewerViewModel3
        {
            get
            {
                return advancedViewerViewmodel3 ?? (advancedViewerViewmodel3 = new AdvancedViewerViewModel() { SharingScalingInfo = SharingScalingInfo, IsMaster = false, ShowOriginalImage = () => { ShowOriginalImage(this.SelectedObjectDetectSettingViewModel); } });
            }
        }

        public AdvancedViewerViewModel AdvancedViewerViewModel4
        {
            get
            {
                return advancedViewerViewmodel4 ?? (advancedViewerViewmodel4 = new AdvancedViewerViewModel() { SharingScalingInfo = SharingScalingInfo, IsMaster = false, ShowOriginalImage = () => { ShowOriginalImage(this.SelectedObjectDetectSettingViewModel); } });
            }
        }

        /// <summary>
        /// Fixed order 1 to 4. Position plus one is the job number that GetJobAnalysisOneFields
        /// assigns and UpdateProcessedImage uses. Enumerating creates any viewer not yet built.
        /// </summary>
        public IEnumerable<AdvancedViewerViewModel> AdvancedViewerViewModels
        {
            get {
                yield return this.AdvancedViewerViewModel1;
                yield return this.AdvancedViewerViewModel2;
                yield return this.AdvancedViewerViewModel3;
                yield return this.AdvancedViewerViewModel4;
            }
        }

        public MeasurementPrevirewData MeasurementPreviewData
        {
            get { return measurementPreviewData; }
            set {
                    // The same data object, including null, is handed to all four viewers whatever
                    // page is shown.
                    measurementPreviewData = value;
                    this.AdvancedViewerViewModel1.MeasurementPreviewData = measurementPreviewData;
                    this.AdvancedViewerViewModel2.MeasurementPreviewData = measurementPreviewData;
                    this.AdvancedViewerViewModel3.MeasurementPreviewData = measurementPreviewData;
                    this.AdvancedViewerViewModel4.MeasurementPreviewData = measurementPreviewData;
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            // Plain storage with no change notification; nothing else in this class reads it.
            set { measurementViewModel = value; }
        }


        /// <summary>
        /// zoom common factor
        /// </summary>
        public ScalingInfo SharingScalingInfo
        {
            get
            {
                return sharingScalingInfo;
            }
            set
            {
                sharingScalingInfo = value;
            }
        }

        ICommand showOriginalImageCommand;
        public ICommand ShowOriginalImageCommand
        {
            get
            {
                // Built once. CanExecute ignores its argument and depends only on
                // IsPreviewEnabled.
                return showOriginalImageCommand ?? (showOriginalImageCommand = new RelayCommand<ObjectDetectSettingViewModel>(this.ShowOriginalImage, (ovm) => this.IsPreviewEnabled));
            }
        }

        /// <summary>
        /// Silent when preview is disabled. Otherwise the page decides which viewers load the
        /// channel image, and the rest are cleared. Example: Double loads viewers 1 and 2 and
        /// clears 3 and 4. BeforeAfter does the same here as Single. A page value outside these
        /// four cases changes nothing.
        /// </summary>
        public void ShowOriginalImage(ObjectDetectSettingViewModel ovm)
        {
            if (this.IsPreviewEnabled)
            {
                switch (this.PreviewPage)
                {
                    case EPreviewPage.Single:
                        this.AdvancedViewerViewModel1.UpdateOriginalImageByChannel(ovm.Channel);
                        this.AdvancedViewerViewModel2.ClearImages();
                        this.AdvancedViewerViewModel3.ClearImages();
                        this.AdvancedViewerViewModel4.ClearImages();
                        break;
                    case EPreviewPage.Double:
                        this.AdvancedViewerViewModel1.UpdateOriginalImageByChannel(ovm.Channel);
                        this.AdvancedViewerViewModel2.UpdateOriginalImageByChannel(ovm.Channel);
                        this.AdvancedViewerViewModel3.ClearImages();
                        this.AdvancedViewerViewModel4.ClearImages();
                        break;
                    case EPreviewPage.Quad:
                        this.AdvancedViewerViewModel1.UpdateOriginalImageByChannel(ovm.Channel);
                        this.AdvancedViewerViewModel2.UpdateOriginalImageByChannel(ovm.Channel);
                        this.AdvancedViewerViewModel3.UpdateOriginalImageByChannel(ovm.Channel);
                        this.AdvancedViewerViewModel4.UpdateOriginalImageByChannel(ovm.Channel);
                        break;
                    case EPreviewPage.BeforeAfter:
                        this.AdvancedViewerViewModel1.UpdateOriginalImageByChannel(ovm.Channel);
                        this.AdvancedViewerViewModel2.ClearImages();
                        this.AdvancedViewerViewModel3.ClearImages();
                        this.AdvancedViewerViewModel4.ClearImages();
                        break;
                }

            }
        }

        /// <summary>
        /// An iterator, so the viewer indices are read only when the caller enumerates, not when
        /// the method is called.
        /// </summary>
        public IEnumerable<JobAnalysisOneField> GetJobAnalysisOneFields(string objName)
        {
            // Job numbers are 1-based in viewer order. WellIndex is shifted to 1-based, so WIndex
            // 0 becomes WellIndex 1. T and field indices are passed through unchanged.
            Func<int, AdvancedViewerViewModel, JobAnalysisOneField> gen = (n, vm) => new JobAnalysisOneField() { JobNumber = n, objName = objName, TIndex = vm.TIndex, WellIndex = vm.WIndex + 1, WellNumber = vm.WellLabel.WellNumber, FieldIndex = vm.FIndex };
            switch (this.PreviewPage)
            {
                case EPreviewPage.Single:
                    yield return gen(1, this.AdvancedViewerViewModel1);
                    break;
                case EPreviewPage.Double:
                    yield return gen(1, this.AdvancedViewerViewModel1);
                    yield return gen(2, this.AdvancedViewerViewModel2);
                    break;
                case EPreviewPage.Quad:
                    yield return gen(1, this.AdvancedViewerViewModel1);
                    yield return gen(2, this.AdvancedViewerViewModel2);
                    yield return gen(3, this.AdvancedViewerViewModel3);
                    yield return gen(4, this.AdvancedViewerViewModel4);
                    break;
                case EPreviewPage.BeforeAfter:
                    yield return gen(1, this.AdvancedViewerViewModel1);
                    break;
                default:
                    // A page value outside the four layouts yields a single null entry rather than
                    // an empty sequence.
                    yield return null;
                    break;
            }
        }

        public void UpdateProcessedImage(int jobNo, MethodPreviewCallbackInfo inf)
        {
            // jobNo 1 maps to viewer 1 and jobNo 4 to viewer 4. Any other value throws
            // IndexOutOfRangeException. The array is rebuilt from the enumeration on each call.
            this.AdvancedViewerViewModels.ToArray()[jobNo - 1].UpdateProcessedImage(inf);
        }

        public void ClearImages()
        {
            // Clears all four viewers regardless of the current page.
            foreach (var vm in this.AdvancedViewerViewModels)
            {
                vm.ClearImages();
            }
        }

    }

}
