/*
 * Reads images and region overlays for the viewer's tabs from the measurement's image database.
 * Each DataBaseAccess method prepares the passed cursor for one view (a Z index or MIP/SUM
 * projection flags, a field or a well) and hands it to GetImage. GetImageFromImageDataBase decides
 * per tab and per tile whether to read at all and at which reduced scale. GetImageWrap does the
 * read: in analysis mode it builds projections per enabled channel, and otherwise it asks the
 * database; errors are logged and yield null. CreateRegionViewModelList turns region results into
 * region view models styled by the region settings. These methods share the measurement, the
 * viewer-wide cursor, the current view Z type and the 1-based current job number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight;
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models.Function;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows.Media.Animation;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System.IO;
using System.ComponentModel;
using System.Timers;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Bundles the images, regions, Z series and cursor of one read; the DataBaseAccess methods
        /// return it from GetImage, or return null when the read is skipped.
        /// </summary>
        private class ViewerImageData
        {
            public List<YCVImage> Images;
            public List<YRegions> Regions;
            public int[] ZSeries;
            public ImageCursor Cursor_local;
        }

        /// <summary>
        /// Maps a view Z mode to the region Z targets it displays. CreateRegionViewModelList uses
        /// it to filter regions, so a Slice view shows regions tagged AllData or CenterOne.
        /// </summary>
        public static Dictionary<ZImageType, ZTargetType[]> viewZImageConvertZTargetTypeDic = new Dictionary<ZImageType, ZTargetType[]> 
        { 
            {ZImageType.Slice, new ZTargetType[]{ZTargetType.AllData, ZTargetType.CenterOne}},
            {ZImageType.MIP, new ZTargetType[]{ZTargetType.MIP}},
            {ZImageType.SUM, new ZTargetType[]{ZTargetType.Sum}}
        };
        /// <summary>
        /// Reverse of the map above. Both slice targets map back to Slice, so a round trip starting
        /// from a ZTargetType does not always return the same value.
        /// </summary>
        public static Dictionary<ZTargetType, ZImageType> viewZTargetConvertZImageTypeDic = new Dictionary<ZTargetType, ZImageType>
        {
            {ZTargetType.AllData, ZImageType.Slice },
            {ZTargetType.CenterOne, ZImageType.Slice },
            {ZTargetType.MIP, ZImageType.MIP },
            {ZTargetType.Sum, ZImageType.SUM }
        };

        /// <summary>
        /// 領域情報表示用の領域情報ビューモデル作成
        /// </summary>
        /// <param name="regionsArray">領域情報</param>
        /// <param name="targetZIndex">Z指定がある場合に指定します</param>
        /// <returns>ビューモデル</returns>
        internal RegionsViewModel CreateRegionViewModelList(List<YRegions> regionsArray, int? targetZIndex, ZImageType viewZImageType, int[] zseries)
        {
            // && binds tighter than ||, so this returns null for a null list, or for an empty list
            // when no region settings exist. An empty list with settings present still returns
            // null at the Count check further down.
            if (regionsArray == null || regionsArray.Count == 0 && RegionAdjustViewModel.RegionItems.Count == 0)
                return null;

            if (zseries != null)
            {
                if (targetZIndex.HasValue)
                {
                    if(!zseries.Contains((int)targetZIndex))
                        return null;
                    // Converts a Z value into its 1-based position in the series, e.g. zseries
                    // {3,5,7} with target 5 gives IndexOf 1, so ZIndex 2. A value not in the
                    // series returns null above.
                    targetZIndex = zseries.ToList().IndexOf((int)targetZIndex) + 1;
                }
                else
                {
                    // Without a target, the position of the smallest Z value is used, e.g. {7,3,5}
                    // gives min 3 at position 1, so ZIndex 2.
                    targetZIndex = zseries.ToList().IndexOf(zseries.Min()) + 1;
                }
            }
            // 新しいインスタンスを生成
            var regionVmList = new RegionsViewModel(AppModel.CurrentInstance.SettingProvider.System.OtherSystemParameters.IsCheckDisplayDPI) { };

            var regionColorIterator = RegionAdjustViewModel.RegionColorTable;
            // With a single Z plane every region set is kept, and the dictionary is only consulted
            // otherwise. The query is deferred, so Count() and the foreach each evaluate it.
            var regionArray = from regions in regionsArray where ((Z_Max == 1 || viewZImageConvertZTargetTypeDic[viewZImageType].Contains((ZTargetType)regions.ZTarget))) select regions;

            if (regionArray.Count() == 0)
                return null;
            // Flattens region sets into (region, parent set) pairs, so one view model is made per
            // region.
            foreach (var item in (from regions in regionArray from region in regions select new { region, regions }))
            {
                // Display settings are matched by object name. SingleOrDefault throws if two
                // settings share a name; without a match the first setting is used.
                var target = RegionAdjustViewModel.RegionItems.Where(regionItem => regionItem.ObjectName == item.regions.ObjectName).SingleOrDefault();
                if (target == null && RegionAdjustViewModel.RegionItems.Count > 0)
                    target = RegionAdjustViewModel.RegionItems.First();

                // ZIndex falls back to 1 without a target. In multicolor mode the colour comes
                // from the label modulo the table length, e.g. label 12 with 10 colours uses entry
                // 2.
                var vm = new RegionViewModel()
                {
                    SourceObject = item.region,
                    ParentSource = item.regions,
                    LinkTreeSource = item.regions.LinkTrees,
                    ZIndex = (targetZIndex.HasValue) ? targetZIndex.Value : 1,
                    OutlineBrush = target.IsMultiColor ? regionColorIterator[item.region.Label % regionColorIterator.Length] : target.Brush,
                    IsFill = target.IsFill,
                    Visibility = target.Visibility,
                    StrokeThickness = target.StrokeThickness,
                    Opacity = target.Opacity
                };

                //領域起点木情報
                if (item.regions.LinkTrees != null)
                {
                    var linkTrees = item.regions.LinkTrees;
                    // For each link name whose detection name equals this region set's object
                    // name, the tree keyed by the region's label supplies TreeName and an
                    // ObjectID. If several link names match, TreeName keeps the last one while
                    // LinkedID collects all of them.
                    foreach (var el in item.regions.LinkTrees.LinkNameToDetectNameDic)
                    {
                        // A missing key in NodePath or TreeFromNodeOIDDic throws here, and only
                        // that link entry is skipped.
                        try
                        {
                            if (el.Value == vm.ParentSource.ObjectName)
                            {
                                var linkName = el.Key;
                                var tree = linkTrees.NodePath[linkName];
                                var trees = linkTrees.TreeFromNodeOIDDic[linkName];
                                if (trees.ContainsKey((int)vm.SourceObject.Label))
                                {
                                    var linkTree = trees[(int)vm.SourceObject.Label];
                                    //領域情報ビューに、起点木名を付加
                                    vm.TreeName = linkTree.Name;
                                    vm.LinkedID.Add(trees[(int)vm.SourceObject.Label].ObjectID);
                                }
                            }
                        }
                        catch
                        {
                            //木情報があればあるほど処理の重さがかさむのでログ記録は行わない
                        }
                    }
                }

                // ビューモデルをコレクションに追加
                regionVmList.Add(vm);
            }
            // 領域情報のビューモデルのコレクションを返す
            return regionVmList;
        }

        /// <summary>
        /// Decides per tab whether to read and at which reduced scale; null means nothing is read.
        /// In the Area and WellPlate tabs the current tile is at currentDataBaseJobNumber - 1, so
        /// job numbers are 1-based.
        /// </summary>
        private List<YCVImage> GetImageFromImageDataBase(ImageCursor cursor)
        {
            if (measurement == null)
            {
                return null;
            }

            if (TabSelection == ViewerTabSelection.ZStack)
            {
                return GetImageWrap(cursor, ZstackViewerViewModel.ReducedScale);
            }
            else if (TabSelection == ViewerTabSelection.Area)
            {
                // Until there is one tile view model per field, the job number cannot be mapped to
                // a tile, so nothing is read.
                if (AreaViewerViewModel.ImageTileVMs.Count != AreaViewerViewModel.DataBaseArea.Fields.Count)
                    return null;

                var vm = AreaViewerViewModel.ImageTileVMs[currentDataBaseJobNumber - 1];
                // With this flag set, the read happens at the current area scale whatever the tile
                // already holds.
                if (AreaViewerViewModel.IsDataBaceAcessFlag)
                {
                    return GetImageWrap(cursor, AreaViewerViewModel.ReducedScale);
                }
                else
                {
                    // For a visible tile, one that already holds channel images at the current
                    // scale is not read again; any other visible tile is read at the current
                    // scale.
                    if (AreaViewerViewModel.ShowIndexes.Contains(currentDataBaseJobNumber))
                    {
                        // タイルのロードが完了していない時はloadしない
                        if (vm.ReducedScale == AreaViewerViewModel.ReducedScale && vm.ImageStackMerge.ChannelImageDic.Count != 0)
                            return null;
                        return GetImageWrap(cursor, AreaViewerViewModel.ReducedScale);
                    }
                    else
                    {
                        // A hidden tile is read only if it already holds images at a scale other
                        // than the last DecodeLevelDic key, and then at that last key. Hidden
                        // tiles with no images are not read.
                        if (vm.ReducedScale != AreaViewerViewModel.DecodeLevelDic.Last().Key && vm.ImageStackMerge.ChannelImageDic.Count != 0)
                            return GetImageWrap(cursor, AreaViewerViewModel.DecodeLevelDic.Last().Key);
                        return null;
                    }
                }
            }
            else if (TabSelection == ViewerTabSelection.WellPlate)
            {
                // One-well access skips the tile checks and reads at the well plate scale.
                if(WellPlateViewerViewModel.IsOneWellChangeAccess)
                    return GetImageWrap(cursor, WellPlateViewerViewModel.ReducedScale);

                var vm = WellPlateViewerViewModel.ImageTileVMs[currentDataBaseJobNumber - 1];
                // Visibility here is tested with the tile's own Index rather than the job number.
                if (WellPlateViewerViewModel.ShowIndexes.Contains(vm.Index))
                {
                    if (vm.ReducedScale == WellPlateViewerViewModel.ReducedScale && vm.ImageStackMerge.ChannelImageDic.Count != 0)
                        return null;
                    return GetImageWrap(cursor, WellPlateViewerViewModel.ReducedScale);
                }
                else
                {
                    if (vm.ReducedScale != WellPlateViewerViewModel.DecodeLevelDic.Last().Key && vm.ImageStackMerge.ChannelImageDic.Count != 0)
                        return GetImageWrap(cursor, WellPlateViewerViewModel.DecodeLevelDic.Last().Key);
                    return null;
                }
            }
            else if (TabSelection == ViewerTabSelection.Thumbnail)
            {
                return GetImageWrap(cursor, ThumbnailViewerViewModel.ReducedScale);
            }
            else
            {
                // Any other tab reads at the default full scale of 1.
                return GetImageWrap(cursor);
            }
        }

        /// <summary>
        /// Returns null when the measurement has no image database or when any exception is thrown,
        /// which is logged first.
        /// </summary>
        private List<YCVImage> GetImageWrap(ImageCursor cursor, double reducedScale = 1, YCVImageLoader.BinningMethod method = YCVImageLoader.BinningMethod.Average)
        {
            try
            {

                // Every status other than PastAnalyze counts as analysis mode.
                bool isAnalysisMode = MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != EAnalysisMode.PastAnalyze;
                if (measurement.RecordingItems.ImageDatabase != null)
                {
                    // Unset projection flags count as false.
                    bool isgetProjectImage = cursor.Mip.HasValue ? (bool)cursor.Mip : false;
                    bool isSumProjectImage = cursor.Sum.HasValue ? (bool)cursor.Sum : false;
                    int[] zSeries = measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;

                    // zSeries is only tested for null. When this holds and a projection is
                    // requested, the projection is computed per channel instead of read from the
                    // database.
                    if (isAnalysisMode && zSeries != null)/*解析モードONかつZステップが１以上のとき*/
                    {
                        if (isgetProjectImage || isSumProjectImage )
                        {
                            List<YCVImage> ImageList = new List<YCVImage>();

                            foreach (var ch in measurement.ImagingProtocol.Protocol.EnabledChannels)
                            {
                                ImageProjectionConverter imageProjectionConverter = SelectedProjectionImageConverterCreator.Create(measurement, cursor, ch, true);
                                ImageStack<YCVImage> chImage = imageProjectionConverter.Convert();

                                // If both flags are set, the MIP image is used.
                                YCVImage ProjectImage = null;
                                if (isgetProjectImage)
                                {
                                    ProjectImage = chImage.MIPImage;
                                }
                                else if (isSumProjectImage)
                                {
                                    ProjectImage = chImage.SumImage;
                                }

                                // Channels without a projection are left out, so the list can be
                                // shorter than the channel count. It is empty rather than null
                                // when no channel yields one.
                                if (ProjectImage != null)
                                {
                                    // At scale 1 the projection is added as is; at any other scale
                                    // the image returned by GetScaledYCVImage, binned with the
                                    // given method, is added instead.
                                    if (reducedScale!=1)/*投影した画像をスケーリング*/
                                    {
                                        var scaledProjectionImage = YCVImageLoader.GetScaledYCVImage(
                                                                        ref ProjectImage.data, ProjectImage.Width, ProjectImage.Height, ProjectImage.Description,
                                                                            method, reducedScale);
                                        ImageList.Add(scaledProjectionImage);
                                    }
                                    else
                                    {
                                        ImageList.Add(ProjectImage);
                                    }
                                }
                            }
                            return ImageList;
                        }
                    }

                    // All other cases read from the database, including slice reads and
                    // projections outside analysis mode.
                    return measurement.RecordingItems.ImageDatabase.GetImage(cursor, reducedScale, method);
                }
            }
            catch (Exception e)
            {
                Provider.Current.WriteLog(new HandledException { Information = "GetImage Error.", InnerException = e });
            }

            return null;
        }

        /// <summary>
        /// For MIP or SUM, Zindex is cleared and exactly one projection flag is set. For Slice, the
        /// viewer cursor's Z is used, falling back to Z_Current. This reader passes true to
        /// GetImage, unlike the stack and channel readers.
        /// </summary>
        private ViewerImageData DataBaseAccessImageView(ImageCursor cursor_local)
        {
            if (viewZImageType != ZImageType.Slice)
            {
                cursor_local.Zindex = null;
                cursor_local.Mip = viewZImageType == ZImageType.MIP;
                cursor_local.Sum = viewZImageType == ZImageType.SUM;
            }
            else
            {
                cursor_local.Zindex = cursor.Zindex ?? Z_Current;
                cursor_local.Mip = false;
                cursor_local.Sum = false;
            }
            return GetImage(cursor_local, true);
        }

        /// <summary>
        /// Only the Z index is set; the Mip and Sum flags stay as the caller left them.
        /// </summary>
        private ViewerImageData DataBaseAccessZStack(ImageCursor cursor_local, int index)
        {
            cursor_local.Zindex = index;
            return GetImage(cursor_local, false);
        }

        /// <summary>
        /// Prepares the cursor the same way as DataBaseAccessImageView but passes false to
        /// GetImage.
        /// </summary>
        private ViewerImageData DataBaseAccessChannel(ImageCursor cursor_local)
        {
            if (viewZImageType != ZImageType.Slice)
            {
                cursor_local.Zindex = null;
                cursor_local.Mip = viewZImageType == ZImageType.MIP;
                cursor_local.Sum = viewZImageType == ZImageType.SUM;
            }
            else
            {
                cursor_local.Zindex = cursor.Zindex ?? Z_Current;
                cursor_local.Mip = false;
                cursor_local.Sum = false;
            }
            return GetImage(cursor_local, false);
        }

        /// <summary>
        /// Returns null when no area tiles are shown or when the job number has no field index. For
        /// Slice, Z comes from the viewer cursor without the Z_Current fallback, so it may stay
        /// null.
        /// </summary>
        private ViewerImageData DataBaseAccessArea(ImageCursor cursor_local,int i)
        {
            if (AreaViewerViewModel.ShowIndexes.Count == 0)
                return null;

            if (viewZImageType != ZImageType.Slice)
            {
                cursor_local.Zindex = null;
                cursor_local.Mip = viewZImageType == ZImageType.MIP;
                cursor_local.Sum = viewZImageType == ZImageType.SUM;
            }
            else
            {
                cursor_local.Zindex = cursor.Zindex;
                cursor_local.Mip = false;
                cursor_local.Sum = false;
            }
            // For these recording modes the shared area scale is forced to 1 before the read.
            // GetImageFromImageDataBase later reads at that scale.
            if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.WellScan ||
                measurementContextViewModel.RecordingMode.Status == ERecordingMode.MosaicScan ||
                measurementContextViewModel.RecordingMode.Status == ERecordingMode.FlexibleMosaicScan)
            {
                AreaViewerViewModel.ReducedScale = 1;
            }
            int imageIndex = currentDataBaseJobNumber;
            // Job number 3, for example, reads FieldIndexes[2]; an out-of-range index is logged
            // and yields null.
            try
            {
                cursor_local.FieldIndex = AreaViewerViewModel.FieldIndexes[imageIndex - 1];
            }
            catch (Exception e)
            {
                FrameWorkService.Provider.Current.WriteLog(new HandledException()
                {
                    InnerException = e,
                    Information = "AreaViewer FieldIndexes Error"
                });
                return null;
            }
            return GetImage(cursor_local, false);

        }

        /// <summary>
        /// i is the 1-based position of the well among the protocol's enabled wells.
        /// </summary>
        private ViewerImageData DataBaseAccessWellPlate(ImageCursor cursor_local, int i)
        {
            if (viewZImageType != ZImageType.Slice)
            {
                cursor_local.Zindex = null;
                cursor_local.Mip = viewZImageType == ZImageType.MIP;
                cursor_local.Sum = viewZImageType == ZImageType.SUM;
            }
            else
            {
                // In one-well mode the slice Z index stays as the caller set it.
                if (WellPlateViewerViewModel.IsOneWellChangeAccess)
                {
                    cursor_local.Mip = false;
                    cursor_local.Sum = false;

                }
                else
                {
                    cursor_local.Zindex = cursor.Zindex;
                    cursor_local.Mip = false;
                    cursor_local.Sum = false;
                }
            }

            var enb = MeasurementSetting.Protocol.EnabledWells[i - 1];

            if (WellPlateViewerViewModel.IsOneWellChangeAccess == false)
            {
                // In lock mode the prepared cursor is replaced by the one MakeCursorAtLock builds
                // from the well number and the view Z type.
                if (WellPlateViewerViewModel.GetLockMode(enb.Number))
                {
                    //zストリームロック時は、プロトコルベースの座標でアクセスする
                    cursor_local = WellPlateViewerViewModel.MakeCursorAtLock(enb.Number, viewZImageType);
                }
                else
                {
                    cursor_local.WellIndex = MeasurementSetting.Protocol.GetWellIndex(enb.Number);
                    // A well number the protocol cannot map to an index yields no read.
                    if (!cursor_local.WellIndex.HasValue)
                        return null;

                }
            }
            return GetImage(cursor_local, false);
        }

        /// <summary>
        /// Like DataBaseAccessZStack, only the Z index is set before reading.
        /// </summary>
        private ViewerImageData DataBaseAccessThreeD(ImageCursor cursor_local, int index)
        {
            cursor_local.Zindex = index;
            return GetImage(cursor_local, false);
        }

        /// <summary>
        /// Here index is a key into imageTileDic and into the lock lookup, not a list position.
        /// Like DataBaseAccessImageView, this reader passes true to GetImage.
        /// </summary>
        private ViewerImageData DataBaseAccessThumbnail(ImageCursor cursor_local, int index)
        {
            if (viewZImageType != ZImageType.Slice)
            {
                cursor_local.Zindex = null;
                cursor_local.Mip = viewZImageType == ZImageType.MIP;
                cursor_local.Sum = viewZImageType == ZImageType.SUM;
            }
            else
            {
                if (ThumbnailViewerViewModel.IsOneWellChangeAccess)
                {
                    cursor_local.Mip = false;
                    cursor_local.Sum = false;
                }
                else
                {
                    cursor_local.Zindex = cursor.Zindex;
                    cursor_local.Mip = false;
                    cursor_local.Sum = false;
                }
            }


            if (ThumbnailViewerViewModel.IsOneWellChangeAccess == false)
            {
                if (ThumbnailViewerViewModel.GetLockMode(index))
                {
                    //zストリームロック時は、プロトコルベースの座標でアクセスする
                    cursor_local = ThumbnailViewerViewModel.MakeCursorAtLock(index, viewZImageType);
                }
                else
                {
                    // A tile entry stored as null means nothing is read.
                    var vm = ThumbnailViewerViewModel.imageTileDic[index];
                    if (vm == null)
                        return null;

                    // The well index and well number come from the tile instead of the protocol.
                    cursor_local.WellIndex = vm.EnableWellIndex;
                    cursor_local.WellNumber = vm.W;
                }
            }

            return GetImage(cursor_local, true);
        }
    }
}
