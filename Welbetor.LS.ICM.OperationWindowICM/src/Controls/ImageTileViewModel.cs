/*
 * Holds one image tile of a viewer: its grid indices, position and size in view units, the
 * per-channel images kept in an ImageStackMerge keyed by channel number, and the colour composite
 * exposed as BmpSource. Reloading is a two-step sequence: GetFilePath records the file of each
 * channel image now in the stack, then Redrew clears the stack, reloads those files shrunk by
 * ReducedScale, refreshes the pixel size and rebuilds the composite. Many setters raise
 * PropertyChanged for binding; the region, object-ID and chart-selection members carry overlay
 * state for the tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Model.Models;


namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class ImageTileViewModel : INotifyPropertyChanged
    {
        public ImageTileViewModel()
        {
            // The stack exists from construction, so GetFilePath and Redrew meet an empty stack
            // rather than null unless ImageStackMerge is replaced.
            imageStackMerge = new ImageStackMerge();
        }

        double meshThickness;
        public double MeshThickness
        {
            get { return meshThickness; }
            set
            {
                meshThickness = value;
                PropertyChanged(this, new PropertyChangedEventArgs("MeshThickness"));
            }
        }
        int index = 0;
        /// <summary>
        /// Plain property with no change notification, unlike IndexX and IndexY; the area viewer
        /// collects these values into its set of visible tiles.
        /// </summary>
        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        int indexX;
        public int IndexX
        {
            get { return indexX; }
            set
            {
                indexX = value;
                PropertyChanged(this, new PropertyChangedEventArgs("IndexX"));
            }
        }
        int indexY;
        public int IndexY
        {
            get { return indexY; }
            // Also announces IndexY_RowCaption, which is derived from it, so bound row labels
            // update with it.
            set
            {
                indexY = value;
                PropertyChanged(this, new PropertyChangedEventArgs("IndexY"));
                PropertyChanged(this, new PropertyChangedEventArgs("IndexY_RowCaption"));
            }
        }
        /// <summary>
        /// Row letters for a 1-based IndexY: 1 gives "A" and 26 gives "Z"; any value outside 1 to
        /// 26 makes the caption getter throw IndexOutOfRangeException.
        /// </summary>
        static string[] rowCaptions = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
        public string IndexY_RowCaption
        {
            get { return rowCaptions[indexY - 1]; }
        }

        double positionX = 0;
        public double PositionX
        {
            get { return positionX; }
            set
            {
                positionX = value;
                PropertyChanged(this, new PropertyChangedEventArgs("PositionX"));
            }
        }
        double positionY = 0;
        public double PositionY
        {
            get { return positionY; }
            set
            {
                positionY = value;
                PropertyChanged(this, new PropertyChangedEventArgs("PositionY"));
            }
        }

        /// <summary>
        /// Channel images keyed by channel number; the same dictionary feeds the file paths, the
        /// pixel size and the colour composite.
        /// </summary>
        ImageStackMerge imageStackMerge;
        public ImageStackMerge ImageStackMerge
        {
            get { return imageStackMerge; }
            set { imageStackMerge = value; }
        }

        List<Channel> channels;
        public List<Channel> Channels
        {
            get { return channels; }
            set { channels = value; }
        }


        BitmapSource bmpSource;
        public BitmapSource BmpSource
        {
            get { return bmpSource; }
            set
            {
                bmpSource = value;
                PropertyChanged(this, new PropertyChangedEventArgs("BmpSource"));
            }
        }

        double imageWidth;
        public double ImageWidth
        {
            get { return imageWidth; }
            set
            {
                imageWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
            }
        }
        double imageHeight;
        public double ImageHeight
        {
            get { return imageHeight; }
            set
            {
                imageHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        /// <summary>
        /// Pixel size of the loaded images, read from the first channel by GetPixelSize.
        /// </summary>
        public int WidthPixel { get; set; }

        public int HeightPixcel { get; set; }

        /// <summary>
        /// Pixel size multiplied back by ReducedScale, filled in by GetBeginPixelSize.
        /// </summary>
        public int WidthBeginPixel { get; set; }
        public int HeightBeginPixcel { get; set; }


        /// <summary>
        /// Shrink factor for reloading: Redrew loads each file at a scale of 1 / ReducedScale. The
        /// setter raises no notification.
        /// </summary>
        int reducedScale;
        public int ReducedScale
        {
            get { return reducedScale; }
            set
            {
                if (this.reducedScale != value)
                {
                    this.reducedScale = value;
                }
            }
        }

        /// <summary>
        /// W, T and T_Max store values without notification, so bindings on them do not refresh
        /// when they change.
        /// </summary>
        int w;
        public int W
        {
            get { return w; }
            set
            {
                w = value;
            }
        }
        int f;
        public int F
        {
            get { return f; }
            set
            {
                // Notifies only on an actual change, whereas F_Max and Z_Max notify on every set.
                if (f != value)
                {
                    f = value;
                    PropertyChanged(this, new PropertyChangedEventArgs("F"));
                }
            }
        }
        int f_Max;
        public int F_Max
        {
            get { return f_Max; }
            set
            {
                f_Max = value;
                PropertyChanged(this, new PropertyChangedEventArgs("F_Max"));
            }
        }
        int z;
        public int Z
        {
            get { return z; }
            set
            {
                if (z != value)
                {
                    z = value;
                    PropertyChanged(this, new PropertyChangedEventArgs("Z"));
                }
            }
        }
        int z_Max;
        public int Z_Max
        {
            get { return z_Max; }
            set
            {
                z_Max = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Z_Max"));
            }
        }
        int t;
        public int T
        {
            get { return t; }
            set
            {
                t = value;
            }
        }
        int t_Max;
        public int T_Max
        {
            get { return t_Max; }
            set
            {
                t_Max = value;
            }
        }


        double fontScale;
        public double FontScale
        {
            get { return fontScale; }
            set
            {
                fontScale = value;
                PropertyChanged(this, new PropertyChangedEventArgs("FontScale"));
            }
        }

        ZImageType viewZImageType;
        public ZImageType ViewZImageType
        {
            get { return viewZImageType; }
            set
            {
                viewZImageType = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ViewZImageType"));
            }
        }

        bool isLock;
        public bool IsLock
        {
            get { return isLock; }
            set
            {
                isLock = value;
                PropertyChanged(this, new PropertyChangedEventArgs("IsLock"));
            }
        }

        /// <summary>
        /// Full paths recorded by GetFilePath and replayed by Redrew; one loader instance serves
        /// every reload.
        /// </summary>
        List<String> filePaths = new List<string>();
        YCVImageLoader ycvImageLoader = new YCVImageLoader();
        /// <summary>
        /// Replaces the recorded paths with sourceFolder joined to each current channel image's
        /// relative file name. It must run while the stack still holds images, because Redrew
        /// clears the stack before loading. A null stack leaves the list empty, and an exception
        /// part-way is logged with the paths gathered so far kept.
        /// </summary>
        public void GetFilePath(string sourceFolder)
        {
            filePaths.Clear();
            if (this.imageStackMerge == null) return;
            try
            {
                foreach (YCVImage ycvImage in this.imageStackMerge.ChannelImageDic.Values)
                {
                    filePaths.Add(System.IO.Path.Combine(sourceFolder, ycvImage.Description.FileNameRelativePath));
                }
            }
            catch (Exception e)
            {
                Provider.Current.WriteLog(new HandledException
                {
                    InnerException = e,
                    Information = "WellPlateViewer.cs ありえない！ファイルパスがかかれていない",
                });
            }
        }

        /// <summary>
        /// Takes width and height from the first dictionary entry; an empty dictionary makes First
        /// throw InvalidOperationException.
        /// </summary>
        public void GetPixelSize()
        {
            this.WidthPixel = imageStackMerge.ChannelImageDic.First().Value.Width;
            this.HeightPixcel = imageStackMerge.ChannelImageDic.First().Value.Height;
        }
        /// <summary>
        /// Multiplies the stored pixel size by ReducedScale: ReducedScale 4 with WidthPixel 512 and
        /// HeightPixcel 384 gives 2048 by 1536. Call it after GetPixelSize, whose values it reads.
        /// </summary>
        public void GetBeginPixelSize()
        {
            this.WidthBeginPixel = ReducedScale * this.WidthPixel;
            this.HeightBeginPixcel = ReducedScale * this.HeightPixcel;
        }

        /// <summary>
        /// Leaves BmpSource unchanged when the stack holds no channel images; otherwise composites
        /// them with the display settings in Channels.
        /// </summary>
        public void UpdateBmpSource()
        {
            if (ImageStackMerge.ChannelImageDic.Count != 0)
            {
                this.BmpSource = ImageStackMerge.GetColorCompositImage(this.Channels);
            }
        }

        /// <summary>
        /// For each channel set to automatic contrast that has an image in this tile, copies that
        /// image's recorded minimum and maximum intensity into the channel's contrast range, then
        /// rebuilds the composite. Channels without an image keep their range. Channels must not be
        /// null, since the loop reads it directly.
        /// </summary>
        public void UpdateBmpSourceAutoContrastByWell()
        {
            foreach (var r in this.Channels)
            {
                if (r.ViewSetting.IsAuto)
                {
                    if (this.imageStackMerge.ChannelImageDic.ContainsKey(r.Number))
                    {
                        r.ViewSetting.MinContrast = this.imageStackMerge.ChannelImageDic[r.Number].Description.MinIntensity;
                        r.ViewSetting.MaxContrast = this.imageStackMerge.ChannelImageDic[r.Number].Description.MaxIntensity;
                    }
                }
            }
            this.UpdateBmpSource();
        }

        /// <summary>
        /// Does nothing until GetFilePath has recorded paths. Otherwise empties the stack and loads
        /// every file scaled by 1 / reducedScale with average binning, so ReducedScale 4 passes
        /// 0.25; it then refreshes the pixel size and the composite.
        /// </summary>
        public void Redrew()
        {
            if (filePaths.Count == 0)
            {
                return;
            }
            ImageStackMerge.Clear();
            try
            {
                foreach (var r in filePaths)
                {
                    YCVImage img = this.ycvImageLoader.LoadFromTiffFileScaled(r, 1.0 / (double)this.reducedScale, null, YCVImageLoader.BinningMethod.Average);
                    // Keyed by the channel number in each image's description; two files with the
                    // same channel number make Add throw, which lands in the catch below with the
                    // stack partly filled and the composite not rebuilt.
                    this.ImageStackMerge.ChannelImageDic.Add(img.Description.ChannelNumber, img);
                }
                this.GetPixelSize();
                this.UpdateBmpSource();
            }
            catch (Exception e)
            {
                Provider.Current.WriteLog(new HandledException
                {
                    InnerException = e,
                    Information = "WellPlateViewer.cs ありえないファイルパスが読み込まれた！ "
                });
            };
        }
        /// <summary>
        /// Starts with an empty handler so the setters can raise the event without a null check
        /// even when nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        RegionAdjustViewModel regionAdjustViewModel;
        public RegionAdjustViewModel RegionAdjustViewModel
        {
            get { return regionAdjustViewModel; }
            set { regionAdjustViewModel = value; }
        }
        RegionsViewModel regions;
        public RegionsViewModel Regions
        {
            get { return regions; }
            set
            {
                regions = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Regions"));
            }
        }
        int regionWidth;
        public int RegionWidth
        {
            get { return regionWidth; }
            set
            {
                regionWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionWidth"));
            }
        }
        int regionHeight;
        public int RegionHeight
        {
            get { return regionHeight; }
            set
            {
                regionHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionHeight"));
            }
        }
        double regionScaleWidth;
        public double RegionScaleWidth
        {
            get { return regionScaleWidth; }
            set
            {
                regionScaleWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleWidth"));
            }
        }
        double regionScaleHeight;
        public double RegionScaleHeight
        {
            get { return regionScaleHeight; }
            set
            {
                regionScaleHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleHeight"));
            }
        }

        bool showObjectID = false;
        public bool ShowObjectID
        {
            get { return showObjectID; }
            set
            {
                showObjectID = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ShowObjectID"));
            }
        }
        bool showHighlightObjectID = false;
        public bool ShowHighlightObjectID
        {
            get { return showHighlightObjectID; }
            set
            {
                showHighlightObjectID = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ShowHighlightObjectID"));
            }
        }

        int maxShowCount = 100;
        public int MaxShowCount
        {
            get { return this.maxShowCount; }
            set { this.maxShowCount = value; PropertyChanged(this, new PropertyChangedEventArgs("MaxShowCount")); }
        }
        string objectName;
        public string ObjectName { get { return this.objectName; } set { this.objectName = value; } }
        /// <summary>
        /// ObjectIDFromChart and ObjectDatas exclude each other: setting either one clears the
        /// other, so at most one selection source is non-null after any set. Neither raises
        /// PropertyChanged.
        /// </summary>
        long? objectIDFromChart;
        public long? ObjectIDFromChart
        {
            get { return objectIDFromChart; }
            set
            {
                this.objectIDFromChart = value;
                this.objectDatas = null;
            }
        }
        List<ObjectData> objectDatas = null;
        public List<ObjectData> ObjectDatas
        {
            get { return objectDatas; }
            set
            {
                this.objectDatas = value;
                this.objectIDFromChart = null;
            }
        }


    }
}
