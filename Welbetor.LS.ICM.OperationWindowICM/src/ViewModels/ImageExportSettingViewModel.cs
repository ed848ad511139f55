/*
 * Binds the image and movie export options to the view by forwarding each property to the
 * ImageExportSetting in Source and raising a change notification on every write. Two lazily
 * created commands act on that state: one sets the time-point range to the full series and one
 * lets the user pick an output folder through a dialog. Selecting or clearing express mode also
 * clamps the Express value to the time-point count. Source must be assigned before any bound
 * property is read, and its setter raises nothing.
 */
using System;

using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Commands;
using System.Windows.Input;
using System.Windows.Forms;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ImageExportSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private ImageExportSetting source;

        public ImageExportSetting Source 
        {
            get => source;
            set => source = value;
        }

        private MeasurementContextViewModel measurementContextViewModel;

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get => measurementContextViewModel;
            set
            {
                measurementContextViewModel = value;
                RaisePropertyChanged(nameof(MeasurementContextViewModel));
            }
        }


        /// <summary>
        /// Surfaces Source.TimePointCount under another name; it is the upper bound used by the fit
        /// command and by the express clamp.
        /// </summary>
        public int TotalTimePointCount
        {
            get => Source.TimePointCount;
            set
            {
                Source.TimePointCount = value;
                RaisePropertyChanged(nameof(TotalTimePointCount));                                
            }
        }

        public int StartTimePoint
        {
            get => Source.StartTimePoint;
            set
            {
                Source.StartTimePoint = value;
                RaisePropertyChanged(nameof(StartTimePoint));                
            }
        }

        public int EndTimePoint
        {
            get => Source.EndTimePoint;
            set
            {
                Source.EndTimePoint = value;
                RaisePropertyChanged(nameof(EndTimePoint));
            }
        }

        private DelegateCommand fitTimepointRangeBeginToEnd;

        /// <summary>
        /// Created on first read and reused, and always executable. Executing it sets a range
        /// starting at 1 and ending at the total, e.g. with 50 time points start becomes 1 and end
        /// becomes 50.
        /// </summary>
        public ICommand FitTimepointRangeBeginToEnd
        {
            get
            {
                if (fitTimepointRangeBeginToEnd == null)
                {
                    fitTimepointRangeBeginToEnd = new DelegateCommand
                        (
                            () =>
                            {
                                this.StartTimePoint = 1;
                                this.EndTimePoint = this.TotalTimePointCount;
                            },
                            () => true
                        );
                }
                return fitTimepointRangeBeginToEnd;
            }
        }

        public bool IsExpressModeSelected
        {
            get => Source.IsExpressModeSelected;
            set
            {
                Source.IsExpressModeSelected = value;
                RaisePropertyChanged(nameof(IsExpressModeSelected));

                // Runs on every set, true or false: with Express at 120 and 100 time points,
                // Express becomes 100. The Express setter itself does not clamp.
                if (Express > TotalTimePointCount)
                {
                    Express = TotalTimePointCount;
                }
            }
        }

        public int Express
        {
            get => Source.Express;
            set
            {
                Source.Express = value;
                RaisePropertyChanged(nameof(Express));
            }
        }

        public decimal FrameRate_fps
        {
            get => Source.FrameRate_fps;
            set
            {
                Source.FrameRate_fps = value;
                RaisePropertyChanged(nameof(FrameRate_fps));
            }
        }

        public decimal Quality
        {
            get => Source.Quality;
            set
            {
                Source.Quality = value;
                RaisePropertyChanged(nameof(Quality));
            }
        }

        
        public bool IsOutputFolderMeasurementResult
        {
            get => Source.IsOutputFolderMeasurementResult;
            set
            {
                Source.IsOutputFolderMeasurementResult = value;
                RaisePropertyChanged(nameof(IsOutputFolderMeasurementResult));
            }
        }

        public bool IsOutputFolderSpecified
        {
            get => Source.IsOutputFolderSpecified;
            set
            {
                Source.IsOutputFolderSpecified = value;
                RaisePropertyChanged(nameof(IsOutputFolderSpecified));
            }
        }

        public string SpecifiedFolderPath
        {
            get => Source.SpecifiedFolderPath;
            set
            {
                Source.SpecifiedFolderPath = value;
                RaisePropertyChanged(nameof(SpecifiedFolderPath));
            }
        }

        private DelegateCommand specifyOutputFolderCommand;

        public ICommand SpecifyOutputFolderCommand
        {
            get
            {
                if (specifyOutputFolderCommand == null)
                {
                    // Built on first read with a can-execute check that always returns true.
                    specifyOutputFolderCommand = new DelegateCommand(SpecifyOutputFolder, () => true);
                }
                return specifyOutputFolderCommand;
            }
        }

        private void SpecifyOutputFolder()
        {
            // The dialog opens at the current SpecifiedFolderPath under the desktop root and lets
            // the user create a folder.
            var dialog = new FolderBrowserDialog()
            {
                Description = "Specify Output Folder",
                RootFolder = Environment.SpecialFolder.Desktop,
                SelectedPath = SpecifiedFolderPath,                
                ShowNewFolderButton = true
            };

            // The path changes only when the user confirms with OK, so cancelling keeps the old
            // value.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                SpecifiedFolderPath = dialog.SelectedPath;
            }
        }

        public ECaptureRange CaptureRange
        {
            get => Source.CaptureRange;
            set
            {
                Source.CaptureRange = value;
                RaisePropertyChanged(nameof(CaptureRange));
            }
        }

        public EImageSavingFormat ImageSavingFormat
        {
            get => Source.ImageSavingFormat;
            set
            {
                Source.ImageSavingFormat = value;
                RaisePropertyChanged(nameof(ImageSavingFormat));
            }
        }

        /// <summary>
        /// Maps to Source.FileFormat, so the bound name differs from the stored member.
        /// </summary>
        public MovieFileFormat MovieSavingFormat
        {
            get => Source.FileFormat;
            set
            {
                Source.FileFormat = value;
                RaisePropertyChanged(nameof(MovieSavingFormat));
            }
        }


        /// <summary>
        /// Kept in this view model only and never written to the ImageExportSetting in Source.
        /// </summary>
        private bool isAnalysisEnabled = false;

        public bool IsAnalysisEnabled
        {
            get => isAnalysisEnabled;
            set
            {
                isAnalysisEnabled = value;
                RaisePropertyChanged(nameof(IsAnalysisEnabled));
            }
        }

    }
}
