/*
 * Holds the state of one image tile for data binding. That state covers grid position with a
 * letter row caption, layout position and size, frame, Z and time counters, and region overlay
 * settings. It also holds a per-channel image stack that is merged into BmpSource. Most setters
 * raise PropertyChanged, but index, counter and selection properties such as Index, W, T and
 * ObjectDatas do not. Reloading is a two-step sequence: GetFilePath records the files named by the
 * current stack's channel descriptions. Redrew then empties the stack, reloads each file scaled by
 * 1/ReducedScale, records the loaded size and recomposites BmpSource from Channels.
 * ObjectIDFromChart and ObjectDatas exclude each other: setting one clears the other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class ImageTileViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Row letters for IndexY_RowCaption: IndexY 1 maps to A and IndexY 26 maps to Z.
        /// </summary>
        private static string[] rowCaptions = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
        /// <summary>
        /// Loader used by Redrew; filePaths holds the paths collected by GetFilePath and outlives
        /// the clearing of the stack.
        /// </summary>
        private YCVImageLoader ycvImageLoader = new YCVImageLoader();
        private List<string> filePaths = new List<string>();
        private int maxShowCount = 100;
        /// <summary>
        /// Starts with an empty handler, so raising PropertyChanged needs no null check when
        /// nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        public ImageTileViewModel()
        {
            // The stack exists from construction, so UpdateBmpSource and the pixel-size methods
            // can reach ChannelImageDic unless ImageStackMerge is later set to null.
            this.imageStackMerge = new ImageStackMerge();
        }

        private double meshThickness;

        public double MeshThickness
        {
            get { return this.meshThickness; }
            set
            {
                this.meshThickness = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.MeshThickness)));
            }
        }

        #region // プロパティ

        private int index;

        /// <summary>
        /// Plain identifier with no change notification; AreaViewerControl adds it to ShowIndexes
        /// for tiles in view.
        /// </summary>
        public int Index
        {
            get { return this.index; }
            set { this.index = value; }
        }

        /// <summary>
        /// IndexY is one-based: IndexY 3 reads rowCaptions[2], giving C. Values outside 1 to 26
        /// throw IndexOutOfRangeException.
        /// </summary>
        public string IndexY_RowCaption
        {
            get
            {
                return rowCaptions[this.indexY - 1];
            }
        }

        private int indexX;

        public int IndexX
        {
            get { return this.indexX; }
            set
            {
                this.indexX = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.IndexX)));
            }
        }

        private int indexY;

        public int IndexY
        {
            get { return this.indexY; }
            set
            {
                this.indexY = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.IndexY)));
                // The caption is derived from IndexY, so its change is announced together with
                // IndexY.
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.IndexY_RowCaption)));
            }
        }

        private double positionX;

        public double PositionX
        {
            get { return this.positionX; }
            set
            {
                this.positionX = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.PositionX)));
            }
        }

        private double positionY;

        public double PositionY
        {
            get { return this.positionY; }
            set
            {
                this.positionY = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.PositionY)));
            }
        }

        private ImageStackMerge imageStackMerge;

        public ImageStackMerge ImageStackMerge
        {
            get
            {
                return this.imageStackMerge;
            }
            set
            {
                this.imageStackMerge = value;
            }
        }

        /// <summary>
        /// Channel list with view settings; GetColorCompositImage reads it, and
        /// UpdateBmpSourceAutoContrastByWell writes its contrast limits.
        /// </summary>
        private List<Channel> channels;

        public List<Channel> Channels
        {
            get
            {
                return this.channels;
            }
            set
            {
                this.channels = value;
            }
        }

        private BitmapSource bmpSource;

        /// <summary>
        /// Bound image, replaced by UpdateBmpSource with the composite of the channel images under
        /// the Channels view settings.
        /// </summary>
        public BitmapSource BmpSource
        {
            get
            {
                return this.bmpSource;
            }
            set
            {
                this.bmpSource = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.BmpSource)));
            }
        }

        private double imageWidth;

        public double ImageWidth
        {
            get { return this.imageWidth; }
            set
            {
                this.imageWidth = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ImageWidth)));
            }
        }

        private double imageHeight;
        public double ImageHeight
        {
            get { return this.imageHeight; }
            set
            {
                this.imageHeight = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ImageHeight)));
            }
        }

        #region // 1/1スケールのオリジナルのピクセル数

        /// <summary>
        /// GetPixelSize fills these from the first channel image in the stack, which after Redrew
        /// is the image loaded at 1/ReducedScale.
        /// </summary>
        public int WidthPixel { get; set; }
        public int HeightPixcel { get; set; }

        /// <summary>
        /// Set by GetBeginPixelSize as ReducedScale times the loaded size.
        /// </summary>
        public int WidthBeginPixel { get; set; }
        public int HeightBeginPixcel { get; set; }

        #endregion

        private int reducedScale;

        /// <summary>
        /// Redrew loads at 1/ReducedScale, so a value of 4 gives a quarter-size image; set it
        /// before calling Redrew or GetBeginPixelSize.
        /// </summary>
        public int ReducedScale
        {
            get { return this.reducedScale; }
            set
            {
                if (this.reducedScale != value)
                {
                    this.reducedScale = value;
                }
            }
        }

        private int w;

        public int W
        {
            get { return this.w; }
            set
            {
                this.w = value;
            }
        }

        private int f;

        public int F
        {
            get { return this.f; }
            set
            {
                // F and Z notify only on an actual change, while W, T and T_Max never notify.
                if (this.f != value)
                {
                    this.f = value;
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.F)));
                }
            }
        }

        private int f_Max;

        public int F_Max
        {
            get { return this.f_Max; }
            set
            {
                this.f_Max = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.F_Max)));
            }
        }

        private int z;

        public int Z
        {
            get { return this.z; }
            set
            {
                if (this.z != value)
                {
                    this.z = value;
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Z)));
                }
            }
        }

        private int z_Max;

        public int Z_Max
        {
            get { return this.z_Max; }
            set
            {
                this.z_Max = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Z_Max)));
            }
        }

        private int t;

        public int T
        {
            get { return this.t; }
            set
            {
                this.t = value;
            }
        }

        private int t_Max;

        public int T_Max
        {
            get { return this.t_Max; }
            set
            {
                this.t_Max = value;
            }
        }

        private double fontScale;

        public double FontScale
        {
            get { return this.fontScale; }
            set
            {
                this.fontScale = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.FontScale)));
            }
        }

        private ZImageType viewZImageType;
        public ZImageType ViewZImageType
        {
            get { return this.viewZImageType; }
            set
            {
                this.viewZImageType = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ViewZImageType"));
            }
        }

        private bool isLock;
        public bool IsLock
        {
            get { return this.isLock; }
            set
            {
                this.isLock = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.IsLock)));
            }
        }
        #endregion

        /// <summary>
        /// Clears the list first, so a null stack leaves it empty and Redrew then does nothing.
        /// Each path joins sourceFolder with the channel description's relative file name.
        /// </summary>
        public void GetFilePath(string sourceFolder)
        {
            this.filePaths.Clear();
            if (this.imageStackMerge == null)
            {
                return;
            }

            try
            {
                foreach (var ycvImage in this.imageStackMerge.ChannelImageDic.Values)
                {
                    this.filePaths.Add(Path.Combine(sourceFolder, ycvImage.Description.FileNameRelativePath));
                }
            }
            catch (Exception ex)
            {
                // An exception while reading descriptions is logged, not rethrown, and the paths
                // gathered before it are kept.
                Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "WellPlateViewer.cs ありえない！ファイルパスがかかれていない" });
            }
        }

        /// <summary>
        /// Reads only the first channel image, whose size stands for every channel; an empty
        /// dictionary makes First throw.
        /// </summary>
        public void GetPixelSize()
        {
            this.WidthPixel = this.imageStackMerge.ChannelImageDic.First().Value.Width;
            this.HeightPixcel = this.imageStackMerge.ChannelImageDic.First().Value.Height;
        }

        public void GetBeginPixelSize()
        {
            // Multiplies by ReducedScale: a 512-pixel-wide loaded image at ReducedScale 4 gives
            // 2048. GetPixelSize has to run first.
            this.WidthBeginPixel = this.ReducedScale * this.WidthPixel;
            this.HeightBeginPixcel = this.ReducedScale * this.HeightPixcel;
        }

        public void UpdateBmpSource()
        {
            // With no channel images, the previous BmpSource is left in place.
            if (this.ImageStackMerge.ChannelImageDic.Count != 0)
            {
                this.BmpSource = this.ImageStackMerge.GetColorCompositImage(this.Channels);
            }
        }

        /// <summary>
        /// For channels marked auto that have an image in the stack, copies that image's minimum
        /// and maximum intensity into the contrast range before recompositing. Other channels keep
        /// their settings, and Channels must not be null.
        /// </summary>
        public void UpdateBmpSourceAutoContrastByWell()
        {
            foreach (var item in this.Channels)
            {
                if (item.ViewSetting.IsAuto == true && imageStackMerge.ChannelImageDic.ContainsKey(item.Number) == true)
                {
                    item.ViewSetting.MinContrast = imageStackMerge.ChannelImageDic[item.Number].Description.MinIntensity;
                    item.ViewSetting.MaxContrast = imageStackMerge.ChannelImageDic[item.Number].Description.MaxIntensity;
                }
            }
            this.UpdateBmpSource();
        }

        public void Redrew()
        {
            // Needs GetFilePath to have run before the stack is cleared, because the paths come
            // from the stack's own descriptions.
            if (this.filePaths.Count == 0)
            {
                return;
            }

            // Clearing before the loop means a failure part way through leaves only the images
            // loaded so far, while BmpSource keeps the previous composite.
            this.ImageStackMerge.Clear();
            try
            {
                foreach (var filePath in this.filePaths)
                {
                    // Scale factor 1/reducedScale with area binning: ReducedScale 2 loads each
                    // file at half width and half height.
                    YCVImage image = this.ycvImageLoader.LoadFromTiffFileScaled(filePath, 1d / this.reducedScale, null, YCVImageLoader.BinningMethod.AreaBinning);
                    // Keyed by channel number; two files with the same channel number make Add
                    // throw, and the catch below logs it.
                    this.ImageStackMerge.ChannelImageDic.Add(image.Description.ChannelNumber, image);
                }

                // Pixel size and composite are refreshed only after every file has loaded.
                this.GetPixelSize();
                this.UpdateBmpSource();
            }
            catch (Exception ex)
            {
                // Load failures are logged rather than rethrown, so the caller continues without
                // knowing the reload stopped.
                Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "WellPlateViewer.cs ありえないファイルパスが読み込まれた！ " });
            }
        }

        public RegionAdjustViewModel RegionAdjustViewModel { get; set; }

        private RegionsViewModel regions;

        public RegionsViewModel Regions
        {
            get { return this.regions; }
            set
            {
                this.regions = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Regions)));
            }
        }

        private int regionWidth;

        public int RegionWidth
        {
            get { return this.regionWidth; }
            set
            {
                this.regionWidth = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.RegionWidth)));
            }
        }

        private int regionHeight;

        public int RegionHeight
        {
            get { return this.regionHeight; }
            set
            {
                this.regionHeight = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.RegionHeight)));
            }
        }

        private double regionScaleWidth;

        public double RegionScaleWidth
        {
            get { return this.regionScaleWidth; }
            set
            {
                this.regionScaleWidth = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.RegionScaleWidth)));
            }
        }

        private double regionScaleHeight;

        public double RegionScaleHeight
        {
            get { return this.regionScaleHeight; }
            set
            {
                this.regionScaleHeight = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.RegionScaleHeight)));
            }
        }

        private bool showObjectID;

        public bool ShowObjectID
        {
            get { return this.showObjectID; }
            set
            {
                this.showObjectID = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ShowObjectID)));
            }
        }

        private bool showHighlightObjectID;

        public bool ShowHighlightObjectID
        {
            get { return this.showHighlightObjectID; }
            set
            {
                this.showHighlightObjectID = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ShowHighlightObjectID)));
            }
        }

        public int MaxShowCount
        {
            get { return this.maxShowCount; }
            set
            {
                this.maxShowCount = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.MaxShowCount)));
            }
        }

        private string objectName;

        public string ObjectName
        {
            get { return this.objectName; }
            set
            {
                this.objectName = value;
            }
        }

        private long? objectIDFromChart;

        /// <summary>
        /// Setting an ID from the chart drops any object list, and setting a list drops the ID, so
        /// at most one selection source is held at a time.
        /// </summary>
        public long? ObjectIDFromChart
        {
            get { return this.objectIDFromChart; }
            set
            {
                this.objectIDFromChart = value;
                this.objectDatas = null;
            }
        }

        private List<ObjectData> objectDatas;

        public List<ObjectData> ObjectDatas
        {
            get { return this.objectDatas; }
            set
            {
                this.objectDatas = value;
                this.objectIDFromChart = null;
            }
        }
    }
}
