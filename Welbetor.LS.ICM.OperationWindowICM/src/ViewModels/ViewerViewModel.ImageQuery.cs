/*
 * Loads the images the viewer shows and prepares each tab's view and each channel's contrast
 * histogram from them. GetImage picks the preview data or the image database based on the viewer
 * mode and recording mode, and can also read analysis regions. MakeLocalImageCursor copies the
 * shared cursor, and refreshes Z_Max, so that a query works on its own copy. Tab-keyed
 * dictionaries of delegates route each query through four steps on the matching child view model:
 * a pre-update, a database read, an image update and a post-update; each dictionary is built on
 * first use and then cached. UpdateCotrast rebuilds every channel's histogram and merges several
 * images per channel by sampling them through GetCotrastCalcData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{

    public partial class ViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// For each protocol channel, takes that channel's non-null images and redraws the
        /// channel's histogram. A channel with no images keeps its old plot. With one image, its
        /// data is used as is; with several, the sampled merge keeps the histogram input close to
        /// the size of one image.
        /// </summary>
        private void UpdateCotrast(IEnumerable<YCVImage> images)
        {
            foreach (var ch in this.MeasurementSetting.Protocol.ChannelList)
            {
                // The Where query is lazy, so it is evaluated again by each Count and First call
                // below.
                var channelImages = images.Where(img => img != null && img.Description.ChannelNumber == ch.Number);
                if (channelImages.Count() == 0)
                {
                    continue;
                }
                var calcData = channelImages.Count() == 1 ? channelImages.First().Data : GetCotrastCalcData(channelImages);
                // Single throws if there is no presentation parameter for this channel number or
                // more than one, so exactly one must exist per channel.
                var targetChannel = this.ChannelImagePresentationParams.Single(prm => prm.ChannelNumber == ch.Number);
                // The histogram is sized to the channel's UI width in pixels.
                var histogram = ImageHistogramMaker.MakeUIHistogram(calcData, (int)targetChannel.UIWidth_pixel);
                targetChannel.UpdateHistogramPlotPoints(histogram);
            }
        }

        /// <summary>
        /// Merges several images into one sample array by taking every Nth value of each image,
        /// where N is the number of images with data, so the result stays about one image long.
        /// Each image gives ceil(length / N) values, which is exactly the count of indices 0, N,
        /// 2N… below its length. For example, three 10-pixel images give N = 3, four values each
        /// (indices 0, 3, 6, 9) and a 12-value buffer. Returns an empty array when no image has
        /// data.
        /// </summary>
        public static ushort[] GetCotrastCalcData(IEnumerable<YCVImage> images)
{
    Stopwatch sw = new Stopwatch();
    sw.Start();

    // まずnull画像と空データの画像を除外しておく
    var filteredimages = images.Where(image => image.Data != null);
    // This count sets both the stride and the buffer size below, so both stay consistent with the
    // filtered set.
    var imageCount = filteredimages.Count();
    if (imageCount == 0)
    {
        return new ushort[0];
    }

    // (A) 画像枚数 imageCount
    // (B) 1 画像あたりのデータ長
    // (C) データ長 / (A) を「統合バッファのサイズに近づけたい」ため、各画像から間引きして格納
    int totalLength = 0;
    // With a single image the stride is 1, so every value is copied.
    int reductionRate = imageCount; // 今回の例では imageCount 倍の削減
    // 削減率をどう決めるかは好みですが、ここでは imageCount を使う例を示します

    // 削減率が1画像のデータ長以上なら先頭画像のデータをそのまま使う
    if (reductionRate >= filteredimages.First().Data.Length)
    {
        // This returns the first image's own array, not a new buffer, so a caller that changes the
        // result changes that image's data.
        return filteredimages.First().Data;
    }

    // 1) まず全体のバッファ長を計算
    foreach (var image in filteredimages)
    {
        // 例: Length / imageCount のぶんだけ格納したい
        totalLength += (image.Data.Length / imageCount);
        // あまりが出る場合には +1 するなど調整
        if (image.Data.Length % imageCount > 0)
        {
            // The extra slot matches the stride loop, which also reads the start of the leftover
            // part. This keeps totalLength equal to the number of writes below; for a 10-value
            // image with stride 3, 10 / 3 = 3, plus 1 gives 4.
            totalLength++;
        }
    }

    // 2) そのサイズで統合配列を確保
    ushort[] buffer = new ushort[totalLength];

    // 3) 各画像をループしながら間引きコピー
    int writeIndex = 0;
    // writeIndex runs across all images, so each image's samples follow the previous image's in
    // the order the images are enumerated.
    foreach (var image in filteredimages)
    {
        // reductionRate 分飛ばしながらコピー
        for (int i = 0; i < image.Data.Length; i += reductionRate)
        {
            buffer[writeIndex] = image.Data[i];
            writeIndex++;
        }
    }

    sw.Stop();

    return buffer;
}

        /// <summary>
        /// Copies the shared cursor into a new ImageCursor, so later changes to the shared cursor
        /// do not reach it; Mip and Sum are always off. As a side effect, it may also recompute and
        /// store Z_Max.
        /// </summary>
        internal ImageCursor MakeLocalImageCursor()
        {
            var cursor_local = new ImageCursor();
            cursor_local.WellIndex = cursor.WellIndex;
            cursor_local.WellNumber = cursor.WellNumber;
            cursor_local.TimePointIndex = cursor.TimePointIndex;
            cursor_local.FieldIndex = cursor.FieldIndex;
            cursor_local.AreaIndex = cursor.AreaIndex;
            cursor_local.Zindex = cursor.Zindex;
            cursor_local.Mip = false;
            cursor_local.Sum = false;
            cursor_local.IsPreviewMode = cursor.IsPreviewMode;
            // For measurement results, or a recording that keeps only the last Z series, Z_Max
            // comes from the protocol. It is 1 when there are no settings, spans all sub-items on
            // the well plate tab, and is otherwise taken from the current well's area (Area tab)
            // or field.
            if (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline || this.MeasurementViewModel.RecordingMode == ERecordingMode.ZSeriesImageOnlyLast)
            {
                if (MeasurementSetting == null)
                {
                    this.Z_Max = 1;
                }
                else if (TabSelection == ViewerTabSelection.WellPlate)
                {
                    this.Z_Max = MeasurementSetting.Protocol.GetZStackSlicesFromAllSubItem();
                }
                else if (TabSelection == ViewerTabSelection.Area)
                {
                    this.Z_Max = MeasurementSetting.Protocol.GetZStackSlicesWellAreaIndex(this.W_Current, this.A_Current);
                }
                else
                {
                    this.Z_Max = MeasurementSetting.Protocol.GetZStackSlicesWellFieldIndex(this.W_Current, this.F_Current);
                }
            }
            // In every other mode, the Z_Max stored by an earlier call is reused unchanged.
            cursor_local.ZMax = this.Z_Max;

            // Preview indices are set only in Preview mode during preview-only or live-only
            // recording; every other case clears both.
            if (this.viewerMode == ViewerMode.Preview && (this.MeasurementViewModel.RecordingMode == ERecordingMode.PreViewOnly || this.MeasurementViewModel.RecordingMode == ERecordingMode.LiveImageOnly))
            {
                // If neither the area branch nor the well branch applies, the preview indices keep
                // whatever values a new ImageCursor starts with.
                if (MeasurementSetting.Protocol.SubItemKeyMode == ESubItemKeyMode.Area && this.MeasurementViewModel.CurrentAreaViewModel != null)
                {
                    // Converts the area-local field index to a protocol-wide one; for example,
                    // StartNumber 5 and FieldIndex 2 give 5 - 1 + 2 = 6.
                    cursor_local.PreviewFieldIndex = this.MeasurementViewModel.CurrentAreaViewModel.StartNumber - 1 + cursor.FieldIndex;
                    cursor_local.PreviewWellIndex = null;
                }
                else if (MeasurementSetting.Protocol.SubItemKeyMode == ESubItemKeyMode.Well && MeasurementViewModel.CurrentWell != null)
                {
                    cursor_local.PreviewFieldIndex = null;
                    cursor_local.PreviewWellIndex = this.MeasurementViewModel.CurrentWell.Number;
                }
            }
            else
            {
                cursor_local.PreviewFieldIndex = null;
                cursor_local.PreviewWellIndex = null;
            }

            return cursor_local;
        }

        /// <summary>
        /// Resolves the well and area the shared cursor points at, going through a fresh local
        /// cursor, which also refreshes Z_Max.
        /// </summary>
        public Tuple<Well, Area> GetCurrentWellAndArea()
        {
            var cursor_local = MakeLocalImageCursor();
            return GetCurrentWellAndArea(cursor_local);
        }

        /// <summary>
        /// WellIndex and AreaIndex are 1-based and default to 1 when null. With per-well settings,
        /// WellIndex selects among the enabled wells and ArrayIndex maps that choice to the
        /// protocol's well list; otherwise the shared SameSetting well is used. An index outside
        /// either list throws.
        /// </summary>
        private Tuple<Well, Area> GetCurrentWellAndArea(ImageCursor cursor)
        {
            Well well;
            if (!MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
            {
                var idx = this.ListEnabledWells[cursor.WellIndex.GetValueOrDefault(1) - 1].ArrayIndex;
                well = this.MeasurementSetting.Protocol.Wells[idx];
            }
            else
            {
                well = this.MeasurementSetting.Protocol.Wells.SameSetting;
            }

            var idx_area = cursor.AreaIndex.GetValueOrDefault(1) - 1;
            var area = well.Areas[idx_area];
            return new Tuple<Well, Area>(well, area);
        }

        /// <summary>
        /// Prepares the area viewer before a database read: stores the area and the 1-based field
        /// indexes it should load, then sets its database-access flag. The flag is set on every
        /// path, even when settings are missing or the lookup fails; in those cases the area data
        /// is cleared first and the area can stay null. Modes not listed below leave a null area
        /// and an empty field list.
        /// </summary>
        private void PreProcessDataBaseAccessArea(ImageCursor cursor_local)
        {
            Area area = null;
            var fieldindexes = new List<int>();
            if (MeasurementSetting == null)
            {
                this.AreaViewerViewModel.AreaViewerDataClear();
            }
            else if (this.ViewerMode == ViewerMode.MeasurementResult
                || this.ViewerMode == ViewerMode.MeasurementResultOffline
                || this.MeasurementViewModel.RecordingMode == ERecordingMode.ZSeriesImageOnlyLast
                || this.MeasurementViewModel.RecordingMode == ERecordingMode.TimeSeriesImageOnlyLast
                // A recording's areas are the protocol's, as GetImage reads its images from the image database.
                || this.MeasurementViewModel.RecordingMode == ERecordingMode.Rec)
            {
                // Resolves the well the same way as GetCurrentWellAndArea. Any exception, such as
                // an index out of range, clears the area viewer instead of propagating, so the
                // method still finishes and sets the flag.
                try
                {
                    Well well;
                    if (!MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
                    {
                        var idx = this.ListEnabledWells[cursor_local.WellIndex.GetValueOrDefault(1) - 1].ArrayIndex;
                        well = this.MeasurementSetting.Protocol.Wells[idx];
                    }
                    else
                    {
                        well = this.MeasurementSetting.Protocol.Wells.SameSetting;
                    }

                    var idx_area = cursor.AreaIndex.GetValueOrDefault(1) - 1;
                    area = well.Areas[idx_area];

                    // Fetches the field indexes that belong to the selected area within this well.
                    fieldindexes = well.GetSerialFieldIndexesOnArea(area);
                }
                catch
                {
                    this.AreaViewerViewModel.AreaViewerDataClear();
                }
            }
            else if (this.MeasurementViewModel.RecordingMode == ERecordingMode.LiveImageOnly
                || this.MeasurementViewModel.RecordingMode == ERecordingMode.TimeSeriesImageOnly
                || this.MeasurementViewModel.RecordingMode == ERecordingMode.SinglZSeriesImage
                // The previews (and the idle live view) the program takes, whose images GetImage reads from the preview data.
                || new[] { ERecordingMode.Undetermined, ERecordingMode.Snap, ERecordingMode.Map, ERecordingMode.CurrentArea,
                    ERecordingMode.OneField, ERecordingMode.PreRec, ERecordingMode.ZSearching, ERecordingMode.Stitch }.Contains(this.MeasurementViewModel.RecordingMode))
            {
                // Live and preview-data modes show one field of the protocol's single area.
                area = MeasurementSetting.Protocol.OneArea;
                fieldindexes.Add(1);
            }
            else if (this.MeasurementViewModel.RecordingMode == ERecordingMode.PreViewOnly)
            {
                // Preview-only mode uses the stored preview area, with its fields numbered from 1
                // to its field count.
                area = this.previewArea;
                for (var i = 1; i <= area.Fields.Count; i++)
                {
                    fieldindexes.Add(i);
                }
            }
            AreaViewerViewModel.DataBaseArea = area;
            AreaViewerViewModel.FieldIndexes = fieldindexes;
            this.AreaViewerViewModel.IsDataBaceAcessFlag = true;
        }

        #region dictionary

        /// <summary>
        /// Holds the per-tab step run before a database image update. It is built on first access
        /// and cached in its backing field; the lambdas capture this, so they look up the child
        /// view models at call time. The PastMap entry only refreshes the description views, and
        /// the Measurement entry does nothing.
        /// </summary>
        Dictionary<ViewerTabSelection, Action> PreDataBaseImageUpdateDic
        {
            get
            {
                return this.preDataBaseImageUpdateDic ?? (
                    this.preDataBaseImageUpdateDic = new Dictionary<ViewerTabSelection, Action>()
                    {
                        {ViewerTabSelection.ImageView, () => this.LiveViewerViewModel.PreDataBaseImageUpdate()},
                        {ViewerTabSelection.ZStack, () => this.ZstackViewerViewModel.PreDataBaseImageUpdate()},
                        {ViewerTabSelection.Channel, () => this.ChannelViewerViewModel.PreDataBaseImageUpdate()},
                        {ViewerTabSelection.Area, () => this.AreaViewerViewModel.PreDataBaseImageUpdate()},
                        {ViewerTabSelection.WellPlate, () => this.WellPlateViewerViewModel.PreDataBaseImageUpdate()},
                        {ViewerTabSelection.ThreeD, () => this.SurfaceViewerViewModel.PreDataBaseImageUpdate()},
                        {ViewerTabSelection.Thumbnail, () => this.ThumbnailViewerViewModel.PreDataBaseImageUpdate()},
                        {ViewerTabSelection.PastMap, () => this.UpdateImageDescriptionViews(null)},
                        {ViewerTabSelection.Measurement, () => {} },
                    }
                    );
            }
        }

        /// <summary>
        /// Holds the per-tab database read, which takes the cursor and an index; the ImageView and
        /// Channel entries ignore the index. There is no PastMap or Measurement entry, so reading
        /// those keys with the indexer throws KeyNotFoundException.
        /// </summary>
        Dictionary<ViewerTabSelection, Func<ImageCursor, int, ViewerImageData>> DataBaseAccessDic
        {
            get
            {
                return this.dataBaseAccessDic ?? (
                    this.dataBaseAccessDic = new Dictionary<ViewerTabSelection, Func<ImageCursor, int, ViewerImageData>>()
                    {
                        {ViewerTabSelection.ImageView, (cursor, index) => this.DataBaseAccessImageView(cursor)},
                        {ViewerTabSelection.ZStack, (cursor, index) => this.DataBaseAccessZStack(cursor, index)},
                        {ViewerTabSelection.Channel, (cursor, index) => this.DataBaseAccessChannel(cursor)},
                        {ViewerTabSelection.Area, (cursor, index) => this.DataBaseAccessArea(cursor, index)},
                        {ViewerTabSelection.WellPlate, (cursor, index) => this.DataBaseAccessWellPlate(cursor, index)},
                        {ViewerTabSelection.Thumbnail, (cursor, index) => this.DataBaseAccessThumbnail(cursor, index)},
                        {ViewerTabSelection.ThreeD, (cursor, index) => this.DataBaseAccessThreeD(cursor, index)},
                    }
                    );
            }
        }

        /// <summary>
        /// Holds the per-tab handlers that pass the read images, regions, job index, Z index and Z
        /// series to each child view model, and each handler forwards only the arguments that view
        /// model takes. The ZStack handler needs a non-null Z index, because Value throws on null.
        /// The PastMap and Measurement handlers ignore the data.
        /// </summary>
        Dictionary<ViewerTabSelection, Action<List<YCVImage>, List<YRegions>, int, int?, int[]>> DataBaseImageUpdateDic
        {
            get
            {
                return this.dataBaseImageUpdateDic ?? (
                    this.dataBaseImageUpdateDic = new Dictionary<ViewerTabSelection, Action<List<YCVImage>, List<YRegions>, int, int?, int[]>>()
                    {
                        {
                            ViewerTabSelection.ImageView,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                            LiveViewerViewModel.DataBaseImageUpdate(images, regions, zIndex, zSeries)
                        },
                        {
                            ViewerTabSelection.ZStack,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                            ZstackViewerViewModel.DataBaseImageUpdate(images, zIndex.Value)
                        },
                        {
                            ViewerTabSelection.Channel,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                            ChannelViewerViewModel.DataBaseImageUpdate(images)
                        },
                        {
                            ViewerTabSelection.Area,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                                AreaViewerViewModel.DataBaseImageUpdate(images, regions, zIndex, joBIndex, zSeries)
                        },
                        {
                            ViewerTabSelection.WellPlate,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                                WellPlateViewerViewModel.DataBaseImageUpdate(images, joBIndex)
                        },
                        {
                            ViewerTabSelection.ThreeD,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                            SurfaceViewerViewModel.DataBaseImageUpdate(images, regions, joBIndex, zSeries)
                        },
                        {
                            ViewerTabSelection.Thumbnail,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                                ThumbnailViewerViewModel.DataBaseImageUpdate(images, regions, joBIndex, zIndex, zSeries)
                        },
                        {
                            ViewerTabSelection.PastMap,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                            {
                            }
                        },
                        {
                            ViewerTabSelection.Measurement,
                            (List<YCVImage> images, List<YRegions> regions, int joBIndex, int? zIndex, int[] zSeries) =>
                            {
                            }
                        },
                    }
                    );
            }
        }

        /// <summary>
        /// Holds the per-tab step run after the update, matching the pre-update dictionary key for
        /// key; the PastMap and Measurement entries do nothing.
        /// </summary>
        Dictionary<ViewerTabSelection, Action> PostProcessDataBaseAccessDic
        {
            get
            {
                return this.posteProcessDataBaseAccessDic ?? (
                    this.posteProcessDataBaseAccessDic = new Dictionary<ViewerTabSelection, Action>()
                    {
                        {ViewerTabSelection.ImageView, () => this.LiveViewerViewModel.PostDataBaseImageUpdate()},
                        {ViewerTabSelection.ZStack, () => this.ZstackViewerViewModel.PostDataBaseImageUpdate()},
                        {ViewerTabSelection.Channel, () => this.ChannelViewerViewModel.PostDataBaseImageUpdate()},
                        {ViewerTabSelection.Area, () => this.AreaViewerViewModel.PostDataBaseImageUpdate()},
                        {ViewerTabSelection.WellPlate, () => this.WellPlateViewerViewModel.PostDataBaseImageUpdate()},
                        {ViewerTabSelection.ThreeD, () => this.SurfaceViewerViewModel.PostDataBaseImageUpdate()},
                        {ViewerTabSelection.Thumbnail, () => this.ThumbnailViewerViewModel.PostDataBaseImageUpdate()},
                        {ViewerTabSelection.PastMap, () => {} },
                        {ViewerTabSelection.Measurement, () => {} },
                    }
                    );
            }
        }
        #endregion

        /// <summary>
        /// Reads the images for a cursor into a ViewerImageData and, when isReadRegion is set, also
        /// the analysis regions and Z series. In Preview mode the recording mode decides the
        /// source; outside Preview the image database is always used. Regions are read only when
        /// there is an analysis protocol and the analysis mode is not Undetermined.
        /// </summary>
        private ViewerImageData GetImage(ImageCursor cursor, bool isReadRegion)
        {
            var result = new ViewerImageData();
            List<YCVImage> img = null;
            if (this.ViewerMode == ViewerMode.Preview)
            {
                // The recording mode comes from the measurement context's status, cast to the
                // model's recording mode enum.
                var ERecordingMode = (Welbetor.LS.ICM.Model.Models.ERecordingMode)measurementContextViewModel.RecordingMode.Status;
                switch (ERecordingMode)
                {
                    case ERecordingMode.LiveImageOnly:
                    case ERecordingMode.TimeSeriesImageOnly:
                    case ERecordingMode.SinglZSeriesImage:
                    // The previews (and the idle live view) the program takes: their images are in the preview data.
                    case ERecordingMode.Undetermined:
                    case ERecordingMode.Snap:
                    case ERecordingMode.Map:
                    case ERecordingMode.CurrentArea:
                    case ERecordingMode.OneField:
                    case ERecordingMode.PreRec:
                    case ERecordingMode.ZSearching:
                    case ERecordingMode.Stitch:
                        img = measurementPreviewData.GetImage(cursor);
                        break;
                    // During a running measurement or in preview-only mode, images come from the
                    // database, but regions are never read.
                    case ERecordingMode.ExecutingMeasurement:
                    case ERecordingMode.PreViewOnly:
                        img = this.GetImageFromImageDataBase(cursor);
                        break;
                    case ERecordingMode.TimeSeriesImageOnlyLast:
                    case ERecordingMode.ZSeriesImageOnlyLast:
                    // A recording writes the measurement's image database (its Image folders, not the Preview folder
                    // the live images' cursor names), and its regions once analysed.
                    case ERecordingMode.Rec:
                        // This clears the preview flag on the caller's cursor, not on a copy, so
                        // this lookup, the region read and any later use of that cursor all target
                        // measurement images.
                        cursor.IsPreviewMode = false;
                        img = this.GetImageFromImageDataBase(cursor);
                        if (isReadRegion)
                        {
                            if (measurement.Protocol.MeasurementProtocol.AnalysisProtocol != null && MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != Welbetor.LS.ICM.Model.Models.EAnalysisMode.Undetermined)
                            {
                                var listRegion = this.GetYRegions(cursor, measurement.Protocol.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList);
                                result.Regions = listRegion;
                                result.ZSeries = measurement.Protocol.MeasurementProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
                            }
                        }
                        break;
                }
            }
            else
            {
                img = this.GetImageFromImageDataBase(cursor);
                // Outside Preview, reading regions also requires a loaded measurement.
                if (isReadRegion && measurement != null)
                {
                    if (measurement.Protocol.MeasurementProtocol.AnalysisProtocol != null && MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != Welbetor.LS.ICM.Model.Models.EAnalysisMode.Undetermined)
                    {
                        var listRegion = this.GetYRegions(cursor, measurement.Protocol.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList);
                        result.Regions = listRegion;
                        result.ZSeries = measurement.Protocol.MeasurementProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
                    }
                }
            }
            // Images stays null when Preview mode meets a recording mode that has no case above.
            result.Images = img;
            return result;
        }

        /// <summary>
        /// Returns null when the measurement has no region database; otherwise asks that database
        /// for the regions that match the cursor and the object-detection settings.
        /// </summary>
        private List<YRegions> GetYRegions(ImageCursor cursor, List<ObjectDetectSetting> objectDetectSetting)
        {
            if (measurement.RecordingItems.RegionDataBase == null)
            {
                return null;
            }
            return measurement.RecordingItems.RegionDataBase.GetYRegions(cursor, objectDetectSetting);
        }
    }
}
