/*
 * Backs one well's thumbnail image. It keeps a full image stack and a cropped scaled stack, and
 * composes each into a bitmap through the shared channel list. Zoom values are clamped to 1..10
 * and switch the scroll bars between Hidden and Auto. Field indices F and Z report real changes to
 * a callback passed in by the owner. Region overlays come from a caller's factory and are filtered
 * by chart or object-data selections. GetFilePath must fill the path list before Redrew or
 * UpdateScaledBmpSource can reload anything, and AreaInWell must be set before F or AreaIndex is
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.IO;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class ThumbnailImageViewModel : ViewModelBase
    {
        /// <summary>
        /// Owner callback that receives this instance when F or Z changes through their setters or
        /// when SetIndexCommand runs. It is invoked without a null check.
        /// </summary>
        private Action<ThumbnailImageViewModel> DataBaseAccessLocalIndexChange;

        public ThumbnailImageViewModel(Action<ThumbnailImageViewModel> act)
        {
            // Both stacks start empty here, so Clear, UpdateBmpSource and the dictionary reads
            // never meet a null stack unless a caller replaces one.
            imageStackMerge = new ImageStackMerge();
            ImageStackMergeScaled = new ImageStackMerge();
            DataBaseAccessLocalIndexChange = act;
        }
        private int row;

        public int Row
        {
            get { return row; }
            set
            {
                row = value;
                RaisePropertyChanged("Row");
            }
        }

        private int col;

        public int Col
        {
            get { return col; }
            set
            {
                col = value;
                RaisePropertyChanged("Col");
            }
        }


        private int index;

        public int Index
        {
            get { return index; }
            set
            {
                index = value;
                RaisePropertyChanged("Index");
            }
        }

        private int indexX;

        public int IndexX
        {
            get { return indexX; }
            set
            {
                indexX = value;
                RaisePropertyChanged("IndexX");
            }
        }

        private int indexY;

        public int IndexY
        {
            get { return indexY; }
            set
            {
                indexY = value;
                RaisePropertyChanged("IndexY");
            }
        }

        private double imageWidth;

        public double ImageWidth
        {
            get { return imageWidth; }
            set
            {
                imageWidth = value;
                RaisePropertyChanged("ImageWidth");
            }
        }

        private double imageHeight;

        public double ImageHeight
        {
            get { return imageHeight; }
            set
            {
                imageHeight = value;
                RaisePropertyChanged("ImageHeight");
            }
        }

        private double positionX;

        public double PositionX
        {
            get { return positionX; }
            set
            {
                positionX = value;
                RaisePropertyChanged("PositionX");
            }
        }

        private double positionY;

        public double PositionY
        {
            get { return positionY; }
            set
            {
                positionY = value;
                RaisePropertyChanged("PositionY");
            }
        }
        private double imageScaledWidth;

        /// <summary>
        /// scaledImageのWidthプロパティ幅
        /// </summary>
        public double ImageScaledWidth
        {
            get { return imageScaledWidth; }
            set
            {
                imageScaledWidth = value;
                RaisePropertyChanged("ImageScaledWidth");
            }
        }

        private double imageScaledHeight;

        /// <summary>
        /// scaledImageのHeightプロパティ幅
        /// </summary>
        public double ImageScaledHeight
        {
            get { return imageScaledHeight; }
            set
            {
                imageScaledHeight = value;
                RaisePropertyChanged("ImageScaledHeight");
            }
        }

        private double positionScaledX;

        /// <summary>
        /// scaledImageのwell全体の中での位置
        /// </summary>
        public double PositionScaledX
        {
            get { return positionScaledX; }
            set
            {
                positionScaledX = value;
                RaisePropertyChanged("PositionScaledX");
            }
        }

        private double positionScaledY;

        /// <summary>
        /// scaledImageのwell全体の中での位置
        /// </summary>
        public double PositionScaledY
        {
            get { return positionScaledY; }
            set
            {
                positionScaledY = value;
                RaisePropertyChanged("PositionScaledY");
            }
        }

        /// <summary>
        /// "シフト+ホイール"で設定する値で１から始まる
        /// </summary>
        private double scaleX = 1;

        public double ScaleX
        {
            get { return scaleX; }
            set
            {
                // The bar is first set to Auto and switched to Hidden only when the value is
                // clamped to 1. For example, 0.5 becomes 1 with a hidden bar, 3 stays 3 with an
                // Auto bar, and 15 becomes 10 with an Auto bar.
                ScrollBarVisibilityX = System.Windows.Controls.ScrollBarVisibility.Auto;
                scaleX = value;
                if (scaleX <= 1)
                {
                    scaleX = 1;
                    ScrollBarVisibilityX = System.Windows.Controls.ScrollBarVisibility.Hidden;
                }
                else if (scaleX > 10)
                {
                    scaleX = 10;
                }
                RaisePropertyChanged("ScaleX");
            }
        }

        /// <summary>
        /// "シフト+ホイール"で設定する値で１から始まる
        /// </summary>
        private double scaleY = 1;

        public double ScaleY
        {
            get { return scaleY; }
            set
            {
                // Same clamp and bar rule as ScaleX, applied to the vertical axis.
                ScrollBarVisibilityY = System.Windows.Controls.ScrollBarVisibility.Auto;
                scaleY = value;
                if (scaleY <= 1)
                {
                    scaleY = 1;
                    ScrollBarVisibilityY = System.Windows.Controls.ScrollBarVisibility.Hidden;
                }
                else if (scaleY > 10)
                {
                    scaleY = 10;
                }
                RaisePropertyChanged("ScaleY");
            }
        }

        /// <summary>
        /// ScrollViewerのScrollBarVisibility.Auto/Hidden切替
        /// </summary>
        private ScrollBarVisibility scrollBarVisibilityX = ScrollBarVisibility.Auto;

        public ScrollBarVisibility ScrollBarVisibilityX
        {
            get { return scrollBarVisibilityX; }
            set
            {
                scrollBarVisibilityX = value;
                RaisePropertyChanged("ScrollBarVisibilityX");
            }
        }

        /// <summary>
        /// ScrollViewerのScrollBarVisibility.Auto/Hidden切替
        /// </summary>
        private ScrollBarVisibility scrollBarVisibilityY = ScrollBarVisibility.Auto;

        public ScrollBarVisibility ScrollBarVisibilityY
        {
            get { return scrollBarVisibilityY; }
            set
            {
                scrollBarVisibilityY = value;
                RaisePropertyChanged("ScrollBarVisibilityY");
            }
        }

        /// <summary>
        /// ScaleスライダーとImageInfo表示を切り替えようのVisibility
        /// </summary>
        private Visibility buttonVisibility = Visibility.Collapsed;

        public Visibility ButtonVisibility
        {
            get { return buttonVisibility; }
            set
            {
                buttonVisibility = value;
                RaisePropertyChanged("ButtonVisibility");
            }
        }

        /// <summary>
        /// 領域情報オブジェクト
        /// </summary>
        private RegionAdjustViewModel regionAdjustViewModel;

        /// <summary>
        /// This setter raises no PropertyChanged. A non-null value copies its ShowObjectID and
        /// MaxShowCount into this model through UpdateRegionDetail, while null is stored silently.
        /// </summary>
        public RegionAdjustViewModel RegionAdjustViewModel
        {
            get { return regionAdjustViewModel; }
            set
            {
                regionAdjustViewModel = value;
                if (regionAdjustViewModel != null)
                {
                    UpdateRegionDetail();
                }
            }
        }

        private RegionsViewModel regions;

        public RegionsViewModel Regions
        {
            get { return regions; }
            set
            {
                regions = value;
                RaisePropertyChanged("Regions");
            }
        }

        /// <summary>
        /// A starting size of 20 keeps RegionScaleWidth and RegionScaleHeight finite if
        /// UpdateRegionScaleWidth runs before UpdateRegion supplies real region sizes.
        /// </summary>
        private int regionWidth = 20;

        public int RegionWidth
        {
            get { return regionWidth; }
            set
            {
                regionWidth = value;
                RaisePropertyChanged("RegionWidth");
            }
        }

        private int regionHeight = 20;

        public int RegionHeight
        {
            get { return regionHeight; }
            set
            {
                regionHeight = value;
                RaisePropertyChanged("RegionHeight");
            }
        }

        private double regionScaleWidth;

        /// <summary>
        /// Ratio of the displayed image width to the region grid width. For example, ImageWidth 400
        /// with RegionWidth 20 gives 20.
        /// </summary>
        public double RegionScaleWidth
        {
            get { return regionScaleWidth; }
            set
            {
                regionScaleWidth = value;
                RaisePropertyChanged("RegionScaleWidth");
            }
        }

        private double regionScaleHeight;

        public double RegionScaleHeight
        {
            get { return regionScaleHeight; }
            set
            {
                regionScaleHeight = value;
                RaisePropertyChanged("RegionScaleHeight");
            }
        }

        private Boolean showObjectID;

        public Boolean ShowObjectID
        {
            get { return showObjectID; }
            set
            {
                showObjectID = value;
                RaisePropertyChanged("ShowObjectID");
            }
        }

        private Boolean showHighlightObjectID;

        public Boolean ShowHighlightObjectID
        {
            get { return showHighlightObjectID; }
            set
            {
                showHighlightObjectID = value;
                RaisePropertyChanged("ShowHighlightObjectID");
            }
        }

        private int maxShowCount = 100;

        public Int32 MaxShowCount
        {
            get { return maxShowCount; }
            set
            {
                maxShowCount = value;
                RaisePropertyChanged("MaxShowCount");
            }
        }

        /// <summary>
        /// チャネルス画像ライスト表示設定
        /// </summary>
        private ImageStackMerge imageStackMergeScaled;

        /// <summary>
        /// This setter raises no notification; views bind to BmpSourceScaled, which
        /// UpdateBmpScaledSource or UpdateScaledBmpSource rebuild from this stack.
        /// </summary>
        public ImageStackMerge ImageStackMergeScaled
        {
            get { return imageStackMergeScaled; }
            set
            {
                imageStackMergeScaled = value;
            }
        }
        private ImageStackMerge imageStackMerge;

        /// <summary>
        /// Holds the reduced images loaded by Redrew, keyed by channel number. GetFilePath,
        /// GetPixelSize and the auto-contrast step all read it.
        /// </summary>
        public ImageStackMerge ImageStackMerge
        {
            get { return imageStackMerge; }
            set
            {
                imageStackMerge = value;
            }
        }

        /// <summary>
        /// チャネル情報リスト(WellView共通設定)
        /// </summary>
        private List<Channel> channels;

        /// <summary>
        /// Must be assigned before any compositing call or UpdateBmpSourceAutoContrastByWell,
        /// because the latter iterates it directly.
        /// </summary>
        public List<Channel> Channels
        {
            get { return channels; }
            set
            {
                channels = value;
            }
        }
        private BitmapSource bmpSource;

        /// <summary>
        /// Composite of ImageStackMerge; it is set to null by Clear and rebuilt only when the stack
        /// holds at least one channel.
        /// </summary>
        public BitmapSource BmpSource
        {
            get { return bmpSource; }
            set
            {
                bmpSource = value;
                RaisePropertyChanged("BmpSource");
            }
        }

        private BitmapSource bmpSourceScaled;

        public BitmapSource BmpSourceScaled
        {
            get { return bmpSourceScaled; }
            set
            {
                bmpSourceScaled = value;
                RaisePropertyChanged("BmpSourceScaled");
            }
        }

        /// <summary>
        /// ScrollViewer内でマウスのMouseDownに対する反応を制御
        /// </summary>
        public bool scroolViewMouseDown;

        /// <summary>
        /// 拡大表示中,ホイールの移動
        /// </summary>

        public bool isWheelChanged;

        public bool isRegionMove;

        /// <summary>
        /// These are plain public fields rather than properties, so writing them notifies no
        /// binding.
        /// </summary>
        public System.Windows.Point DragStartPos;
        public System.Windows.Point DragStartScrollPos;
        public double beforeExtexntWidth;
        public double beforeExtexntHeight;

        public double beforeScrollableWidth;
        public double beforeScrollableHeight;
        public double beforeHolizontalOffset;
        public double beforeVerticalOffset;

        public RegionViewModel currentRegionViewModel;
        private int enableWellIndex;

        public int WidthPixel { get; set; }
        public int HeightPixcel { get; set; }
        public int WidthBeginPixel { get; set; }
        public int HeightBeginPixcel { get; set; }

        private int reducedScale = 1;
        /// <summary>
        /// Reduction factor for loaded images, starting at 1. Redrew loads at 1/ReducedScale,
        /// GetBeginPixelSize multiplies the size back up, and UpdateScaledBmpSource does nothing
        /// while it is 1. Assigning the current value raises no notification.
        /// </summary>
        public int ReducedScale
        {
            get { return reducedScale; }
            set
            {
                if (reducedScale != value)
                {
                    reducedScale = value;
                    RaisePropertyChanged("ReducedScale");
                }
            }
        }
        public int EnableWellIndex
        {
            get { return enableWellIndex; }
            set { enableWellIndex = value; }
        }

        private int w;

        public int W
        {
            get { return w; }
            set { w = value; }
        }

        private int f;

        public int F
        {
            get { return f; }
            set
            {
                // Only a real change does work, and in this order: store the value, call the
                // owner, notify, then recompute areaIndex. The callback therefore already sees the
                // new F. UpdateAreaIndex dereferences AreaInWell, which must be set first.
                if (f != value)
                {
                    f = value;
                    DataBaseAccessLocalIndexChange(this);
                    RaisePropertyChanged("F");
                    UpdateAreaIndex();
                }
            }
        }

        /// <summary>
        /// 画像の読込み、次のF位置の観察体画像を読み込む前に一時的にここに保管しておき、
        /// F=fixvalとして、DataBaseAccessLocalIndexChangeを呼ばないようにする
        /// </summary>
        /// <param name="f"></param>
        public void SetFIndex(int f)
        {
            // Unlike the F setter, this skips both the equality check and the owner callback, but
            // it still notifies and recomputes the area index.
            this.f = f;
            RaisePropertyChanged("F");
            UpdateAreaIndex();
        }

        private int f_Max;

        public int F_Max
        {
            get { return f_Max; }
            set
            {
                f_Max = value;
                RaisePropertyChanged("F_Max");
            }
        }

        private int z;

        public int Z
        {
            get { return z; }
            set
            {
                // Follows the same pattern as F but does not recompute the area index, since
                // UpdateAreaIndex depends only on F.
                if (z != value)
                {
                    z = value;
                    DataBaseAccessLocalIndexChange(this);
                    RaisePropertyChanged("Z");
                }
            }
        }

        private int z_Max;

        public int Z_Max
        {
            get { return z_Max; }
            set
            {
                z_Max = value;
                RaisePropertyChanged("Z_Max");
            }
        }

        private int t;

        public int T
        {
            // Unlike F and Z, T and T_Max neither notify nor call the owner.
            get { return t; }
            set { t = value; }
        }

        private int t_Max;

        public int T_Max
        {
            get { return t_Max; }
            set { t_Max = value; }
        }

        public Well AreaInWell
        {
            get { return areaInWell; }
            set { areaInWell = value; }
        }

        public int AreaIndex
        {
            get { return areaIndex; }
            set
            {
                // The stored value is immediately replaced by UpdateAreaIndex, so the result
                // always depends on F and AreaInWell.
                areaIndex = value;
                UpdateAreaIndex();
            }
        }

        private ZImageType viewZImageType;

        public ZImageType ViewZImageType
        {
            get { return viewZImageType; }
            set
            {
                viewZImageType = value;
                RaisePropertyChanged("ViewZImageType");
            }
        }


        Well areaInWell;
        int areaIndex = 0;
        /// <summary>
        /// Wellの中のAreaで、Areaの先頭からのindex No
        /// </summary>
        public void UpdateAreaIndex()
        {
            // Falls back to 0 when the well has no areas or when no area is found for field F. If
            // F falls in the third entry of Areas, areaIndex becomes 2.
            Int32 areaIx = 0;
            // areaInWell itself is not null-checked, so the F setter, SetFIndex and the AreaIndex
            // setter all require it to be set.
            if (this.areaInWell.Areas != null && this.areaInWell.Areas.Count > 0)
            {
                Area area = this.areaInWell.GetAreaFromFieldIndexOnWell((int)F);

                if (area != null)
                {
                    areaIx = this.areaInWell.Areas.IndexOf(area);
                }
            }
            // No change notification is raised for AreaIndex here.
            areaIndex = areaIx;
        }

        private bool isLock;

        public bool IsLock
        {
            get { return isLock; }
            set
            {
                isLock = value;
                RaisePropertyChanged("IsLock");
            }
        }

        /// <summary>
        /// ScrollViewerのBarを表示にする。
        /// </summary>
        public void ScrollViewerShow()
        {
            // Shows both bars and the button area whatever the zoom is; a later ScaleX or ScaleY
            // assignment at 1 hides a bar again.
            ScrollBarVisibilityX = System.Windows.Controls.ScrollBarVisibility.Auto;
            ScrollBarVisibilityY = System.Windows.Controls.ScrollBarVisibility.Auto;
            ButtonVisibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// ScrollViewerのBarを消す。
        /// </summary>
        public void ScrollViewerDisable()
        {
            ScrollBarVisibilityX = System.Windows.Controls.ScrollBarVisibility.Hidden;
            ScrollBarVisibilityY = System.Windows.Controls.ScrollBarVisibility.Hidden;
            ButtonVisibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// 画像の登録をクリアする
        /// </summary>
        public void Clear()
        {
            // Empties both stacks and drops the composed bitmaps and the current region, but keeps
            // filePaths, which is what lets Redrew reload right after calling this.
            ImageStackMerge.ChannelImageDic.Clear();
            ImageStackMergeScaled.ChannelImageDic.Clear();
            BmpSource = null;
            BmpSourceScaled = null;
            currentRegionViewModel = null;
        }

        /// <summary>
        /// Instance loader used by Redrew for reduced loads; UpdateScaledBmpSource calls a static
        /// loader method instead.
        /// </summary>
        private YCVImageLoader ycvImageLoader = new YCVImageLoader();

        /// <summary>
        /// Full paths of the current channel images. Redrew and UpdateScaledBmpSource reload from
        /// this list and return early when it is empty.
        /// </summary>
        List<string> filePaths = new List<string>();

        public void GetFilePath(string sourceFolder)
        {
            // The list is cleared before the null checks, so a null stack or folder leaves it
            // empty and turns later reloads into no-ops.
            filePaths.Clear();

            if (imageStackMerge == null || sourceFolder == null)
            {
                return;
            }

            try
            {
                // Adds one path per channel image in dictionary order by joining sourceFolder with
                // the image's relative path; root with a/b.tif gives root/a/b.tif.
                foreach (YCVImage vImage in imageStackMerge.ChannelImageDic.Values)
                {
                    filePaths.Add(Path.Combine(sourceFolder, vImage.Description.FileNameRelativePath));
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, and paths added before it stay in the list.
                Provider.Current.WriteLog(new HandledException()
                {
                    InnerException = e,
                    Information = "WellPlateViewer.cs ありえない！ファイルパスがかかれていない"
                });
            }
        }

        public void GetPixelSize()
        {
            // Reads the size of the first channel image. First throws on an empty dictionary, so
            // call this only after images are loaded.
            WidthPixel = imageStackMerge.ChannelImageDic.First().Value.Width;
            HeightPixcel = imageStackMerge.ChannelImageDic.First().Value.Height;
        }

        public void GetBeginPixelSize()
        {
            // Scales the loaded size back to the source size and depends on GetPixelSize having
            // run. For example, 512x384 at ReducedScale 4 gives 2048x1536.
            WidthBeginPixel = ReducedScale * WidthPixel;
            HeightBeginPixcel = ReducedScale * HeightPixcel;
        }
        /// <summary>
        /// ImageStackMergeからbmpSourceへ作成する
        /// </summary>
        public void UpdateBmpSource()
        {
            // An empty stack leaves the previous bitmap in place instead of clearing it.
            if (ImageStackMerge.ChannelImageDic.Count != 0)
            {
                BmpSource = ImageStackMerge.GetColorCompositImage(Channels);
            }
        }

        /// <summary>
        /// ImageStackMergeScaledからbmpSourceScaledへ作成する
        /// </summary>
        public void UpdateBmpScaledSource()
        {
            // Same rule as UpdateBmpSource, applied to the cropped stack.
            if (ImageStackMergeScaled.ChannelImageDic.Count != 0)
            {
                BmpSourceScaled = ImageStackMergeScaled.GetColorCompositImage(Channels);
            }
        }

        /// <summary>
        /// 原点画像から、WellPicutureBox全体にフィトした画像を作成して、ImageStackMergeScaledに登録する
        /// </summary>
        /// <param name="rect1">原寸サイズ</param>
        /// <param name="rect2">Fit画像のサイズと位置</param>
        public void UpdateScaledBmpSource(Rect rect1, Rect rect2)
        {
            // The reset happens before the early returns, so at ReducedScale 1 or with no paths,
            // no crop is made and BmpSourceScaled keeps its previous bitmap.
            imageStackMergeScaled.Clear();
            if (ReducedScale == 1)
            {
                // At ReducedScale 1, Redrew already loads at factor 1.0, so no separate
                // full-resolution crop is built.
                return;
            }

            if (filePaths.Count == 0)
            {
                return;
            }

            foreach (string filePath in filePaths)
            {
                // Each file is reloaded at its original size, independent of the reduced copy held
                // in ImageStackMerge.
                YCVImage orgPic = YCVImageLoader.LoadFromTiffFileOrg(filePath);
                YCVImage cloned = orgPic.Clone() as YCVImage;
                // The clone's pixel array is sized to the crop's pixel count before CopyPixels
                // fills it; a 200x150 crop needs 30000 elements.
                Array.Resize(ref cloned.data, (int)rect1.Width * (int)rect1.Height);
                int stride = Stride.ConvertTo(orgPic);

                // The original pixels are wrapped in a BitmapSource so that CroppedBitmap can cut
                // out rect1, whose coordinates are in original pixels truncated to integers.
                BitmapSource bitmapSource = BitmapSource.Create(orgPic.Width, orgPic.Height, YCVImage.Dpi, YCVImage.Dpi, orgPic.Description.PixelFormat, null, orgPic.data, stride);
                Int32Rect int32Rect1 = new Int32Rect
                {
                    X = (int)rect1.Left,
                    Y = (int)rect1.Top,
                    Width = (int)rect1.Width,
                    Height = (int)rect1.Height,
                };

                CroppedBitmap crop = new CroppedBitmap(bitmapSource, int32Rect1);
                cloned.Width = crop.PixelWidth;
                cloned.Height = crop.PixelHeight;
                // Row stride of the crop in bytes; 200 pixels at 16 bits per pixel gives 400.
                stride = cloned.Width * cloned.Description.PixelFormat.BitsPerPixel / 8;

                crop.CopyPixels(cloned.data, stride, 0);

                // Keyed by channel number, and Dictionary.Add throws if two files carry the same
                // channel number.
                imageStackMergeScaled.ChannelImageDic.Add(orgPic.Description.ChannelNumber, cloned);
            }

            BmpSourceScaled = ImageStackMergeScaled.GetColorCompositImage(Channels);

            // rect2 is read as fractions of the displayed image. With ImageWidth 800 and rect2 at
            // Left 0.25 and Width 0.5, the crop is placed at x 200 with a width of 400.
            ImageScaledWidth = (int)(rect2.Width * ImageWidth);
            ImageScaledHeight = rect2.Height * ImageHeight;
            PositionScaledX = (rect2.Left * ImageWidth);
            PositionScaledY = (rect2.Top * ImageHeight);
        }

        private ICommand scaleOneCommand;

        /// <summary>
        /// Well1枚のImageのslider1倍。
        /// </summary>
        public ICommand ScaleOneCommand
        {
            get
            {
                if (scaleOneCommand == null)
                {
                    // Created on first read and then reused. Running it resets both axes to 1, and
                    // through the setters that also hides both scroll bars.
                    scaleOneCommand = new RelayCommand(
                        () =>
                        {
                            ScaleX = 1;
                            ScaleY = 1;
                        }, () => { return true; });
                }
                return scaleOneCommand;
            }
        }

        private ICommand setIndexCommand;

        /// <summary>
        /// SetIndexCommand
        /// </summary>
        public ICommand SetIndexCommand
        {
            get
            {
                if (setIndexCommand == null)
                {
                    // Always executable; it runs the owner callback without changing any index.
                    setIndexCommand = new RelayCommand(
                        () => { DataBaseAccessLocalIndexChange(this); }, () => { return true; });
                }
                return setIndexCommand;
            }
        }

        /// <summary>
        /// 原点画像からImageStackMerge種類ごとのBmpSourceへ
        /// </summary>
        public void UpdateBmpSourceAutoContrastByWell()
        {

            foreach (Channel channel in Channels)
            {
                // Only channels marked auto and present in the loaded stack take that image's
                // minimum and maximum intensity as their contrast range; other channels keep their
                // settings.
                if (channel.ViewSetting.IsAuto && imageStackMerge.ChannelImageDic.ContainsKey(channel.Number))
                {
                    channel.ViewSetting.MinContrast = imageStackMerge.ChannelImageDic[channel.Number].Description.MinIntensity;
                    channel.ViewSetting.MaxContrast = imageStackMerge.ChannelImageDic[channel.Number].Description.MaxIntensity;
                }
            }

            UpdateBmpSource();
        }

        #region WellPlateView連携
        /// <summary>
        /// WellPlateViewにて画像スケール変更にともない、画像を再描画する。
        /// </summary>
        public void Redrew()
        {
            // Nothing happens without paths from GetFilePath. Because Clear runs first, a load
            // failure leaves the stack partly filled and BmpSource null.
            if (filePaths.Count == 0)
            {
                return;
            }
            Clear();
            try
            {
                foreach (string filePath in filePaths)
                {
                    // Each channel is loaded reduced by 1/ReducedScale, which is factor 0.25 at
                    // ReducedScale 4.
                    YCVImage orgPic = ycvImageLoader.LoadFromTiffFileScaled(filePath, 1.0 / this.reducedScale);
                    ImageStackMerge.ChannelImageDic.Add(orgPic.Description.ChannelNumber, orgPic);
                }
                // The pixel size is read again because the reduced images differ in size from the
                // previous ones.
                GetPixelSize();
                UpdateBmpSource();
            }
            catch (Exception e)
            {
                Provider.Current.WriteLog(new HandledException()
                {
                    InnerException = e,
                    Information = "WellPlateViewer.cs ありえないファイルパスが読み込まれた！ "
                });
            }
        }
        #endregion

        #region SetRegion

        public void UpdateRegion(List<YRegions> regions, Func<List<YRegions>, Int32?, ZImageType, int[], RegionsViewModel> CreateRegionViewModelList, Int32? zIndex, int[] zSeries)
        {
            // Region view models come from the caller's factory. A null result clears Regions and
            // stops before any region size is read.
            RegionsViewModel regionViewModels = CreateRegionViewModelList(regions, zIndex, ViewZImageType, zSeries);
            if (regionViewModels == null)
            {
                Regions = null;
                return;
            }
            // The first entry sets the grid size used for every region, and First requires the
            // list to be non-empty here.
            YRegions regionModel = regions.First();
            RegionWidth = regionModel.Width;
            RegionHeight = regionModel.Height;
            // ImageWidth 400 over a region width of 20 gives a scale of 20.
            RegionScaleWidth = ImageWidth / regionModel.Width;
            RegionScaleHeight = ImageHeight / regionModel.Height;

            Regions = regionViewModels;

            //チャートから部位が選択されていたかどうかの判別
            if (ObjectIDFromChart != null)
            {
                SelectedRegion((long)ObjectIDFromChart);

            }

            if (ObjectDatas != null)
            {
                SelectedMultiRegions();
            }
        }


        public void UpdateRegion()
        {
            if (regions == null)
            {
                return;
            }
            // regions is passed by ref, so the adjust model can replace the field directly without
            // going through the Regions setter's notification. RegionAdjustViewModel must be
            // non-null here.
            this.RegionAdjustViewModel.SetViewSetting(ref regions);

            // Unlike the overload above, this applies at most one selection, and the chart
            // selection takes precedence.
            if (ObjectIDFromChart != null)
            {
                SelectedRegion((long)ObjectIDFromChart);
                return;
            }

            if (ObjectDatas != null)
            {
                SelectedMultiRegions();
                return;
            }

            Regions.UpdateRegionView();
        }

        public void UpdateRegionDetail()
        {
            // Called from the RegionAdjustViewModel setter, which copies the display options into
            // this model's bindable properties.
            ShowObjectID = this.RegionAdjustViewModel.ShowObjectID;
            ShowHighlightObjectID = this.RegionAdjustViewModel.ShowObjectID;
            MaxShowCount = this.RegionAdjustViewModel.MaxShowCount;
        }

        /// <summary>
        ///  チャートから選択された部位を元に領域を表示
        /// </summary>
        /// <param name="objectID">部位情報</param>
        public void SelectedRegion(Int64 objectID)
        {
            if (Regions == null || Regions.Count == 0)
            {
                return;
            }
            // Looks up the regions that match ObjectName and the ID, then reuses the visibility
            // and scrolling logic of the set overload.
            HashSet<RegionViewModel> selectItem = Regions.GetRegionViewModels(ObjectName, objectID);
            SelectedRegion(selectItem);
        }

        public void SelectedRegion(HashSet<RegionViewModel> selectItem)
        {
            if (regions == null)
            {
                return;
            }
            // A non-null set shows only its members, while null restores the adjust model's
            // settings instead. An empty set hides every region and does not scroll.
            if (selectItem != null)
            {
                foreach (RegionViewModel regionView in Regions)
                {
                    regionView.Visibility = selectItem != null && selectItem.Contains(regionView) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                this.RegionAdjustViewModel.SetViewSetting(ref regions);
            }

            Regions.UpdateRegionView();

            if (selectItem != null && selectItem.Count > 0)
            {
                // Scrolls to one member through the MoveToSingleRegion delegate, which must be
                // assigned; HashSet order decides which member that is.
                MoveToSingleRegion(selectItem.First(), this);
            }
        }

        public void SelectedMultiRegions()
        {
            if (Regions == null || Regions.Count == 0)
            {
                return;
            }

            HashSet<RegionViewModel> selectItems = new HashSet<RegionViewModel>();
            if (ObjectDatas != null)
            {
                // All object numbers are looked up in one call, and regions not returned are
                // collapsed, so an empty ObjectDatas hides every region.
                IEnumerable<long> ListObjectNum = ObjectDatas.Select(data => data.ObjectNumber);
                foreach (RegionViewModel regionViewModel in Regions.GetRegionViewModels(ObjectName, ListObjectNum.ToList()))
                {
                    selectItems.Add(regionViewModel);
                }
            }
            foreach (RegionViewModel regionView in Regions)
            {
                regionView.Visibility = (selectItems != null && selectItems.Contains(regionView)) ? Visibility.Visible : Visibility.Collapsed;
            }
            Regions.UpdateRegionView();
        }

        /// <summary>
        /// ObjectDataをリセットする。
        /// </summary>
        public void ObjectDataReset()
        {
            // With Regions cleared, later UpdateRegion() calls return early until new regions are
            // supplied.
            Regions = null;
            ObjectName = null;
            ObjectIDFromChart = null;
            ObjectDatas = null;
        }
        #endregion

        /// <summary>
        /// MoveToSingleRegionの代理デリゲード。
        /// </summary>
        public Action<RegionViewModel, ThumbnailImageViewModel> MoveToSingleRegion { get; set; }

        /// <summary>
        /// Selection inputs read by the region methods: ObjectName with ObjectIDFromChart for a
        /// single chart pick, and ObjectDatas for several objects.
        /// </summary>
        public string ObjectName;
        public long? ObjectIDFromChart;
        public List<ObjectData> ObjectDatas;

        public void UpdateRegionScaleWidth()
        {
            // Recomputes the overlay scale after ImageWidth or ImageHeight change, using the last
            // known region size.
            RegionScaleWidth = ImageWidth / RegionWidth;
            RegionScaleHeight = ImageHeight / RegionHeight;
        }
    }
}
