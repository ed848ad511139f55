/*
 * Holds the per-region view models for a map canvas and finds which regions match a named object
 * and its IDs. RegionsViewModel is a list of RegionViewModel with two lookup modes: through the
 * link-tree IDs in each region's LinkedID when the name equals the tree name, or through each
 * region's label under a parent with that object name. It also picks which regions get view text,
 * by default the largest ones. RegionViewModel turns the outline chosen by its 1-based ZIndex into
 * canvas position, size and geometry, and adds brush, fill and text for binding.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Several members read only the first element's link tree and tree name, so every region is
    /// treated as sharing that source.
    /// </summary>
    public class RegionsViewModel : List<RegionViewModel>
    {
        /// <summary>
        /// Selector used by GetViewTextRegion. It starts as GetViewTextRegion_Default and can be
        /// replaced; if it is set to null, GetViewTextRegion returns an empty list.
        /// </summary>
        private Func<int, List<RegionViewModel>> getViewTextRegionListFunc;

        private bool isGetDPIFromDisplaySetting = true;
        public RegionsViewModel(bool isGetDPIFromDisplaySetting = true)
        {
            getViewTextRegionListFunc = GetViewTextRegion_Default;
            IsGetDPIFromDisplaySetting = isGetDPIFromDisplaySetting;
        }
        public bool IsGetDPIFromDisplaySetting { get=>isGetDPIFromDisplaySetting; set => isGetDPIFromDisplaySetting = value; }
        public Func<int, List<RegionViewModel>> GetViewTextRegionListFunc { get => getViewTextRegionListFunc; set => getViewTextRegionListFunc = value; }

        /// <summary>
        /// Defaults to an empty action, so invoking it does nothing until a caller assigns one.
        /// </summary>
        public Action UpdateRegionView = () => { };

        /// <summary>
        /// リンクリージョン取得
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="objectIDList"></param>
        /// <returns></returns>
        public HashSet<RegionViewModel> GetRegionViewModels(string objectName, List<long> objectIDList)
        {
            var result = new HashSet<RegionViewModel>();
            if (Count == 0)
                return result;

            // Only the first region's link tree and tree name choose which of the branches below
            // runs.
            var first = this.First();

            // A name found among the tree's link names yields no regions from this overload.
            if (first.LinkTreeSource != null && first.LinkTreeSource.LinkNameToDetectNameDic.ContainsKey(objectName))
            {
                return result;
            }
            else if (first.LinkTreeSource != null && first.TreeName == objectName)
            {
                // Index from each linked ID to every region that carries it; one region can sit
                // under several IDs and one ID can map to several regions. Example: A has {1,2}
                // and B has {2}; a request for [2] returns {A,B}, and a request for [3] returns an
                // empty set.
                var linkID = new Dictionary<long, HashSet<RegionViewModel>>();
                foreach (var pair in this)
                {
                    if (first.LinkTreeSource != null && first.TreeName == objectName)
                    {
                        // A region with an empty LinkedID is never returned by this branch.
                        foreach (var id in pair.LinkedID)
                        {
                            if (!linkID.ContainsKey(id))
                            {
                                linkID.Add(id, new HashSet<RegionViewModel>());
                            }
                            linkID[id].Add(pair);
                        }
                    }
                }

                foreach (var objectID in objectIDList)
                {
                    if (linkID.ContainsKey(objectID))
                    {
                        foreach (var re in linkID[objectID])
                        {
                            result.Add(re);
                        }
                    }
                }
            }
            else
            {
                // Label-to-region map limited to regions whose parent object name matches. A later
                // region with the same label replaces an earlier one, so each label yields at most
                // one region.
                var regions = new Dictionary<long, RegionViewModel>();

                foreach (var pair in this)
                {
                    if (pair.ParentSource.ObjectName == objectName)
                    {
                        // Label is cast to long so that it can key the map against the requested
                        // IDs.
                        regions[(long)pair.SourceObject.Label] = pair;
                    }
                }

                // IDs missing from the map are skipped, and the HashSet drops duplicates when the
                // same ID is requested twice.
                foreach (var objectID in objectIDList)
                {
                    if (regions.ContainsKey(objectID))
                        result.Add(regions[objectID]);
                }
            }







            return result;
        }

        /// <summary>
        /// リンクリージョン取得
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="objectID"></param>
        /// <returns></returns>
        public HashSet<RegionViewModel> GetRegionViewModels(string objectName, long objectID)
        {
            var result = new HashSet<RegionViewModel>();
            if (Count == 0)
                return result;

            // Unlike the list overload, each region is tested against its own link tree and tree
            // name.
            foreach (var pair in this)
            {
                if (pair.LinkTreeSource != null && pair.LinkTreeSource.LinkNameToDetectNameDic.ContainsKey(objectName))
                {
                    continue;
                }
                else if (pair.LinkTreeSource != null && pair.TreeName == objectName && pair.LinkedID.Contains((int)objectID))
                {
                    result.Add(pair);
                }
                else
                {
                    if (pair.ParentSource.ObjectName == objectName && (long)pair.SourceObject.Label == objectID)
                    {
                        result.Add(pair);
                        // A label match ends the scan, so the result holds that region plus any
                        // link matches found before it.
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// ビュー文字取得。
        /// ビュー文字の有効桁数が空きが多くならないように、領域が大きいリージョンを優先する。
        /// </summary>
        /// <param name="maxCount">取得する最大件数</param>
        /// <returns></returns>
        public List<RegionViewModel>  GetViewTextRegion(int maxCount)
        {
            // A null selector gives an empty list instead of an invocation.
            if (GetViewTextRegionListFunc == null)
                return new List<RegionViewModel>();

            return GetViewTextRegionListFunc.Invoke(maxCount);
        
        }

        /// <summary>
        /// Keeps regions whose outline at their current ZIndex has positive area. When the first
        /// region has a tree, it also keeps only children of that tree's root node. It returns them
        /// largest area first, up to maxCount. Example: areas 50, 0, 30 and 80 with maxCount 2 give
        /// the regions with 80 and 50.
        /// </summary>
        private List<RegionViewModel> GetViewTextRegion_Default(int maxCount)
        {
            var result = new List<RegionViewModel>();
            if (this.Count < 1)
            {
                return result;
            }

            Models.ModelData.Data.LinkTrees tree = this.First().LinkTreeSource;
            string rootNodeName = tree?.GetRootNodeName();
            Func<RegionViewModel, bool> whereFunc = null;
            if (rootNodeName != null)
            {
                // Without a tree or a root name, this filter stays null and every region with area
                // is a candidate.
                whereFunc = item => rootNodeName == item.parentSource.ObjectName;
            }
            foreach (var region in this.Where(region => (whereFunc == null || whereFunc(region)) && region.SourceObject.ObjectOutline[region.ZIndex - 1].Area > 0)
                .OrderByDescending(region => region.SourceObject.ObjectOutline[region.ZIndex - 1].Area))
            {
                result.Add(region);
                // The count is checked after adding, so a maxCount of 0 or less still returns one
                // region when any qualifies.
                if (result.Count >= maxCount)
                    break;
            }
            return result;
        }
    }

    /// <summary>
    /// Area, canvas and geometry properties index ObjectOutline with ZIndex - 1. ZIndex must
    /// therefore lie between 1 and the outline count, and SourceObject must be set, before any of
    /// them is read.
    /// </summary>
    public class RegionViewModel : ViewModelBase
    {
        public const int Min_Stroke_Thickness = 1;
        public const int Max_Stroke_Thickness = 3;
        public const int Max_Dilate_Thickness = 2;

        private Models.ModelData.Data.YRegion sourceObject;
        public Models.ModelData.Data.YRegions parentSource;

        public Models.ModelData.Data.LinkTrees linkTreeSource;
        public string treeName;
        /// <summary>
        /// 1-based index of the displayed outline; it is 0 until assigned.
        /// </summary>
        private int zIndex;

        private Brush outlineBrush;
        private Visibility visibility;
        private int strokeThickness;

        private Func<string> createViewTextFunc;//ビュー文字を左上に表示する。ビュー文字の作成処理を初期化時に指定したI/Oつうしんデバイス画像から変更したいときは指定する。
        private Func<string> createHighlightViewTextFunc;

        private double viewTextScale;

        public RegionViewModel()
        {
            // The text is built at call time from sourceObject, preferring ObjectDataID and
            // falling back to the label. Both the view text and the highlight text start with this
            // same delegate.
            Func<string> createViewText = () => sourceObject.ObjectDataID != null ? sourceObject.ObjectDataID.ToString() : sourceObject.Label.ToString();
            this.CreateViewTextFunc = createViewText;
            this.CreateHighlightViewTextFunc = createViewText;
        }

        #region mobile
        /// <summary>
        /// Smallest non-negative LocationBaseX over all outlines, whatever the ZIndex, with
        /// Double.MaxValue marking "not computed". Example: X values -5, 12 and 7 give 7. If no
        /// outline has an X of 0 or more, the marker stays and the scan repeats on every read. A
        /// found value is kept for this instance even if SourceObject is replaced.
        /// </summary>
        private double minCanvasLeft = Double.MaxValue;
        public double MinCanvasLeft
        {
            get
            {
                if (this.minCanvasLeft == Double.MaxValue)
                {
                    foreach (var outlines in this.SourceObject.ObjectOutline)
                    {
                        if (minCanvasLeft > outlines.LocationBaseX && outlines.LocationBaseX >= 0)
                        {
                            minCanvasLeft = outlines.LocationBaseX;
                        }
                    }
                }
                return minCanvasLeft;
            }
            //no set function because it is read only value.
        }

        /// <summary>
        /// Same rule as MinCanvasLeft, applied to LocationBaseY.
        /// </summary>
        private double minCanvasTop = Double.MaxValue;
        public double MinCanvasTop
        {
            get
            {
                if (this.minCanvasTop == Double.MaxValue)
                {
                    foreach (var outlines in this.SourceObject.ObjectOutline)
                    {
                        if (minCanvasTop > outlines.LocationBaseY && outlines.LocationBaseY >= 0)
                        {
                            minCanvasTop = outlines.LocationBaseY;
                        }
                    }
                }
                return minCanvasTop;
            }
            //no set function because it is read only value.
        }

        /// <summary>
        /// Largest Width over all outlines, cached with Double.MinValue as the unset marker. With
        /// no outlines, that marker is the value returned.
        /// </summary>
        private double maxWidth = Double.MinValue;
        public double MaxWidth
        {
            get
            {
                if (this.maxWidth == Double.MinValue)
                {
                    foreach (var outlines in this.SourceObject.ObjectOutline)
                    {
                        if (this.maxWidth < outlines.Width)
                        {
                            this.maxWidth = outlines.Width;
                        }
                    }
                }
                return this.maxWidth;
            }
            //no set function because it is read only value.
        }

        /// <summary>
        /// Same rule as MaxWidth, applied to Height.
        /// </summary>
        private double maxHeight = Double.MinValue;
        public double MaxHeight
        {
            get
            {
                if (this.maxHeight == Double.MinValue)
                {
                    foreach (var outlines in this.SourceObject.ObjectOutline)
                    {
                        if (this.maxHeight < outlines.Height)
                        {
                            this.maxHeight = outlines.Height;
                        }
                    }
                }
                return this.maxHeight;
            }
            //no set function because it is read only value.
        }

        /// <summary>
        /// Get coordinateX pixel from center point on 2 dimension
        /// Because max height and max width always is the same(maximum) 2d , 3d, and pano.
        /// </summary>
        public double CenterX_3D
        {
            get
            {
                // Example: MaxWidth 100 and MinCanvasLeft 20 give 100 / 2 + 20 - 1 = 69.
                return this.MaxWidth / 2 + this.MinCanvasLeft - 1;
            }
        }

        /// <summary>
        /// Get coordinateY pixel from center point on 2 dimension
        /// Because max height and max width always is the same(maximum) 2d , 3d, and pano.
        /// </summary>
        public double CenterY_3D
        {
            get
            {
                return this.MaxHeight / 2 + this.MinCanvasTop - 1;
            }
        }
        #endregion

        public Models.ModelData.Data.YRegion SourceObject
        {
            get { return sourceObject; }
            set
            {
                sourceObject = value;
            }
        }

        public Models.ModelData.Data.YRegions ParentSource { get => parentSource; set => parentSource = value; }
        public Models.ModelData.Data.LinkTrees LinkTreeSource { get => linkTreeSource; set => linkTreeSource = value; }
        public string TreeName { get => treeName; set => treeName = value; }
        /// <summary>
        /// Link-tree IDs this region belongs to; both lookup overloads on RegionsViewModel read it.
        /// </summary>
        public HashSet<int> linkedID = new HashSet<int>();
        public HashSet<int> LinkedID { get => linkedID; set => linkedID = value; }
        public int ZIndex
        {
            get
            {
                return zIndex;
            }

            set
            {
                // Every outline-based property depends on zIndex, so each one is re-announced when
                // it changes.
                zIndex = value;
                RaisePropertyChanged("CanvasLeft");
                RaisePropertyChanged("CanvasTop");
                RaisePropertyChanged("Width");
                RaisePropertyChanged("Height");
                RaisePropertyChanged("MinRect");
                RaisePropertyChanged("Outline");
            }
        }
        public double CanvasLeft
        {
            get { return sourceObject.ObjectOutline[this.zIndex - 1].LocationBaseX; }
        }

        public double CanvasTop
        {
            get { return sourceObject.ObjectOutline[this.zIndex - 1].LocationBaseY; }
        }

        public double Width
        {
            get { return sourceObject.ObjectOutline[this.zIndex - 1].Width; }
        }

        public double Height
        {
            get { return sourceObject.ObjectOutline[this.zIndex - 1].Height; }
        }
        // Mobile対応
        public double CenterX
        {
            // Example: Width 40 and CanvasLeft 10 give 40 / 2 + 10 - 1 = 29. Unlike CenterX_3D,
            // this uses only the outline at ZIndex.
            get { return this.Width / 2 + this.CanvasLeft - 1; }
        }
        public double CenterY
        {
            get { return this.Height / 2 + this.CanvasTop - 1; }
        }

        public Geometry Outline
        {
            get { return sourceObject.ObjectOutline[this.zIndex - 1].ObjectOutline; }
        }

        public Geometry MinRect
        {
            get { return sourceObject.ObjectOutline[this.zIndex - 1].MinRect; }
        }

        public Brush OutlineBrush
        {
            get { return outlineBrush; }
            set
            {
                // FillBrush returns this brush while filling, so its change is raised as well.
                outlineBrush = value;
                RaisePropertyChanged("OutlineBrush");

                RaisePropertyChanged("FillBrush");
            }
        }

        double opacity = 1.0;
        public double Opacity
        {
            get { return opacity; }
            set
            {
                opacity = value;
                RaisePropertyChanged("Opacity");
            }
        }

        bool isFill = true;
        public bool IsFill
        {
            get { return isFill; }
            set
            {
                isFill = value;
                RaisePropertyChanged("IsFill");
                RaisePropertyChanged("FillBrush");
            }
        }

        /// <summary>
        /// Filled regions reuse the outline brush; unfilled ones paint transparent, so only the
        /// stroke shows.
        /// </summary>
        public Brush FillBrush
        {
            get
            {
                if (isFill)
                {
                    return outlineBrush;
                }
                else
                {
                    return Brushes.Transparent;
                }
            }
        }

        public Visibility Visibility
        {
            get { return visibility; }
            set
            {
                visibility = value;
                RaisePropertyChanged("Visibility");
            }
        }

        public int StrokeThickness
        {
            get
            {
                // While the region is filled, the stroke is fixed at 1, and the stored thickness
                // is kept for when fill is turned off.
                if (IsFill)
                    return 1;
                return strokeThickness;
            }
            set
            {
                strokeThickness = value;
                RaisePropertyChanged("StrokeThickness");
            }
        }

        public Func<string> CreateViewTextFunc
        {
            get
            {
                return createViewTextFunc;
            }
            set
            {
                createViewTextFunc = value;
                // ViewText is computed from this delegate, so replacing the delegate announces
                // ViewText.
                RaisePropertyChanged("ViewText");
            }
        }

        /// <summary>
        /// ビュー文字 ＜指定がない場合は、ラベル＞
        /// </summary>
        public string ViewText
        {
            get
            {
                // Calls the delegate on every read; the text is not cached.
                return CreateViewTextFunc();
            }
        }

        //ビュー文字を左上に表示する。ビュー文字の作成処理を初期化時に指定したI/Oつうしんデバイス画像から変更したいときは指定する。
        public Func<string> CreateHighlightViewTextFunc
        {
            get
            {
                return createHighlightViewTextFunc;
            }
            set
            {
                createHighlightViewTextFunc = value;
                // HighlightViewText is computed from this delegate, so replacing the delegate
                // announces it.
                RaisePropertyChanged("HighlightViewText");
            }
        }

        public string HighlightViewText
        {
            get
            {
                return CreateHighlightViewTextFunc();
            }
        }

        public double ViewTextScale
        {
            get { return viewTextScale; }
            set
            {
                viewTextScale = value;
                RaisePropertyChanged("ViewTextScale");
            }
        }
    }

    /// <summary>
    /// Pairs one region with its own visibility, so a highlight can be shown or hidden without
    /// touching the region's Visibility.
    /// </summary>
    public class HighlightRegionViewModel : ViewModelBase
    {
        private RegionViewModel source;
        private Visibility visibility;

        public RegionViewModel Source
        {
            get { return source; }
            set
            {
                source = value;
                RaisePropertyChanged("Source");
            }
        }

        public Visibility Visibility
        {
            get { return visibility; }
            set
            {
                visibility = value;
                RaisePropertyChanged("Visibility");
            }
        }
    }
}
