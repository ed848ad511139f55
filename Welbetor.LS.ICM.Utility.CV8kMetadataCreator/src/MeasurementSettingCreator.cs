/*
 * Builds the measurement-setting metadata for one plate from a measurement protocol, its imaging
 * result, the equipment configuration and the plate product. Create fills one timeline (period and
 * interval, enabled wells, and a point sequence of fixed positions, partial tiles or cell
 * counting), then the light sources, the channels and finally the acquisition actions. That order
 * is required, because channels refer to light sources by list position and the soft-focus action
 * refers to the last channel. When soft focus is enabled, an extra light source and channel
 * carrying the ImageAF_ prefix are appended last, and the public helpers use that prefix to find
 * or skip them. When channels of the same index are split, each protocol channel is repeated once
 * per output kind (slice, projection, sum), with channel-number offsets that SetChannel and the 3D
 * action builders compute the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.BTS.Measurement.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using ImagingProtocol = Welbetor.LS.ICM.Models.ModelData.Schema.ImagingProtocol;
using Channel = Welbetor.LS.ICM.Models.ModelData.Schema.Channel;
using ChannelList = Welbetor.LS.ICM.Models.ModelData.Schema.ChannelList;
using LightSourceList = Welbetor.LS.BTS.Measurement.Data.LightSourceList;
using R104_TimelapsSetting = Welbetor.LS.ICM.Models.ModelData.Schema.R104.TimelapsSetting;
using ETimelapseSelectType = Welbetor.LS.ICM.Models.ModelData.Schema.R104.ETimelapseSelectType;
using System.Windows.Media;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using System.Text;

namespace Welbetor.LS.ICM.Utility.CV8kMetadataCreator
{
  /// <summary>
  /// 測定設定生成.
  /// </summary>
  public class MeasurementSettingCreator
  {
        #region private static fields

        /// <summary>
        /// 色変換用.
        /// </summary>
        private static ColorConverter colorConverter = new ColorConverter();

        /// <summary>
        /// ImageAF用のプレフィックス.
        /// </summary>
        private static string imageAFPrefix = "ImageAF_";

        #endregion

        #region public static methods

        /// <summary>
        /// 測定設定ファイルを生成する.
        /// </summary>
        /// <param name="parameter">変換生成パラメータ.</param>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="result">撮像結果.</param>
        /// <param name="equip">装置構成情報.</param>
        /// <param name="wpp">Well寸法情報.</param>
        /// <returns>測定設定ファイルの要素.</returns>
        public static MeasurementSetting Create(
            CV8kMetadataCreateParameter parameter,
            MeasurementProtocol protocol,
            ImagingResult result,
            EquipmentConfiguration equip,
            WellPlateProduct wpp)
        {
            // The plate product supplies the ID and the column and row counts; Application is left
            // empty.
            MeasurementSetting xmlData = new MeasurementSetting()
            {
                Version = 1.0m,
                ProductID = wpp.ProductID,
                Application = "",
                Columns = wpp.Columns,
                Rows = wpp.Rows,
            };

            // Only one timeline is produced, and its period and interval come from the protocol's
            // timelapse setting.
            Timeline timelineData = CreateTimeline(protocol);
            xmlData.Timelapse.Timeline.Add(timelineData);

            SetWellSequence(timelineData.WellSequence, protocol.ImagingProtocol.Wells);
            SetPointSequence(timelineData.PointSequence, protocol, result);

            // Light sources must be filled before channels: CreateChannel looks up each channel's
            // light source name by position in this list, and the soft-focus light source appended
            // last sits at the index equal to the protocol channel count.
            SetLightSource(xmlData.LightSourceList, protocol);
            SetChannel(parameter, xmlData.ChannelList, xmlData.LightSourceList, protocol, equip);

            // Actions come last because the soft-focus action takes the Ch of the last entry in
            // the channel list built above, which is the ImageAF channel when soft focus is
            // enabled.
            SetAction(parameter, timelineData.ActionList, xmlData.ChannelList, protocol);

            return xmlData;
        }

        /// <summary>
        /// プロトコル名を取得する.
        /// </summary>
        /// <param name="plateID">Plate ID.</param>
        /// <returns>プロトコル名.</returns>
        public static string GetProtocolName(string plateID)
        {
            // A null or empty plate ID falls back to a fixed default name; any other ID is
            // returned unchanged.
            if (string.IsNullOrEmpty(plateID))
            {
                return "MeasurementProtocol";
            }

            return plateID;
        }
        /// <summary>
        /// ImageAFのチャンネルインデックスを取得する.
        /// </summary>
        /// <param name="chSetting">チャンネル情報.</param>
        /// <returns>ImageAFのチャンネルインデックス.</returns>
        public static int GetImageAFChIndex(Welbetor.LS.BTS.Measurement.Data.ChannelList chSetting)
        {
            // At most one channel may carry the ImageAF prefix, since SingleOrDefault throws
            // InvalidOperationException if two do.
            Welbetor.LS.BTS.Measurement.Data.Channel target = chSetting.Channel.SingleOrDefault(item => item.Target.StartsWith(imageAFPrefix));
            // Without an ImageAF channel, the next free number is returned: with four channels the
            // result is 5. SetChannel calls this before appending the ImageAF channel, so it uses
            // the result to number that channel.
            return (target != null) ? target.Ch : (chSetting.Channel.Count + 1);
        }
        /// <summary>
        /// 測定メタデータから生タイルタグデータへのチャンネルペアを作成する.
        /// </summary>
        /// <param name="cqList">チャンネル設定.</param>
        /// <param name="cvList">チャンネル設定(測定メタデータ情報).</param>
        /// <returns>ペア情報.</returns>
        public static List<Tuple<Channel, Welbetor.LS.BTS.Measurement.Data.Channel>> CreateMeasurementChPair(ChannelList cqList, Welbetor.LS.BTS.Measurement.Data.ChannelList cvList)
        {
            var ret = new List<Tuple<Channel, Welbetor.LS.BTS.Measurement.Data.Channel>>();

            // ImageAF channels are skipped, so only acquisition channels are paired.
            var target = cvList.Channel.Where(item => !item.Target.StartsWith(imageAFPrefix));
            foreach (var item in target)
            {
                // The modulo cycles through cqList in the order SetChannel emitted the copies of
                // each protocol channel. With two protocol channels and four non-ImageAF metadata
                // channels (slice and MIP copies), the pairs use cq0, cq1, cq0, cq1. cqList must
                // be non-empty once any channel reaches this line, or the modulo throws
                // DivideByZeroException.
                ret.Add(new Tuple<Channel, Welbetor.LS.BTS.Measurement.Data.Channel>(cqList[ret.Count % cqList.Count], item));
            }

            return ret;
        }

        #region Timeline

        /// <summary>
        /// タイムラインを作成する.
        /// </summary>
        /// <param name="protocol">測定プロトコル情報.</param>
        /// <returns>XMLオブジェクト情報.</returns>
        private static Timeline CreateTimeline(MeasurementProtocol protocol)
        {
            // Name, start time and colour are fixed; only period and interval depend on the
            // protocol.
            Timeline timeline = new Timeline()
            {
                Name = "Time Line 1",
                InitialTime = 0,
                Color = "#ff44ee66",
                OverrideExpectedTime = true,
            };

            // The total field count scales the period in the non-split timelapse case below.
            int fieldCount = ImagingProtocol.GetTotalField(protocol.ImagingProtocol);

            int period = 1;
            int interval = 1;
            GetPeriodAndInterval(protocol.ImagingProtocol.TimelapsSetting, fieldCount, out period, out interval);

            timeline.Period = period;
            timeline.Interval = interval;
            // The expected time is set to one interval.
            timeline.ExpectedTime = timeline.Interval;

            return timeline;
        }
        /// <summary>
        /// Timelineの周期情報と、データ取得間での休止間隔を取得する.
        /// </summary>
        /// <param name="timeSetting">測定プロトコル情報.</param>
        /// <param name="fieldCount">画像枚数.</param>
        /// <param name="period">周期(単位:msec).</param>
        /// <param name="interval">Timeline実行中における、データ取得間での休止間隔(単位:msec).</param>
        private static void GetPeriodAndInterval(R104_TimelapsSetting timeSetting, int fieldCount, out int period, out int interval)
        {
            // In the Split case, an Interval of 2.5 s with 4 iterations gives period round(10.0) =
            // 10 and interval round(2.5) = 3, because midpoints round away from zero.
            if (timeSetting.TimelapseSelectType == ETimelapseSelectType.Split)
            {
                double intervalSec = timeSetting.Interval.TotalSeconds;
                period = (int)Math.Round(intervalSec * timeSetting.Iteration, MidpointRounding.AwayFromZero);
                interval = (int)Math.Round(intervalSec, MidpointRounding.AwayFromZero);
            }
            else
            {
                // Every other select type multiplies TotalPeriod's seconds by the field count, and
                // interval equals period: 1.5 s over 3 fields gives round(4.5) = 5 for both.
                period = (int)Math.Round(timeSetting.TotalPeriod.TotalSeconds * fieldCount, MidpointRounding.AwayFromZero);
                interval = period;
            }

            // Zero or negative results, such as from a zero interval or no fields, are raised to
            // 1, so neither value is ever below 1.
            period = (period > 0) ? period : 1;
            interval = (interval > 0) ? interval : 1;
        }
        /// <summary>
        /// WellSequence情報を設定する.
        /// </summary>
        /// <param name="wellSequence">WellSequenceオブジェクト.</param>
        /// <param name="wells">Well情報.</param>
        private static void SetWellSequence(WellSequence wellSequence, Wells wells)
        {
            wellSequence.IsSelected = true;
            // Ignored or disabled wells are left out, and each remaining well becomes a target in
            // protocol order.
            IEnumerable<Well> target = wells.Where(item => (!item.IsIgnore) && (item.IsEnabled));
            foreach (var well in target)
            {
                TargetWell targetWell = new TargetWell()
                {
                    Column = well.Column,
                    Row = well.Row,
                    Value = true,
                };

                wellSequence.TargetWell.Add(targetWell);
            }
        }
        /// <summary>
        /// PointSequence情報を設定する.
        /// </summary>
        /// <param name="pointSequence">PointSequenceオブジェクト.</param>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="result">撮像結果.</param>
        private static void SetPointSequence(PointSequence pointSequence, MeasurementProtocol protocol, ImagingResult result)
        {
            int overlapPixel;
            Well checkWell;
            // The returned string names the mode and also selects which builder runs below.
            // checkWell is null only in the CellCount case, which does not use it.
            pointSequence.Method = GetPointSequenceMethod(protocol, result, out overlapPixel, out checkWell);

            if (pointSequence.Method == "FixedPosition")
            {
                SetFixedPosition(pointSequence, checkWell);
            }
            else if (pointSequence.Method == "PartialTiledPosition")
            {
                SetPartialTile(pointSequence, checkWell, result, overlapPixel);
            }
            else
            {
                SetCellCount(pointSequence);
            }
        }
        /// <summary>
        /// PointSequenceのモードを取得する.
        /// </summary>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="result">撮像結果.</param>
        /// <param name="overlapPixel">オーバーラップ画素数.</param>
        /// <param name="checkWell">Well情報.</param>
        /// <returns>モード.</returns>
        private static string GetPointSequenceMethod(MeasurementProtocol protocol, ImagingResult result, out int overlapPixel, out Well checkWell)
        {
            overlapPixel = 0;
            string ret;

            Wells wells = protocol.ImagingProtocol.Wells;
            // Fixed or tiled positions need one representative well: the shared setting when every
            // well uses the same one, otherwise the only well. Count() includes ignored and
            // disabled wells, so one active well plus a disabled second one goes to CellCount.
            if (wells.UsesSameSettingParWell || (wells.Count() == 1))
            {
                checkWell = (wells.UsesSameSettingParWell) ? wells.SameSetting : wells.First();
                ret = (UsingPartialTile(protocol, checkWell, result, out overlapPixel)) ? "PartialTiledPosition" : "FixedPosition";
            }
            else
            {
                // Wells with differing settings cannot share one point list, so cell counting is
                // chosen.
                ret = "CellCount";
                checkWell = null;
            }

            return ret;
        }
        /// <summary>
        /// Partial Tile(タイル化撮像)を使用しているのかを判定する.
        /// </summary>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="targetWell">Well情報.</param>
        /// <param name="result">撮像結果.</param>
        /// <param name="overlapPixel">オーバーラップ画素数.</param>
        /// <returns>
        /// true：Partial Tileを使用している.<br/>
        /// false:Partial Tileを使用していない.
        /// </returns>
        private static bool UsingPartialTile(MeasurementProtocol protocol, Well targetWell, ImagingResult result, out int overlapPixel)
        {
            bool areaCheck = false;
            // After the loop, areaCheck is true only if some area has more than one field; an
            // empty Areas leaves it false.
            foreach (var area in targetWell.Areas)
            {
                areaCheck = area.Fields.Count > 1;
                if (areaCheck)
                {
                    // 1個でもスティッチ情報を持っているものがあればOKとする.
                    break;
                }
            }

            // Only the first channel's info is checked, and an empty ChannelInfoList makes First()
            // throw.
            ChannelInfo chInfo = result.ChannelInfoList.First();
            // Tile sizing in SetPartialTile needs either both pixel dimensions or a complete
            // stitch ROI.
            bool pixelCheck = ((chInfo.PixelWidth.HasValue && chInfo.PixelHeight.HasValue) ||
                              (chInfo.StitchROIWidth.HasValue && chInfo.StitchROIHeight.HasValue && chInfo.StitchROITopLeftX.HasValue && chInfo.StitchROITopLeftY.HasValue));

            int dummy;
            // Only the X overlap is kept; the Y value matters only through the equality test
            // inside GetOverlappingPixels.
            bool stitchCheck = GetOverlappingPixels(protocol, result, out overlapPixel, out dummy);

            // All three checks must hold for tiled positions; otherwise fixed positions are used.
            return areaCheck && stitchCheck && pixelCheck;
        }
        /// <summary>
        /// オーバラップピクセル波数(単位:画素)を取得する.
        /// </summary>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="result">撮像結果.</param>
        /// <param name="overlapPixelX">オーバーラップ画素数(X).</param>
        /// <param name="overlapPixelY">オーバーラップ画素数(Y).</param>
        /// <returns>True:オーバーラップ可能である.
        /// False:オーバーラップ不可能.</returns>
        private static bool GetOverlappingPixels(MeasurementProtocol protocol, ImagingResult result, out int overlapPixelX, out int overlapPixelY)
        {
            overlapPixelX = 0;
            overlapPixelY = 0;
            var stitchParam = result.CameraApertureResults.StitchParameter;
            // Overlap is computed only when stitching is enabled but the stitched image itself is
            // not written; in every other case both values stay 0.
            if (stitchParam.IsStitchEnabled && (!stitchParam.IsWritingStitchedImageEnabled))
            {
                ChannelInfo chInfo = result.ChannelInfoList.First();
                // The binning of the first protocol channel is applied to both axes.
                int bin = protocol.ImagingProtocol.ChannelList.First().CameraSetting.Binning;

                if (chInfo.StitchROITopLeftX.HasValue && chInfo.StitchROITopLeftY.HasValue)
                {
                    // The ROI top-left offset is doubled and multiplied by binning: TopLeftX 64
                    // with binning 2 gives 256.
                    overlapPixelX = chInfo.StitchROITopLeftX.Value * bin * 2;
                    overlapPixelY = chInfo.StitchROITopLeftY.Value * bin * 2;
                }
            }

            // X and Y must be equal, and both 0 counts as equal, so disabled stitching or a
            // missing ROI still returns true with an overlap of 0.
            return (overlapPixelX == overlapPixelY);
        }

        /// <summary>
        /// FixedPosition情報を設定する.
        /// </summary>
        /// <param name="pointSequence">PointSequenceオブジェクト.</param>
        /// <param name="targetWell">Well情報.</param>
        private static void SetFixedPosition(PointSequence pointSequence, Well targetWell)
        {
            // All fields of all areas go into this single FixedPosition, in area order and then
            // field order.
            FixedPosition fixedPosition = new FixedPosition()
            {
                IsProportional = false,
            };

            foreach (var area in targetWell.Areas)
            {
                foreach (var field in area.Fields)
                {
                    Point point = new Point()
                    {
                        X = (double)field.X,
                        Y = (double)field.Y
                    };

                    fixedPosition.Point.Add(point);
                }
            }

            pointSequence.FixedPosition.Add(fixedPosition);
        }
        /// <summary>
        /// PartialTile情報を設定する.
        /// </summary>
        /// <param name="pointSequence">PointSequenceオブジェクト.</param>
        /// <param name="targetWell">Well情報.</param>
        /// <param name="result">撮像結果.</param>
        /// <param name="overlapPixel">オーバーラップ画素数.</param>
        private static void SetPartialTile(PointSequence pointSequence, Well targetWell, ImagingResult result, int overlapPixel)
        {
            // Dividing by this constant halves the field size that is used as the tile margin.
            const int Overlap = 2;

            // 露光方向で2倍オーバーラップさせた状態の画像サイズを算出する.
            PartialTiledPosition partialTile = new PartialTiledPosition()
            {
                ScanMethod = "Raster",
                Fill = "Small",
                OverlappingPixels = overlapPixel,
            };

            ChannelInfo chInfo = result.ChannelInfoList.First();
            // When present, the stitch ROI size takes precedence over the full pixel size, per
            // dimension.
            int? imageWidth = (chInfo.StitchROIWidth != null) ? chInfo.StitchROIWidth : chInfo.PixelWidth;
            int? imageHeight = (chInfo.StitchROIHeight != null) ? chInfo.StitchROIHeight : chInfo.PixelHeight;
            // Sizes are physical: pixel size times pixel count, halved. A pixel size of 0.65 with
            // 2000 pixels gives 650, and the far-side offset is 10% larger at 715. A null operand
            // makes the result null and the double casts below throw InvalidOperationException;
            // pixelCheck in UsingPartialTile ensures the width and height exist.
            decimal? sizeX = (chInfo.HorizontalPixelSize * imageWidth) / Overlap;
            decimal? sizeY = (chInfo.VerticalPixelSize * imageHeight) / Overlap;
            decimal? offsetX = sizeX * 1.1m;
            decimal? offsetY = sizeY * 1.1m;

            foreach (var area in targetWell.Areas)
            {
                TiledArea tileInfo = new TiledArea();
                // Each area becomes a box around its field coordinates, padded by the size at the
                // start and by the larger offset at the end. Start Y takes the largest field Y and
                // end Y the smallest, so the box runs from high to low Y. Fields at X 0 and 1000
                // with the sizes above give StartPointX -650 and EndPointX 1715.
                tileInfo.StartPointX = (double)(area.Fields.Min(item => item.X) - sizeX);
                tileInfo.StartPointY = (double)(area.Fields.Max(item => item.Y) + sizeY);
                tileInfo.EndPointX = (double)(area.Fields.Max(item => item.X) + offsetX);
                tileInfo.EndPointY = (double)(area.Fields.Min(item => item.Y) - offsetY);

                partialTile.TiledArea.Add(tileInfo);
            }

            pointSequence.PartialTiledPosition.Add(partialTile);
        }
        /// <summary>
        /// CellCount情報を設定する.
        /// </summary>
        /// <param name="pointSequence">PointSequenceオブジェクト.</param>
        private static void SetCellCount(PointSequence pointSequence)
        {
            // The cell-count mode uses fixed search and recognition values, and nothing from the
            // protocol is read.
            CellCount cellCount = new CellCount()
            {
                SearchEveryTime = false,
                CellNumber = 10000,
                RepeatNumber = 999,
            };

            cellCount.CellRecognition.Algorithm = "BinaryPerMeanArea";
            cellCount.CellRecognition.Threshold = 150;
            cellCount.CellRecognition.Diameter = 50;
            cellCount.CellRecognition.RemoveOutside = false;
            cellCount.CellRecognition.MinDiameterRatio = 0.5;
            cellCount.CellRecognition.MaxDiameterRatio = 2;

            pointSequence.CellCount.Add(cellCount);
        }
        #region ActionList
        /// <summary>
        /// Action要素の情報を設定する.
        /// </summary>
        /// <param name="parameter">変換生成パラメータ.</param>
        /// <param name="list">ActionListオブジェクト.</param>
        /// <param name="chList">チャンネル情報.</param>
        /// <param name="protocol">測定プロトコル.</param>
        private static void SetAction(CV8kMetadataCreateParameter parameter, ActionList list, Welbetor.LS.BTS.Measurement.Data.ChannelList chList, MeasurementProtocol protocol)
        {
            ZSetting zSetting = protocol.ImagingProtocol.ZSetting;
            FocusSetting focusSetting = protocol.ImagingProtocol.FocusSetting;

            bool useSoftFocus = focusSetting.IsSoftFocusEnabled;

            // RunMode is cleared before any items are added.
            list.RunMode = null;
            if (useSoftFocus)
            {
                // The soft-focus action is added first, ahead of all acquisitions, and targets the
                // last metadata channel. SetChannel appended the ImageAF channel last under the
                // same IsSoftFocusEnabled condition, so this is that channel.
                ActionSoftFocus actionSF = CreateActionSoftFocus(chList.Channel.Last().Ch, zSetting, focusSetting);
                list.ActionItem.Add(actionSF);
            }

            // More than one Z slice selects 3D actions; 0 or 1 slice gives 2D actions.
            if (zSetting.Slices > 1)
            {
                Set3DAction(parameter, list, protocol, useSoftFocus);
            }
            else
            {
                Set2DAction(list, protocol, useSoftFocus);
            }
        }
        /// <summary>
        /// 2Dスキャンの場合のアクションを設定する.
        /// </summary>
        /// <param name="list">ActionListオブジェクト.</param>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="useSoftFocus">Autofocusを使用しているならtrue.</param>
        private static void Set2DAction(ActionList list, MeasurementProtocol protocol, bool useSoftFocus)
        {
            ZSetting zSetting = protocol.ImagingProtocol.ZSetting;
            R104_TimelapsSetting timeSetting = protocol.ImagingProtocol.TimelapsSetting;

            foreach (var ch in protocol.ImagingProtocol.ChannelList)
            {
                // Each protocol channel gives exactly one action, in channel order. Confocal and
                // epifluorescence use ActionAcquire, and any other method type uses
                // ActionAcquireBF.
                if ((ch.Method == MethodType.ConfocalFluorescence) || (ch.Method == MethodType.EpiFluorescence))
                {
                    // In 2D no offset is added, so ch.Number is the metadata channel number.
                    var act = CreateActionAcquire(ch.Number, zSetting, timeSetting, useSoftFocus);
                    list.ActionItem.Add(act);
                }
                else
                {
                    var act = CreateActionAcquireBF(ch.Number, zSetting, timeSetting);
                    list.ActionItem.Add(act);
                }
            }
        }
        /// <summary>
        /// 3Dスキャンの場合のアクションを設定する.
        /// </summary>
        /// <param name="list">ActionListオブジェクト.</param>
        /// <param name="parameter">変換生成パラメータ.</param>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="useSoftFocus">Autofocusを使用しているならtrue.</param>
        private static void Set3DAction(CV8kMetadataCreateParameter parameter, ActionList list, MeasurementProtocol protocol, bool useSoftFocus)
        {
            ZSetting zSetting = protocol.ImagingProtocol.ZSetting;

            // Each channel may give several actions, one per image-processing kind from
            // GetImageProcessingList.
            foreach (var ch in protocol.ImagingProtocol.ChannelList)
            {
                if ((ch.Method == MethodType.ConfocalFluorescence) || (ch.Method == MethodType.EpiFluorescence))
                {
                    var acts = CreateActionAcquire3D(parameter, ch, zSetting, protocol, useSoftFocus);
                    list.ActionItem.AddRange(acts);
                }
                else
                {
                    var acts = CreateActionAcquireBF3D(parameter, ch, zSetting, protocol);
                    list.ActionItem.AddRange(acts);
                }
            }
        }
        /// <summary>
        /// SoftFocus用のActionを作成する.
        /// </summary>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="zSetting">Z情報.</param>
        /// <param name="focusSetting">フォーカス設定.</param>
        /// <returns>ActionSoftFocusオブジェクト.</returns>
        private static ActionSoftFocus CreateActionSoftFocus(int chIndex, ZSetting zSetting, FocusSetting focusSetting)
        {
            // The soft-focus scan is centred on the Z centre and spans half the SF range above and
            // below: an SFRange of 20 gives TopDistance 10 and BottomDistance -10. Slice spacing
            // comes from StepHeightCalculator, using the range and the SF slice count.
            return new ActionSoftFocus()
            {
                XOffset = 0,
                YOffset = 0,
                AFShiftBase = (double)zSetting.CenterAbs_um,
                TopDistance = (double)(focusSetting.SFParameter.SFRange / 2),
                BottomDistance = (double)(-focusSetting.SFParameter.SFRange / 2),
                SliceLength = (double)StepHeightCalculator.CalcStepHeight_um(focusSetting.SFParameter.SFRange, focusSetting.SFParameter.SFSlices),
                Ch = { chIndex },
            };
        }
        /// <summary>
        /// 2D_Confocal
        /// 2D_Epifluorescnce
        /// 用のActionを作成する.
        /// </summary>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="zSetting">Z情報.</param>
        /// <param name="timeSetting">タイムライン情報.</param>
        /// <param name="useSoftFocus">Autofocusを使用しているならtrue.</param>
        /// <returns>ActionAcquireオブジェクト.</returns>
        private static ActionAcquire CreateActionAcquire(int chIndex, ZSetting zSetting, R104_TimelapsSetting timeSetting, bool useSoftFocus)
        {
            // IgnoreSoftFocus is left null rather than set either way.
            ActionAcquire act = new ActionAcquire()
            {
                IgnoreSoftFocus = null,
            };

            SetActionAcquire(act, chIndex, zSetting, timeSetting);

            // SetActionAcquire first sets ZOffset to the Z centre, and with soft focus it is reset
            // to 0 here. This reset must therefore follow that call.
            if (useSoftFocus)
            {
                act.ZOffset = 0;
            }

            return act;
        }
        /// <summary>
        /// 2D_Brightfield
        /// 用のActionを作成する.
        /// </summary>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="zSetting">Z情報.</param>
        /// <param name="timeSetting">タイムライン情報.</param>
        /// <returns>ActionAcquireオブジェクト.</returns>
        private static ActionAcquireBF CreateActionAcquireBF(int chIndex, ZSetting zSetting, R104_TimelapsSetting timeSetting)
        {
            // Brightfield actions never get the soft-focus reset, so they keep the Z centre as
            // ZOffset.
            ActionAcquireBF act = new ActionAcquireBF();
            SetActionAcquire(act, chIndex, zSetting, timeSetting);
            return act;
        }
        /// <summary>
        /// ActionAcquire情報を取得する.
        /// </summary>
        /// <param name="act">Actionオブジェクト.</param>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="zSetting">Z情報.</param>
        /// <param name="timeSetting">タイムライン情報.</param>
        private static void SetActionAcquire(IActionAcquire act, int chIndex, ZSetting zSetting, R104_TimelapsSetting timeSetting)
        {
            act.XOffset = 0;
            act.YOffset = 0;
            // ZOffset starts at the Z centre in micrometres, and CreateActionAcquire may overwrite
            // it.
            act.ZOffset = (double)(zSetting.CenterAbs_um);
            act.Ch.Add(chIndex);

            // Only the Live timelapse type adds a LiveOption; Split and every other type leave it
            // empty.
            if (timeSetting.TimelapseSelectType == ETimelapseSelectType.Live)
            {
                // Interval is milliseconds per frame, truncated: 3 FPS gives 1000/3 = 333. A zero
                // FPS makes the decimal division throw DivideByZeroException. Period is the total
                // live duration in whole milliseconds.
                LiveOption option = new LiveOption()
                {
                    Interval = (int)(1000M / timeSetting.FPS),
                    Period = (int)timeSetting.TotalPeriod.TotalMilliseconds,
                    PerformAF = null,
                };

                act.LiveOption.Add(option);
            }
        }
        /// <summary>
        /// 2D_Confocal
        /// 2D_Epifluorescent
        /// 3D_Confocal
        /// 3D_Epifluorescnce
        /// 用のActionを作成する.
        /// </summary>
        /// <param name="parameter">変換生成パラメータ.</param>
        /// <param name="ch">チャンネル情報.</param>
        /// <param name="zSetting">Z情報.</param>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="useSoftFocus">Autofocusを使用しているならtrue.</param>
        /// <returns>Actionのリスト.</returns>
        private static List<ActionItem> CreateActionAcquire3D(
            CV8kMetadataCreateParameter parameter,
            Channel ch,
            ZSetting zSetting,
            MeasurementProtocol protocol,
            bool useSoftFocus)
        {
            // Channel-number offsets are used only when copies of the same channel are split.
            // Otherwise chCount 0 keeps every action on ch.Number, and the copies differ only in
            // ImageProcessing.
            int chCount = (parameter.IsSplitChannelOfSameIndex) ? protocol.ImagingProtocol.ChannelList.Count : 0;

            // Fluorescence projections use Maximum, while the brightfield builder passes Minimum.
            List<Tuple<string, int>> imageProcessList = GetImageProcessingList(parameter.OutputFolderType, protocol.ImagingProtocol.ImageFileInfo, zSetting.Slices, "Maximum", chCount);
            List<ActionItem> actionList = new List<ActionItem>();
            foreach (var item in imageProcessList)
            {
                ActionAcquire3D act = new ActionAcquire3D()
                {
                    UseSoftFocus = useSoftFocus,
                };

                // With 3 protocol channels, split channels, and slice plus MIP outputs, the
                // offsets are 0 and 3. A channel numbered 2 then gets actions on Ch 2 and Ch 5,
                // the same offsets SetChannel adds.
                SetActionAcquire3D(act, ch.Number + item.Item2, zSetting, item.Item1);
                actionList.Add(act);
            }

            return actionList;
        }
        /// <summary>
        /// 3D_Brightfield
        /// 用のActionを作成する.
        /// </summary>
        /// <param name="parameter">変換生成パラメータ.</param>
        /// <param name="ch">チャンネル情報.</param>
        /// <param name="zSetting">Z情報.</param>
        /// <param name="protocol">測定プロトコル.</param>
        /// <returns>Actionのリスト.</returns>
        private static List<ActionItem> CreateActionAcquireBF3D(CV8kMetadataCreateParameter parameter, Channel ch, ZSetting zSetting, MeasurementProtocol protocol)
        {
            int chCount = (parameter.IsSplitChannelOfSameIndex) ? protocol.ImagingProtocol.ChannelList.Count : 0;

            // Brightfield stacks use the Minimum projection where fluorescence uses Maximum; the
            // list and channel offsets are built the same way.
            List<Tuple<string, int>> imageProcessList = GetImageProcessingList(parameter.OutputFolderType, protocol.ImagingProtocol.ImageFileInfo, zSetting.Slices, "Minimum", chCount);
            List<ActionItem> actionList = new List<ActionItem>();
            foreach (var item in imageProcessList)
            {
                ActionAcquireBF3D act = new ActionAcquireBF3D();
                SetActionAcquire3D(act, ch.Number + item.Item2, zSetting, item.Item1);
                actionList.Add(act);
            }

            return actionList;
        }
        /// <summary>
        /// 撮像の実処理リストを取得する.
        /// </summary>
        /// <param name="outputFolder">出力フォルダ種別.</param>
        /// <param name="saveImageInfo">画像保存情報.</param>
        /// <param name="zSliceCount">Zスライス数.</param>
        /// <param name="projectionMIP">射影/MIP用の文字列.</param>
        /// <param name="chCount">マルチチャンネルの数.</param>
        /// <returns>実処理.
        /// Item1:ProjectionOrMIP.
        /// Item2:ChIndexの追加値.</returns>
        private static List<Tuple<string, int>> GetImageProcessingList(OutputFolderType outputFolder, SaveImageFileInfo saveImageInfo, int zSliceCount, string projectionMIP, int chCount)
        {
            var ret = new List<Tuple<string, int>>();

            // Fewer than two slices gives one plain slice entry, whatever the output settings.
            if (zSliceCount < 2)
            {
                ret.Add(GetSliceImageProcessing());
            }
            else
            {
                // The Projection folder type excludes slices and Image excludes projections; any
                // other type allows both.
                if ((outputFolder != OutputFolderType.Projection) && (saveImageInfo.ExistsSlice))
                {
                    ret.Add(GetSliceImageProcessing());
                }

                if ((outputFolder != OutputFolderType.Image) && saveImageInfo.ExistsMIP)
                {
                    // Each offset is chCount times the number of entries already present, so each
                    // kind gets its own block of channel numbers. With chCount 3 and slice, MIP
                    // and SUM all present, the list is (null,0), (Maximum,3), (Sum,6); without
                    // slices, MIP gets 0 and Sum gets 3. The list can end empty when no condition
                    // holds, and then nothing is built from it.
                    ret.Add(new Tuple<string, int>(projectionMIP, chCount * ret.Count));
                }

                if ((outputFolder != OutputFolderType.Image) && saveImageInfo.ExistsSUM)
                {
                    ret.Add(new Tuple<string, int>("Sum", chCount * ret.Count));
                }
            }

            return ret;
        }
        /// <summary>
        /// 単一の撮像の実処理を取得する.
        /// </summary>
        /// <returns>実処理.</returns>
        private static Tuple<string, int> GetSliceImageProcessing()
        {
            // A null processing name means a plain slice, so SetActionAcquire3D leaves
            // ImageProcessing unset.
            return new Tuple<string, int>(null, 0);
        }
        /// <summary>
        /// 3Dスキャン用の撮像Actionを設定する.
        /// </summary>
        /// <param name="act">Actionオブジェクト.</param>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="zSetting">Z情報.</param>
        /// <param name="imageProcessing">実行する画像処理内容.</param>
        private static void SetActionAcquire3D(IActionAcquire3D act, int chIndex, ZSetting zSetting, string imageProcessing)
        {
            act.XOffset = 0;
            act.YOffset = 0;
            act.AFShiftBase = (double)zSetting.CenterAbs_um;
            // The Z stack spans half the range above and below the centre, with StepHeight_um as
            // the slice spacing.
            act.TopDistance = (double)(zSetting.Range / 2);
            act.BottomDistance = (double)(-zSetting.Range / 2);
            act.SliceLength = (double)zSetting.StepHeight_um;

            if (imageProcessing != null)
            {
                act.ImageProcessing = imageProcessing;
            }

            act.Ch.Add(chIndex);
        }
        #endregion #ActionList
        #endregion #PointSequence
        #region LightSourceList
        /// <summary>
        /// LightSource要素の情報を設定する.
        /// </summary>
        /// <param name="list">LightSourceListオブジェクト.</param>
        /// <param name="protocol">測定プロトコル.</param>
        private static void SetLightSource(LightSourceList list, MeasurementProtocol protocol)
        {
            ChannelList chList = protocol.ImagingProtocol.ChannelList;
            // Calibrated laser power is used only when laser enhancement is off.
            list.UseCalibratedLaserPower = !chList.DoLaserEnhancement;

            // 通常分のLightSourceを設定する.
            foreach (var ch in chList)
            {
                // There is one light source per protocol channel, in order, so position i matches
                // protocol channel i. CreateChannel relies on this when it is given the channel's
                // index.
                LightSource item = CreateLightSource(ch, ch.LightSource.Power);
                list.LightSource.Add(item);
            }

            // SoftFocus用のLightSourceを設定する.
            FocusSetting focusSetting = protocol.ImagingProtocol.FocusSetting;
            if (focusSetting.IsSoftFocusEnabled)
            {
                Channel ch;
                // GetSFMethodParameter picks the channel that soft focus uses, along with its
                // parameters. The resulting source goes last, at index chList.Count, which is
                // where CreateImageAFChannel looks for it.
                SFMethodParameter spParam = focusSetting.SFParameter.GetSFMethodParameter(chList, out ch);

                LightSource item = CreateLightSource(ch, spParam.Power, imageAFPrefix);
                list.LightSource.Add(item);
            }
        }
        /// <summary>
        /// LightSourceオブジェクトを作成する.
        /// </summary>
        /// <param name="ch">チャンネル情報.</param>
        /// <param name="power">光源の出力設定(単位:mW).</param>
        /// <param name="namePrefix">名前要素の先頭に設定する文字列.</param>
        /// <returns>LightSourceオブジェクト.</returns>
        private static LightSource CreateLightSource(Channel ch, decimal power, string namePrefix = "")
        {
            // Power is truncated to a whole number, both in the name and in the Power value.
            LightSource item = new LightSource()
            {
                Name = GetLightSourceName(ch, power, namePrefix),
                Type = GetLightSourceType(ch.LightSource.Type),
                Power = (int)power,
            };

            // Wavelength is recorded only for lasers; lamps leave it unset.
            if (item.Type == "Laser")
            {
                item.WaveLength = ch.LightSource.WaveLength;
            }

            return item;
        }
        /// <summary>
        /// 光源の名前を取得する.
        /// </summary>
        /// <param name="ch">チャンネル情報.</param>
        /// <param name="power">光源の出力設定(単位:mW).</param>
        /// <param name="namePrefix">名前要素の先頭に設定する文字列.</param>
        /// <returns>名前要素.</returns>
        private static string GetLightSourceName(Channel ch, decimal power, string namePrefix)
        {
            // For example, prefix ImageAF_, channel 2, caption LD and power 12.7 give
            // ImageAF_Ch2_LD_12.
            return $"{namePrefix}Ch{ch.Number}_{ch.LightSource.Caption}_{((int)power).ToString()}";
        }
        /// <summary>
        /// 光源タイプを取得する.
        /// </summary>
        /// <param name="type">光源種別.</param>
        /// <returns>光源タイプ文字列.</returns>
        private static string GetLightSourceType(LightSourceType type)
        {
            if (type == LightSourceType.Laser)
            {
                return "Laser";
            }
            else if (type == LightSourceType.Lamp)
            {
                return "Lamp";
            }

            // Any type other than Laser or Lamp is also reported as Laser.
            return "Laser";
        }
        #endregion #LightSourceList
        #region ChannelList
        /// <summary>
        /// Channel要素の情報を設定する.
        /// </summary>
        /// <param name="parameter">変換生成パラメータ.</param>
        /// <param name="list">チャンネルリストオブジェクト.</param>
        /// <param name="lightSourceList">LightSourceリストオブジェクト.</param>
        /// <param name="protocol">測定プロトコル.</param>
        /// <param name="equip">装置構成情報.</param>
        private static void SetChannel(CV8kMetadataCreateParameter parameter, Welbetor.LS.BTS.Measurement.Data.ChannelList list, LightSourceList lightSourceList, MeasurementProtocol protocol, EquipmentConfiguration equip)
        {
            ChannelList protChList = protocol.ImagingProtocol.ChannelList;
            List<ObjectiveLens> objectiveList = protocol.ImagingProtocol.ObjectiveList;
            ZSetting zSetting = protocol.ImagingProtocol.ZSetting;

            // With split channels, the processing list supplies one offset block per output kind;
            // only the offsets are used here, not the processing names. Without splitting, a
            // single block with offset 0 is used, so each protocol channel appears once.
            List<Tuple<string, int>> imageProcessList = (parameter.IsSplitChannelOfSameIndex) ? GetImageProcessingList(parameter.OutputFolderType, protocol.ImagingProtocol.ImageFileInfo, zSetting.Slices, "Maximum", protChList.Count)
                                                                                              : new List<Tuple<string, int>>() { GetSliceImageProcessing() };

            foreach (var item in imageProcessList)
            {
                foreach (var ch in protChList)
                {
                    int index = protChList.IndexOf(ch);
                    // Channel numbers are 1-based: index + 1 + offset, so two protocol channels
                    // with slice and MIP blocks give 1, 2, 3, 4. Every copy passes the protocol
                    // index as its light source index, so copies share their channel's light
                    // source.
                    var xmlCh = CreateChannel(index + 1 + item.Item2, index, ch, objectiveList, equip, lightSourceList);
                    list.Channel.Add(xmlCh);
                }
            }

            FocusSetting focusSetting = protocol.ImagingProtocol.FocusSetting;
            if (focusSetting.IsSoftFocusEnabled)
            {
                Channel ch;
                SFMethodParameter spParam = focusSetting.SFParameter.GetSFMethodParameter(protChList, out ch);

                // GetImageAFChIndex numbers the ImageAF channel after all regular ones, because no
                // prefixed channel exists yet. The channel uses the light source that
                // SetLightSource appended at index protChList.Count.
                var xmlCh = CreateImageAFChannel(GetImageAFChIndex(list), protChList.Count, ch, objectiveList, equip, lightSourceList, spParam);
                list.Channel.Add(xmlCh);
            }
        }
        /// <summary>
        /// ImageAF用のChannelを作成する.
        /// </summary>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="lightSourceIndex">光源インデックス.</param>
        /// <param name="ch">チャンネル情報.</param>
        /// <param name="objectiveList">対物レンズ情報.</param>
        /// <param name="equip">装置構成情報.</param>
        /// <param name="lightSourceList">光源の共通データ.</param>
        /// <param name="sfParam">SoftFocusの指定条件.</param>
        /// <returns>Chオブジェクト.</returns>
        private static Welbetor.LS.BTS.Measurement.Data.Channel CreateImageAFChannel(int chIndex, int lightSourceIndex, Channel ch, List<ObjectiveLens> objectiveList, EquipmentConfiguration equip, LightSourceList lightSourceList, SFMethodParameter sfParam)
        {
            var ret = CreateChannel(chIndex, lightSourceIndex, ch, objectiveList, equip, lightSourceList, imageAFPrefix);
            // Exposure and binning from the soft-focus parameters replace the values copied from
            // the channel, truncated to int.
            ret.ExposureTime = (int)sfParam.Exposure;
            ret.Binning = (int)sfParam.Binning;
            return ret;
        }
        /// <summary>
        /// Channelオブジェクトを作成する.
        /// </summary>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="lightSourceIndex">光源インデックス.</param>
        /// <param name="ch">チャンネル情報.</param>
        /// <param name="objectiveList">対物レンズ情報.</param>
        /// <param name="equip">装置構成情報.</param>
        /// <param name="lightSourceList">光源の共通データ.</param>
        /// <param name="namePrefix">名前要素の先頭に設定する文字列.</param>
        /// <returns>Chオブジェクト.</returns>
        private static Welbetor.LS.BTS.Measurement.Data.Channel CreateChannel(int chIndex, int lightSourceIndex, Channel ch, List<ObjectiveLens> objectiveList, EquipmentConfiguration equip, LightSourceList lightSourceList, string namePrefix = "")
        {
            // The objective is looked up by the channel's ObjectiveIndex, and an out-of-range
            // index throws ArgumentOutOfRangeException. FilterID defaults to 1 without a filter
            // wheel position. MinLevel and MaxLevel scale contrast by the top value for the bit
            // depth: at 12 bits, MaxContrast 2047 gives 2047/4095 ≈ 0.4999. Auto contrast gives
            // the full range 0 to 1.
            Welbetor.LS.BTS.Measurement.Data.Channel item = new Welbetor.LS.BTS.Measurement.Data.Channel()
            {
                Ch = chIndex,
                Target = GetChannelName(chIndex, ch, namePrefix),
                ObjectiveID = GetObjectiveLensID(objectiveList[ch.ObjectiveIndex]),
                Objective = objectiveList[ch.ObjectiveIndex].ProductInformation.Name,
                Magnification = (int)objectiveList[ch.ObjectiveIndex].Magnification,
                MethodID = 1,
                Method = GetMethod(equip),
                FilterID = (int)(ch.Emission.FilterWheelPosition ?? 1),
                Acquisition = ch.Emission.Name,
                ExposureTime = ch.LightSource.Exposure,
                Binning = ch.CameraSetting.Binning,
                Color = colorConverter.ConvertToString(ch.ViewSetting.Color),
                MinLevel = (ch.ViewSetting.IsAuto) ? 0 : ch.ViewSetting.MinContrast / (Math.Pow(2, ch.ViewSetting.BitDepth) - 1),
                MaxLevel = (ch.ViewSetting.IsAuto) ? 1 : ch.ViewSetting.MaxContrast / (Math.Pow(2, ch.ViewSetting.BitDepth) - 1),
                Kind = GetKind(ch.Method),
                CameraType = GetCameraType(equip, ch.CameraSetting),
            };

            // The light source index must lie within the list that SetLightSource built: protocol
            // channels in order, plus the ImageAF source at the end.
            item.LightSourceName.Add(lightSourceList.LightSource[lightSourceIndex].Name);

            return item;
        }
        /// <summary>
        /// チャンネル名称を取得する.
        /// </summary>
        /// <param name="chIndex">チャンネルインデックス.</param>
        /// <param name="ch">チャンネル情報.</param>
        /// <param name="namePrefix">名前要素の先頭に設定する文字列.</param>
        /// <returns>チャンネル名称.</returns>
        private static string GetChannelName(int chIndex, Channel ch, string namePrefix)
        {
            // The name uses the metadata channel number, not ch.Number, so split copies get
            // distinct names: chIndex 3 of a confocal channel starts with
            // Ch3_ConfocalFluorescence_.
            return $"{namePrefix}Ch{chIndex}_{ch.Method.ToString()}_{ch.LightSource.Caption}_{ch.Emission.Name}";
        }
        /// <summary>
        /// ObjectiveLensIDを取得する.
        /// ^倍率($ip<104/107>)
        /// +1000倍(倍率104 or	107)
        /// +4	(IPで液浸を含むを選択)
        /// +2	(IPでLongのチェックあり)
        /// +1	(IPで呼び分け用がチェック)
        /// </summary>
        /// <param name="lens">対物レンズ.</param>
        /// <returns>ObjectiveLensID.</returns>
        private static int GetObjectiveLensID(ObjectiveLens lens)
        {
            // Magnification times 1000, truncated, plus flag values: a 20x oil long lens gives
            // 20000 + 4 + 2 = 20006, and a 1.25x lens starts at 1250.
            int ret = (int)(1000 * lens.Magnification);

            if (lens.Immersion == ImmersionType.Oil)
            {
                ret += 4;
            }
            if (lens.IsLongLens)
            {
                ret += 2;
            }
            if (lens.Purpose == PurposeType.DIC)
            {
                ret += 1;
            }

            return ret;
        }
        /// <summary>
        /// Methodの名前文字列を取得する.
        /// </summary>
        /// <param name="equip">装置構成情報.</param>
        /// <returns>Methodの文字列.</returns>
        private static string GetMethod(EquipmentConfiguration equip)
        {
            // Lasers contribute their wavelength and other sources their name, each followed by a
            // slash that is trimmed at the end. Lasers at 405 and 488 plus a source named Lamp
            // give 405/488/Lamp, and an empty list gives an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (var item in equip.LightSourceList)
            {
                if (item is Welbetor.LS.ICM.Models.ModelData.Schema.Laser)
                {
                    sb.Append((item as Welbetor.LS.ICM.Models.ModelData.Schema.Laser).WaveLength.ToString() + "/");
                }
                else
                {
                    // Onlineでは「LED/UVLamp」等で出力しているが、オフラインでは仕様が不明なので、ランプ名称としておく.
                    sb.Append(item.Name + "/");
                }
            }

            return (sb.Length > 0) ? sb.ToString(0, sb.Length - 1) : "";
        }
        /// <summary>
        /// Methodに対応する文字列を取得する.
        /// </summary>
        /// <param name="type">測定方法.</param>
        /// <returns>表記.</returns>
        private static string GetKind(MethodType type)
        {
            // Any method type other than the three below maps to PhaseContrast.
            string ret = "PhaseContrast";

            if (type == MethodType.ConfocalFluorescence)
            {
                ret = "ConfocalFluorescence";
            }
            else if (type == MethodType.EpiFluorescence)
            {
                ret = "Epifluorescence";
            }
            else if (type == MethodType.BrightField)
            {
                ret = "Brightfield";
            }

            return ret;
        }
        /// <summary>
        /// カメラ種別を取得する.
        /// </summary>
        /// <param name="equip">装置構成情報.</param>
        /// <param name="camera">カメラ情報.</param>
        /// <returns>カメラ種別.</returns>
        private static string GetCameraType(EquipmentConfiguration equip, CameraSetting camera)
        {
            // The camera port is matched by camera number. Two ports with the same number make
            // SingleOrDefault throw, and no match falls back to DCAM.
            var port = equip.CameraPortInfos.SingleOrDefault(item => camera.Number == item.Number);
            var deviceInterface = (port != null) ? port.CameraParameter.Grabber.DeviceInterfaceType : DeviceInterfaceType.DCAM;

            // Any interface type other than the three named ones is also reported as DCAM.
            string ret = "DCAM";
            if (deviceInterface == DeviceInterfaceType.DCAM)
            {
                ret = "DCAM";
            }
            else if (deviceInterface == DeviceInterfaceType.Andor)
            {
                ret = "Andor";
            }
            else if (deviceInterface == DeviceInterfaceType.CameraLink)
            {
                ret = "CameraLink";
            }

            return ret;
        }
        #endregion #ChannelList

        #endregion
    }
}
