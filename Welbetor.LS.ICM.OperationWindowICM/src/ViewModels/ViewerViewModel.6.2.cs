/*
 * Prepares and routes database reads for the viewer tabs, and turns stored detection regions into
 * drawable view models. The pre-access step picks the area and the field indexes that the area
 * viewer needs. GetImage chooses between in-memory preview data and the image database, based on
 * viewer mode and recording mode, and can attach regions. Four lookup tables keyed by the selected
 * tab send the pre-update, fetch, display and post-update steps to each child viewer.
 * CreateRegionViewModelList maps a Z value onto its position in the analysis Z series, filters
 * regions by Z target and styles each one from the region adjustment settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.ImageLib.Images;
using System.Windows;
using Welbetor.LS.ICM.UI;
using System.Windows.Media;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Infrastructure.Numbering;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.DataAccessLayer;
using System.Data;
using Welbetor.LS.ICM.ImageLib.Enums;
using Welbetor.LS.ICM.Controls.ViewLib;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Model.Events;
using Welbetor.LS.ICM.Gala.Messaging;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// ビューワ画面のViewModel
    /// </summary>
    public partial class ViewerViewModel : ViewModelBase
    {
        #region プロパティ
        /// <summary>
        /// エリアビューワのデータベースアクセス前処理
        /// </summary>
        private void PreProcessDataBaseAccessArea(ImageCursor cursor_local)
        {
            // area stays null and fieldIndexes stays empty when no branch below matches, so the
            // area viewer then receives a null area and no fields.
            Area area = null;
            List<int> fieldIndexes = new List<int>();


            //撮影条件がない場合
            if (MeasurementSetting == null)
            {
                // The area viewer's data is cleared here, but the assignments at the end still run
                // and pass it the null area and the empty field list.
                AreaViewerViewModel.AreaViewerDataClear();
            }
            else if (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline ||
                this.MeasurementViewModel.RecordingMode == ERecordingMode.PartialDetach || this.MeasurementViewModel.RecordingMode == ERecordingMode.PartialAttach)
            {
                // On any exception the area viewer is cleared, but execution goes on to the final
                // assignments with whatever area and fieldIndexes held when the failure happened.
                try
                {
                    Wells dataWells = MeasurementSetting.Protocol.Wells;
                    Well temp = null;

                    //各ウェルに条件が与えられているとき
                    if (!MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
                    {
                        // The cursor's well index is 1-based and defaults to 1. It picks an entry
                        // from the enabled-well list, whose ArrayIndex then selects the protocol
                        // well; for example, WellIndex 3 reads ListEnabledWells[2].ArrayIndex.
                        temp = dataWells[ListEnabledWells[cursor_local.WellIndex.GetValueOrDefault(1) - 1].ArrayIndex];
                    }
                    else
                    {
                        // When all wells share one setting, the shared well definition is used
                        // whatever well the cursor points at.
                        temp = MeasurementSetting.Protocol.Wells.SameSetting;
                    }

                    // Converts the 1-based area index to a 0-based list index; a missing index
                    // means the first area.
                    int areaIndex = this.cursor.AreaIndex.GetValueOrDefault(1) - 1;
                    area = temp.Areas[areaIndex];
                    fieldIndexes = temp.GetSerialFieldIndexesOnArea(area);
                }
                catch (Exception)
                {
                    AreaViewerViewModel.AreaViewerDataClear();
                }
            }
            else if (this.MeasurementViewModel.RecordingMode == ERecordingMode.PreviewAtLeastOnce || this.MeasurementViewModel.RecordingMode == ERecordingMode.PreviewSingle || this.MeasurementViewModel.RecordingMode == ERecordingMode.PreviewSingleArea)
            {
                // Preview recordings use the protocol's single area with only field 1.
                area = MeasurementSetting.Protocol.OneArea;
                fieldIndexes.Add(1);
            }
            else if (this.MeasurementViewModel.RecordingMode == ERecordingMode.Pickup)
            {
                // Pickup lists every field of the preview area as 1-based indexes; for example, 4
                // fields give 1, 2, 3, 4.
                area = this.previewArea;
                for (int i = 1; i <= area.Fields.Count; i++)
                {
                    fieldIndexes.Add(i);
                }
            }
            // These three assignments run on every path, including the cleared and unmatched
            // cases, so the area viewer always gets fresh values and the flag set.
            AreaViewerViewModel.DataBaseArea = area;
            AreaViewerViewModel.FieldIndexes = fieldIndexes;
            AreaViewerViewModel.IsDataBaceAcessFlag = true;
        }

        /// <summary>
        /// Maps each tab to the step run before its database images arrive; PastMap refreshes image
        /// descriptions with null, and Measurement does nothing.
        /// </summary>
        private Dictionary<ViewerTabSelection, Action> PreDataBaseImageUpdateDic
        {
            get
            {
                if (this.preDataBaseImageUpdateDic == null)
                {
                    // Built once and cached in the field; the lambdas capture this, so each child
                    // view model property is read when the action runs, not when the table is
                    // built.
                    this.preDataBaseImageUpdateDic = new Dictionary<ViewerTabSelection, Action>()
                    { 
                        { ViewerTabSelection.ImageView, () => { LiveViewerViewModel.PreDataBaseImageUpdate();} },
                        { ViewerTabSelection.ZStack, () => { ZstackViewerViewModel.PreDataBaseImageUpdate();} },
                        { ViewerTabSelection.Channel, () => { ChannelViewerViewModel.PreDataBaseImageUpdate();} },
                        { ViewerTabSelection.Area, () => { AreaViewerViewModel.PreDataBaseImageUpdate();} },
                        { ViewerTabSelection.WellPlate, () => { WellPlateViewerViewModel.PreDataBaseImageUpdate();} },
                        { ViewerTabSelection.ThreeD, () => { SurfaceViewerViewModel.PreDataBaseImageUpdate();} },
                        { ViewerTabSelection.Thumbnail, () => { ThumbnailViewerViewModel.PreDataBaseImageUpdate(); } },
                        { ViewerTabSelection.PastMap, () => { UpdateImageDescriptionViews(null);} },
                        { ViewerTabSelection.Measurement, () =>{} }
                    };
                }
                return this.preDataBaseImageUpdateDic;
            }
        }


        /// <summary>
        /// ビューワービューのデータベースアクセスするための辞書
        /// </summary>
        private Dictionary<ViewerTabSelection, Func<ImageCursor, int, ViewerImageData>> DataBaseAccessDic
        {
            get
            {
                if (this.dataBaseAccessDic == null)
                {
                    // Every fetch takes the cursor and an index, but ImageView and Channel ignore
                    // the index. There is no entry for PastMap or Measurement, so an indexer
                    // lookup with those keys throws KeyNotFoundException.
                    this.dataBaseAccessDic = new Dictionary<ViewerTabSelection, Func<ImageCursor, int, ViewerImageData>>()
                    { 
                        { ViewerTabSelection.ImageView, (cursor, index) => DataBaseAccessImageView(cursor) },
                        { ViewerTabSelection.ZStack, (cursor, index) => DataBaseAccessZStack(cursor,index) },
                        { ViewerTabSelection.Channel, (cursor, index) => DataBaseAccessChannel(cursor) },
                        { ViewerTabSelection.Area, (cursor, index) => DataBaseAccessArea(cursor,index) },
                        { ViewerTabSelection.WellPlate, (cursor, index) => DataBaseAccessWellPlate(cursor,index) },
                        { ViewerTabSelection.Thumbnail, (cursor, index) => DataBaseAccessThumbnail(cursor,index) },
                        { ViewerTabSelection.ThreeD, (cursor, index) => DataBaseAccessThreeD(cursor,index) }
                    };
                }
                return this.dataBaseAccessDic;
            }
        }

        /// <summary>
        /// データベースから取得したデータをビューワに表示するための辞書
        /// </summary>
        private Dictionary<ViewerTabSelection, Action<List<YCVImage>, List<YRegions>, int, int?, int[]>> DataBaseImageUpdateDic
        {
            get
            {
                if (this.dataBaseImageUpdateDic == null)
                {
                    // The job index, Z index and Z series are forwarded only where a viewer uses
                    // them. The ZStack entry needs a non-null zIndex, because .Value throws
                    // InvalidOperationException otherwise; Channel uses only the images.
                    this.dataBaseImageUpdateDic = new Dictionary<ViewerTabSelection, Action<List<YCVImage>, List<YRegions>, int, int?, int[]>>()
                    { 
                        { ViewerTabSelection.ImageView, (images, regions, joBIndex, zIndex, zSeries) => LiveViewerViewModel.DataBaseImageUpdate(images, regions, zIndex, zSeries) },
                        { ViewerTabSelection.ZStack, (images, regions, joBIndex, zIndex, zSeries) => ZstackViewerViewModel.DataBaseImageUpdate(images, zIndex.Value) },
                        { ViewerTabSelection.Channel, (images, regions, joBIndex, zIndex, zSeries) => ChannelViewerViewModel.DataBaseImageUpdate(images) },
                        { ViewerTabSelection.Area, (images, regions, joBIndex, zIndex, zSeries) => AreaViewerViewModel.DataBaseImageUpdate(images, regions, zIndex , joBIndex, zSeries) },
                        { ViewerTabSelection.WellPlate, (images, regions, joBIndex, zIndex, zSeries) => WellPlateViewerViewModel.DataBaseImageUpdate(images, joBIndex) },
                        { ViewerTabSelection.ThreeD, (images, regions, joBIndex, zIndex, zSeries) => SurfaceViewerViewModel.DataBaseImageUpdate(images,regions, joBIndex, zSeries) },
                        { ViewerTabSelection.Thumbnail, (images, regions, joBIndex, zIndex, zSeries) => ThumbnailViewerViewModel.DataBaseImageUpdate(images, regions, joBIndex, zIndex, zSeries) },
                        { ViewerTabSelection.PastMap, (images, regions, joBIndex, zIndex, zSeries) => { } },
                        { ViewerTabSelection.Measurement, (images, regions, joBIndex, zIndex, zSeries) =>{} }                    };
                }
                return this.dataBaseImageUpdateDic;
            }
        }

        private Dictionary<ViewerTabSelection, Action> PostProcessDataBaseAccessDic
        {
            get
            {
                if (this.posteProcessDataBaseAccessDic == null)
                {
                    // Counterpart of the pre-update table, run after the images are shown; it is
                    // also cached after first use, and PastMap and Measurement do nothing.
                    this.posteProcessDataBaseAccessDic = new Dictionary<ViewerTabSelection, Action>()
                    { 
                        { ViewerTabSelection.ImageView, () => { LiveViewerViewModel.PostDataBaseImageUpdate();} },
                        { ViewerTabSelection.ZStack, () => { ZstackViewerViewModel.PostDataBaseImageUpdate();} },
                        { ViewerTabSelection.Channel, () => { ChannelViewerViewModel.PostDataBaseImageUpdate();} },
                        { ViewerTabSelection.Area, () => { AreaViewerViewModel.PostDataBaseImageUpdate();} },
                        { ViewerTabSelection.WellPlate, () => { WellPlateViewerViewModel.PostDataBaseImageUpdate(); } },
                        { ViewerTabSelection.ThreeD, () => { SurfaceViewerViewModel.PostDataBaseImageUpdate();} },
                        { ViewerTabSelection.Thumbnail, () => { ThumbnailViewerViewModel.PostDataBaseImageUpdate(); } },
                        { ViewerTabSelection.PastMap, () => {} },
                        { ViewerTabSelection.Measurement, () =>{} }

                    };
                }
                return this.posteProcessDataBaseAccessDic;
            }
        }

        /// <summary>
        /// 指定したカーソルに対応する画像を取得する
        /// </summary>
        /// <param name="cursor">画像を取得するカーソル</param>
        /// <returns>対応する画像</returns>
        private ViewerImageData GetImage(ImageCursor cursor, bool isReadRegion)
        {
            // The returned object is never null, but its Images may be null when no case below
            // loads any.
            var retImages = new ViewerImageData();
            List<YCVImage> images = null;

            if (this.ViewerMode == ViewerMode.Preview)
            {
                // In preview, the source of images depends on the current recording-mode status.
                var currentMode = this.measurementContextViewModel.RecordingMode.Status;
                switch (currentMode)
                {
                    case ERecordingMode.PreviewAtLeastOnce:
                    case ERecordingMode.PreviewSingle:
                    case ERecordingMode.PreviewSingleArea:
                        // Preview recordings are read from in-memory preview data, not the
                        // database, and never carry regions.
                        images = this.measurementPreviewData.GetImage(cursor);
                        break;

                    case ERecordingMode.WellScan:
                    case ERecordingMode.Pickup:
                        images = this.GetImageFromImageDataBase(cursor);
                        break;

                    case ERecordingMode.PartialAttach:
                    case ERecordingMode.PartialDetach:
                        images = this.GetImageFromImageDataBase(cursor);
                        // Regions are read only when requested, when an analysis protocol exists
                        // and when the analysis mode is not None. ZSeries is taken from the
                        // analysis sequence so that region Z indexes can later be mapped to Z
                        // values.
                        if (isReadRegion && this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol != null && MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != EAnalysisMode.None)
                        {
                            var regions = this.GetYRegions(cursor, this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList);
                            retImages.Regions = regions;
                            retImages.ZSeries = this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
                        }
                        break;

                    // Any other recording mode leaves images null.
                    default:
                        break;
                }
            }
            else
            {
                // Outside preview, images always come from the database; this region check also
                // tests measurement for null before using it.
                images = this.GetImageFromImageDataBase(cursor);

                if (isReadRegion && this.measurement != null && this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol != null &&
                    MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != EAnalysisMode.None)
                {
                    var regions = this.GetYRegions(cursor, this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList);
                    retImages.Regions = regions;
                    retImages.ZSeries = this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
                }
            }
            retImages.Images = images;

            return retImages;
        }

        /// <summary>
        /// 指定したカーソルに対応する検出物を取得する
        /// </summary>
        /// <param name="cursor">画像を取得するカーソル</param>
        /// <returns>対応する画像</returns>
        private List<YRegions> GetYRegions(ImageCursor cursor, List<ObjectDetectSetting> objectDetectSetting)
        {
            // Returns null when no region database was recorded, which callers treat as having no
            // regions.
            if (this.measurement.RecordingItems.RegionDataBase == null)
            {
                return null;
            }

            return this.measurement.RecordingItems.RegionDataBase.GetYRegions(cursor, objectDetectSetting);
        }

        /// <summary>
        /// 指定したリージョン配列とZ高さからリージョンのビューモデルのコレクションを作成します。
        /// </summary>
        /// <param name="regionsArray">リージョン</param>
        /// <param name="targetZIndex">対象Z高さ位置</param>
        /// <returns>Z高さ位置に合致するリージョンビューモデルのリスト</returns>
        internal RegionsViewModel CreateRegionViewModelList(List<YRegions> regionsArray, int? targetZIndex, ZImageType viewZImageType, int[] zseries)
        {
            // Returns null when there is no region list, or when both the list and the region
            // adjustment items are empty.
            if (regionsArray == null || ((regionsArray.Count == 0) && (this.RegionAdjustViewModel.RegionItems.Count == 0)))
            {
                return null;
            }

            // zseries holds actual Z values, and targetZIndex is converted from a value to its
            // 1-based position. With zseries {2,4,6}, a target of 4 becomes 2, and a target of 5
            // is not in the list, so null is returned.
            if (zseries != null)
            {
                if (targetZIndex != null)
                {
                    if (!zseries.Contains((int)targetZIndex.Value))
                    {
                        return null;
                    }
                    targetZIndex = zseries.ToList().IndexOf((int)targetZIndex.Value) + 1;
                }
                else
                {
                    // With no target, the position of the smallest Z value is used; {6,2,4} gives
                    // 2.
                    int minValue = zseries.Min();
                    targetZIndex = zseries.ToList().IndexOf(minValue) + 1;
                }
            }


            var regions = new RegionsViewModel(AppModel.CurrentInstance.SettingProvider.System.OtherSystemParameters.IsCheckDisplayDPI);
            var brushes = RegionAdjustViewModel.RegionColorTable;
            // With a single Z plane every region is kept; otherwise only regions whose ZTarget is
            // among the targets mapped from the viewed Z image type are kept.
            var enableRegions = regionsArray.Where(x => { return (this.Z_Max == 1) || viewZImageConvertZTargetTypeDic[viewZImageType].Contains(x.ZTarget); });//撮影条件で選択したチャンネル(観察モード)の挙げられたリージョンのみが描かれる
            if (enableRegions.Count() == 0) { return null; }
            // Flattens the nested collections, pairing each region with its parent YRegions so
            // that the parent and its link trees stay reachable.
            foreach (var item in enableRegions.SelectMany(x => x, (x, region) => new { regions = x, region }))
            {
                // Styling comes from the adjustment item whose Object matches the region's
                // ObjectID, falling back to the first item. SingleOrDefault throws if two items
                // share an ObjectID.
                var current = this.RegionAdjustViewModel.RegionItems.SingleOrDefault(x => x.Object == item.region.ObjectID);
                if (current == null && this.RegionAdjustViewModel.RegionItems.Count > 0)
                {
                    current = this.RegionAdjustViewModel.RegionItems.First();
                }

                // In multi-color mode the brush is picked by label modulo the color table length;
                // label 10 with 8 brushes gives brushes[2]. ZIndex defaults to 1 when there is no
                // target.
                var regionModel = new RegionViewModel()
                {
                    SourceObject = item.region,
                    ParentSource = item.regions,
                    LinkTreeSource = item.regions.LinkTrees,
                    ZIndex = targetZIndex.HasValue ? targetZIndex.Value : 1,
                    OutlineBrush = current.IsMultiColor ? brushes[item.region.Label % (uint)brushes.Length] : current.Brush,
                    IsFill = current.IsFill,
                    Visibility = current.Visibility,
                    StrokeThickness = current.StrokeThickness,
                    Opacity = current.Opacity
                };
                //リンク定義を対応付ける
                if (item.regions.LinkTrees != null)
                {
                    var linkTrees = item.regions.LinkTrees;
                    // Each entry maps a link node name to the name of the detection that feeds it.
                    foreach (KeyValuePair<string, string> nodeNameToNodeName in item.regions.LinkTrees.LinkNameToDetectNameDic)
                    {
                        // A failure in one entry's lookups, such as a node name missing from
                        // NodePath or TreeFromNodeOIDDic, is ignored and the next entry is
                        // processed.
                        try
                        {
                            // Only nodes fed by the detection that produced this region are
                            // linked.
                            if (nodeNameToNodeName.Value == regionModel.ParentSource.ObjectName)
                            {//同じ手法の場合のみが処理を行う
                                string nodeName = nodeNameToNodeName.Key;
                                List<int> nodePath = linkTrees.NodePath[nodeName];
                                Dictionary<int, LinkTree> labelToLinkTree = linkTrees.TreeFromNodeOIDDic[nodeName];
                                // Regions whose label has no link-tree entry keep no tree name and
                                // no linked IDs.
                                if (labelToLinkTree.ContainsKey((int)regionModel.SourceObject.Label))
                                {
                                    var linkTree = labelToLinkTree[(int)regionModel.SourceObject.Label];
                                    regionModel.TreeName = linkTree.Name;
                                    regionModel.LinkedID.Add(labelToLinkTree[(int)regionModel.SourceObject.Label].ObjectID);
                                }
                            }
                        }
                        catch { }
                    }
                }

                regions.Add(regionModel);
            }
            return regions;
        }

        #endregion

    }
}
