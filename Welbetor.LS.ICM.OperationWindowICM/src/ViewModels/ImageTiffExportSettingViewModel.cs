/*
 * Exports the viewer's current images as TIFF files into a new timestamped "Tiff_" folder under
 * ReportFolder, each file named with PrefixFileName followed by its original name. In an analysis
 * mode with a Z series, MIP or sum cursors are rebuilt as projection images and saved with the
 * configured compression. All other entries are copied byte for byte from
 * RecordingItemsFolderName. Cancellation is checked before each entry.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows.Media.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.Model.Models.Function;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ImageTiffExportSettingViewModel : ViewModelBase
    {
        public void CopyTiff(CVMessageDialog msgDlg, ViewerMode ViewerMode, ImageCursor cursor, CancellationToken cancelToken, Measurement measurement)
        {
            var visibleChannelNumbers = Channels.Where(ch => ch.ViewSetting.IsVisible).Select(ch => ch.Number);
            // With no visible channel the export stops before any folder is created.
            if (visibleChannelNumbers.Count() == 0) return;

            string zipDir = Path.Combine(ReportFolder, "Tiff_" + DateTime.Now.ToString("yyyyMMddTHHmmss"));
            Directory.CreateDirectory(zipDir);

            foreach (var pair in this.CurrrentImageFromImageViewerFilePath)
            {
                var tiffFilePath = pair.Key;

                cancelToken.ThrowIfCancellationRequested();

                string fullPath = null;
                if (ViewerMode == ViewerMode.Preview && cursor.IsPreviewMode)
                {
                    // Either branch joins the dictionary key, a relative file name, to
                    // RecordingItemsFolderName.
                    fullPath = Path.Combine(RecordingItemsFolderName, tiffFilePath);
                }
                else
                {
                    fullPath = Path.Combine(RecordingItemsFolderName, tiffFilePath);
                }

                Convert(measurement, zipDir, pair, fullPath, TiffCompressOption);
            }
        }
        private void Convert(Measurement measurement, string tiffFolder, KeyValuePair<string, ImageCursor> filePathCursor, string fullPath, TiffCompressOption compressOption)
        {
            var fileName = Path.GetFileName(fullPath);
            // The prefix has already been cleaned of invalid characters by the PrefixFileName
            // setter. Copies overwrite an existing file of the same name.
            var zipPath = Path.Combine(tiffFolder, this.prefixFileName + fileName);

            var cursor = filePathCursor.Value;
            // The projection path is used only when the analysis mode is determined.
            var isE = MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != EAnalysisMode.Undetermined;
            int[] aryZ = measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;

            // A cursor with no MIP or sum flag set counts as false.
            bool mip = cursor.Mip.HasValue ? cursor.Mip.Value : false;
            bool sum = cursor.Sum.HasValue ? cursor.Sum.Value : false;

            // Only projection cursors in an analysis mode with a Z series are regenerated. When
            // this branch yields no image, nothing is written for the entry, because the copy
            // lives in the else branch.
            if (isE && aryZ != null && (mip || sum))
            {
                // Single throws unless exactly one channel matches the number parsed from the key.
                var channel = Channels.Single(c => c.Number == ImageUtility.GetChannelNumber(filePathCursor.Key));
                var channels = new List<Channel>() { channel };

                var multiBitmapImage = SelectedProjectionImageConverterCreator.Create(measurement, cursor, channel, false).Convert();
                YCVImage image = null;
                if (mip)
                {
                    // MIP takes precedence when both flags are set.
                    image = multiBitmapImage.MIPImage;
                }
                else if (sum)
                {
                    image = multiBitmapImage.SumImage;
                }

                if (image != null)
                {
                    // The image's description path is redirected to the export folder before it is
                    // saved.
                    image.Description.FileNameFullPath = zipPath;
                    ImageDatabase.SaveTiffImage(image, compressOption);
                    return;
                }
            }
            else if (File.Exists(fullPath))
            {
                // A missing source file is skipped without error.
                File.Copy(fullPath, zipPath, true);
            }
        }

        private char[] removeChars = System.IO.Path.GetInvalidFileNameChars();
        private string prefixFileName = "Sample_";
        public string PrefixFileName
        {
            get { return this.prefixFileName; }
            set
            {
                string val = value;
                foreach (char r in this.removeChars)
                {
                    val = val.Replace(r.ToString(), "");
                }
                this.prefixFileName = val;
                RaisePropertyChanged("PrefixFileName");
            }
        }

        private List<Channel> channels = new List<Channel>();
        public List<Channel> Channels
        {
            get { return this.channels; }
            set { this.channels = value; }
        }

        private string reportFolder = "";
        public string ReportFolder
        {
            get { return this.reportFolder; }
            set { this.reportFolder = value; }
        }

        private string recordingItemsFolderName = "";
        public string RecordingItemsFolderName
        {
            get { return this.recordingItemsFolderName; }
            set { this.recordingItemsFolderName = value; }
        }

        private Dictionary<string, ImageCursor> currrentImageFromImageViewerFilePath;
        public Dictionary<string, ImageCursor> CurrrentImageFromImageViewerFilePath
        {
            get { return this.currrentImageFromImageViewerFilePath; }
            set { this.currrentImageFromImageViewerFilePath = value; }
        }

        private Welbetor.LS.ICM.Models.ModelData.Schema.ImageCompressParameter imageCompressParameter;
        public Welbetor.LS.ICM.Models.ModelData.Schema.ImageCompressParameter ImageCompressParameter
        {
            get { return this.imageCompressParameter; }
            set { this.imageCompressParameter = value; }
        }

        private TiffCompressOption TiffCompressOption
        {
            get
            {
                // Without a compression parameter, TIFFs are saved uncompressed.
                if (ImageCompressParameter == null) return TiffCompressOption.None;
                return ImageCompressParameter.GetTiffCompressOption();
            }
        }
    }
}
