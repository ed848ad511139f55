/*
 * Works out, for each well, which part of the sample-container map the objective lens can reach
 * without hitting the holder, and uses that to check and move camera areas drawn on the map.
 * Calc_RestrictDic clears the cache and picks a dish, multi-dish, slide or well-plate calculation
 * from the machine type and attachment. That calculation fills MapRestricedInfoDic and, on some
 * paths, the shared sameSettingMapRestriced and SameSettingRect, after which
 * RestrictDicCalcCompleted is raised. Every query method reads only that cache, so its answers
 * reflect the last completed calculation. MUISModel, MeasurementViewModel and
 * MeasurementContextViewModel must be assigned before any calculation or query. Reach is worked
 * out in millimetres around the lens access window, turned into fractions of the well or slide
 * rectangle, and scaled to map pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels {
    public class MapRestrictedModel {
        /// <summary>
        /// The empty default handler lets the event be raised without a null check; it fires only
        /// after Calc_RestrictDic gets past its early return.
        /// </summary>
        public event EventHandler RestrictDicCalcCompleted = (sender, arg) => { };

        public MapRestrictedModel() {
        }
        #region ISettingInside

        /// <summary>
        /// Restriction shared by all wells when the measurement uses one setting for every well;
        /// GetRestrictByWell returns it in that mode. Calc_RestrictDic resets it to null, and only
        /// the multi-dish and well-plate paths assign it again.
        /// </summary>
        MapRestricted sameSettingMapRestriced;

        MapUISizeModel mUISModel;
        /// <summary>
        /// Supplies map pixel sizes, millimetre and micrometre lengths, camera frame size and the
        /// conversions between micrometres and pixels that every calculation and query here depends
        /// on.
        /// </summary>
        public MapUISizeModel MUISModel {
            get { return mUISModel; }
            set { mUISModel = value; }
        }
        MeasurementViewModel measurementViewModel;
        public MeasurementViewModel MeasurementViewModel {
            get { return measurementViewModel; }
            set { measurementViewModel = value; }
        }
        /// <summary>
        /// The calculation reads the backing field directly for the selected container, the holders
        /// mounted on each well and the attachment, so it has to be set before Calc_RestrictDic is
        /// called.
        /// </summary>
        Welbetor.LS.ICM.Model.ViewModels.MeasurementContextViewModel measurementContextViewModel;
        public Welbetor.LS.ICM.Model.ViewModels.MeasurementContextViewModel MeasurementContextViewModel {
            get { return measurementContextViewModel; }
            set { measurementContextViewModel = value; }
        }

        public ImagingProtocol MeasurementSetting {
            get { return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol; }
        }

        /// <summary>
        /// Read from the application-wide setting provider on every access, so a change in settings
        /// shows up in the next calculation or check without any caching here.
        /// </summary>
        public OtherSystemParameters SystemParameter {
            get { return Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.SettingProvider.System.OtherSystemParameters; }
        }

        public MapParameter MapParameter {
            get { return Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.SettingProvider.System.MapParameter; }
        }

        /// <summary>
        /// Returns true only for a well that has a cache entry when that entry is null or
        /// SameSettingRect is Rect.Empty. SameSettingRect starts each calculation as default(Rect),
        /// a zero-size rectangle that does not equal Rect.Empty, so only the well-plate path can
        /// make the second test true. Wells without an entry always return false.
        /// </summary>
        public bool IsNeededIgnoreUseSameSetting(Well well) {
            if (MapRestricedInfoDic.ContainsKey(well)) {
                if (MapRestricedInfoDic[well] == null || SameSettingRect == Rect.Empty) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Goes through GetRestrictByWell, so in same-setting mode it tests the shared restriction
        /// rather than the well's own entry. Wells with no entry return false, because they have no
        /// restriction at all.
        /// </summary>
        public bool IsNeededIgnore(Well well) {
            if (MapRestricedInfoDic.ContainsKey(well)) {
                if (GetRestrictByWell(well) == null) {
                    return true;
                } else {
                    return false;
                }
            }
            return false;
        }

        #endregion

        #region 計算とキャッシュ

        /// <summary>
        /// Without a lens or a selected container it returns before clearing anything, so the
        /// previous cache stays in place and the event is not raised.
        /// </summary>
        public void Calc_RestrictDic() {
            if (this.MeasurementViewModel.CurrentObjectiveLens == null || this.measurementContextViewModel.SelectedSampleContainer == null) {
                return;
            }
            // The per-attachment methods add entries with Dictionary.Add, which throws on a
            // duplicate key, so the cache has to be cleared before any of them runs.
            MapRestricedInfoDic.Clear();
            this.sameSettingMapRestriced = null;
            this.SameSettingRect = default(Rect);

            // When a current well is set, its holder's mounted container is used instead of the
            // selected one, because the lens limits depend on the container that is actually in
            // place.
            var mainLens = this.MeasurementViewModel.CurrentObjectiveLens;
            // 現在セットされているサンプルホルダ返却
            var mostTopSample = this.MeasurementSetting.CurrentWell == null ? measurementContextViewModel.SelectedSampleContainer : measurementContextViewModel.GetCurrentSampleHolder(this.MeasurementSetting.CurrentWell.Number).MountedSampleContainer;
            // 現在セットされているチャンバー返却
            var chamber = measurementContextViewModel.AttachmentProvider;
            // 現在セットされているチャンバー種類取得
            var chamberType = this.MeasurementContextViewModel.AttachmentProvider.AttachmentType;

            // The CV1000 machine type dispatches through the attachment-type table, and its
            // indexer throws KeyNotFoundException for a type the table lacks. Other machines
            // branch on the additional attachment, and an ID not listed below leaves the cache
            // empty.
            if(MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000) {
                DataBaseAccessDic[chamberType](mainLens, mostTopSample, chamber);
            } else {
                if(this.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment == null) {
                    Calc_RestrictDic_WellPlate(mainLens, mostTopSample, chamber);
                } else {
                    var additionalAttachment = this.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
                    // The 3-dish and 60 mm dish attachments share the per-well circular
                    // calculation, while the left dish jig is treated as one dish keyed to the
                    // first well.
                    if(additionalAttachment.ID == AdditionalAttachment.ID_3Dish || additionalAttachment.ID == AdditionalAttachment.ID_Dish60mm) {
                        Calc_RestrictDic_3Dish(mainLens, mostTopSample, chamber);
                    } else if(additionalAttachment.ID == AdditionalAttachment.ID_4Slide) {
                        Calc_RestrictDic_WellPlate(mainLens, mostTopSample, chamber);
                    } else if(additionalAttachment.ID == AdditionalAttachment.ID_CoverGlassChamber) {
                        Calc_RestrictDic_WellPlate(mainLens, mostTopSample, chamber);
                    } else if(additionalAttachment.ID == AdditionalAttachment.ID_Left_Dish_Jig) {
                        Calc_RestrictDic_Dish(mainLens, mostTopSample, chamber);
                    } else if(additionalAttachment.ID == AdditionalAttachment.ID_Right_Slide_Jig) {
                        Calc_RestrictDic_WellPlate(mainLens, mostTopSample, chamber);
                    }
                }
            }
            // Raised once the dispatch returns, even when the chosen method added no entries.
            RestrictDicCalcCompleted(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rect.Empty here means the wells share no usable common region. Calc_RestrictDic resets
        /// it to default(Rect), and only the well-plate path assigns it again.
        /// </summary>
        public Rect SameSettingRect {
            get;
            set;
        }
        /// <summary>
        /// Per-well cache. A null value means the lens cannot usefully reach that well. A missing
        /// key means no restriction was found, which GetRestrictByWell also reports as null, so
        /// callers tell these apart with ContainsKey.
        /// </summary>
        Dictionary<Well, MapRestricted> MapRestricedInfoDic = new Dictionary<Well, MapRestricted>();


        /// <summary>
        /// Built lazily on first use. Each entry maps an attachment type to one of the four
        /// calculation methods, with several types sharing the dish, slide or well-plate routine.
        /// </summary>
        Dictionary<EAttachmentType, Action<ObjectiveLensViewModel, SampleContainer, AttachmentProvider>> dataBaseAccessDic;
        Dictionary<EAttachmentType, Action<ObjectiveLensViewModel, SampleContainer, AttachmentProvider>> DataBaseAccessDic {
            get {
                if(this.dataBaseAccessDic == null) {
                    this.dataBaseAccessDic = new Dictionary<EAttachmentType, Action<ObjectiveLensViewModel, SampleContainer, AttachmentProvider>>() {
                        { EAttachmentType.Dish,(lenz, container, chamber) => Calc_RestrictDic_Dish(lenz, container, chamber) },
                        {EAttachmentType.IBLJig,(lenz, container, chamber) => Calc_RestrictDic_Dish(lenz, container, chamber) },
                        { EAttachmentType.Dish_3_60, (lenz, container, chamber) => Calc_RestrictDic_3Dish(lenz, container, chamber) },
                        { EAttachmentType.Slide, (lenz, container, chamber) => Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber)  },
                        { EAttachmentType.OpenSlideChamber, (lenz, container, chamber) => Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber)  },
                        { EAttachmentType.SlideJig, (lenz, container, chamber) => Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber)  },
                        { EAttachmentType.WellPlate, (lenz, container, chamber) => Calc_RestrictDic_WellPlate(lenz, container, chamber) },
                        { EAttachmentType.MicroSlideChamber, (lenz, container, chamber) => Calc_RestrictDic_WellPlate(lenz, container, chamber) },
                        { EAttachmentType.Bottom_Dish_Jig, (lenz, container, chamber) => Calc_RestrictDic_Dish(lenz, container, chamber) },
                        { EAttachmentType.Bottom_Slide_Jig, (lenz, container, chamber) => Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber)  },
                        { EAttachmentType.JigOfCV1000, (lenz, container, chamber) => Calc_RestrictDic_Dish(lenz, container, chamber)  },
                        { EAttachmentType.CarrierAdapterType, (lenz, container, chamber) => Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber)  },
                        { EAttachmentType.AdditionalAttachment, (lenz, container, chamber) => Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber)  },
                        { EAttachmentType.Attachment_3000, (lenz, container, chamber) => Calc_RestrictDic_WellPlate(lenz, container, chamber)  },
                        { EAttachmentType.Attachment_3001, (lenz, container, chamber) => Calc_RestrictDic_WellPlate(lenz, container, chamber)  },
                    };
                }
                return this.dataBaseAccessDic;
            }
        }
        #endregion
        #region Dishの処理

        private Model.Models.LensMovingRangeCalculator LensMovingRangeCalculator {
            get { return MainViewModel.Current.LensMovingRangeCalculator; }
        }

        /// <summary>
        /// Returns, in millimetres, the margin taken off each side of the lens access window. It
        /// starts from the lens height and subtracts the vertical room between the point where the
        /// attachment bottom meets the lens top and the lens top limit. Outside the fixed move mode
        /// it also subtracts the attachment-bottom clearance. The lens then turns the remaining
        /// height into a radius, and a non-zero radius gets the XY clearance added.
        /// </summary>
        private decimal DefineOffsetRestrction(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider attachment) {
            //対物レンズのメカ干渉を避ける。オフセットは両側に設けるので*2で。

            decimal offset = lens.LensHeight_mm;

            //メカ干渉する高さはAttachmentのBottomベースになる
            var attachmentBottomHitPos = MainViewModel.Current.LensMovingRangeCalculator.GetAttachmentBasalBottomLensTopHitPosMOrg(lens.Source, attachment);
            //UI的にどこまで干渉シミュレートするかは対象試料やチャンバーの種類によって異なる
            var lensTopHitPos = this.LensMovingRangeCalculator.GetAFTopLimMOrg(lens.Source, attachment, container);


            // For Attachment_3000 with no additional attachment, the top limit is capped at the
            // guide-wall top plus clearance. For example, bottom 2.0, guide Z 3.0 and clearance
            // 0.5 give a line at 5.5 mm, so a top limit of 7.0 becomes 5.5.
            if(attachment.AdditionalAttachment == null && attachment.Attachment.AttachmentType == EAttachmentType.Attachment_3000) {
                decimal lensTopHitPosMilli = lensTopHitPos.Milli;
                decimal? lenztopAttachHitLineM = null;
                decimal attachmentBottomHitPosMilli = attachmentBottomHitPos.Milli;
                decimal? GuideWallAllZ = attachment.Attachment.HolderInfoList[0].GuideWallAll.Z;
                if(GuideWallAllZ == null) {
                    lenztopAttachHitLineM = null;
                } else {
                    lenztopAttachHitLineM = attachmentBottomHitPosMilli + GuideWallAllZ;
                }
                decimal attachmentBottomZLensClearanceMilli = this.LensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli;
                decimal? retractLimMoreThanAttachTopZNotHit_Milli;
                if(lenztopAttachHitLineM == null) {
                    retractLimMoreThanAttachTopZNotHit_Milli = null;
                } else {
                    retractLimMoreThanAttachTopZNotHit_Milli = lenztopAttachHitLineM + attachmentBottomZLensClearanceMilli;
                }
                // A null guide-wall Z makes this lifted decimal comparison false, so the top limit
                // is then left uncapped.
                if(lensTopHitPosMilli > retractLimMoreThanAttachTopZNotHit_Milli) {
                    var attachment_BottomPosZM = attachmentBottomHitPos.Milli;
                    var attachmentGuideTopPosZM = attachment.Attachment.HolderInfoList[0].GuideWallAll.Z;
                    lensTopHitPos = new Position(attachment_BottomPosZM + (decimal)attachmentGuideTopPosZM + this.LensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli);//AF時の下限値が本当の対物レンズの上限移動値
                }
            }


            // Vertical room between the attachment bottom hit position and the lens top limit. The
            // larger it is, the less of the lens height remains to cause contact.
            decimal holeHeight_Milli = lensTopHitPos.Milli - attachmentBottomHitPos.Milli;
            decimal distanceAboutLensTippedHit = offset - holeHeight_Milli;
            var moveMode = this.LensMovingRangeCalculator.GetLensMoveingMode( lens.Source, attachment, container );
            // Outside FixedAtAttachmentPos the clearance is also removed from the height. In
            // RotateRadiusRestrict mode a caution is raised on every call, including each well of
            // the multi-dish loop.
            if (moveMode != ELensMoveingMode.FixedAtAttachmentPos) {
                distanceAboutLensTippedHit -= this.LensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli;
                if (moveMode == ELensMoveingMode.RotateRadiusRestrict) {
                    FrameWorkService.Provider.Current.RaiseCaution( AlarmDefines.ErrCmdRestrictFor3000LensCenter_AttachmentTopGaurdMode, true );
                }
            }
            decimal result = lens.GetRadiusToCertainHeight(distanceAboutLensTippedHit);
            // Clearance is added only to a non-zero radius, so a zero radius still yields no
            // margin on the window.
            if (result != decimal.Zero) {
                result += this.LensMovingRangeCalculator.StageXYLensClearance.Milli;
            }
            return result;
        }

        /// <summary>
        /// 現在のスライドガラスチャンバーのタイプは下限値規制に利用、将来的にアタッチメント。
        /// </summary>
        /// <returns></returns>
        private bool UseGuideWallRestrictByICMAttachment(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider attachment) {
            // Returns false when the first holder has no guide-wall data. It returns true when the
            // guide wall has no Z, or when the lens top limit is above the guide-wall top plus
            // clearance. For example, bottom 1.0, Z 2.0 and clearance 0.5 give 3.5, so a limit of
            // 4.0 turns the guide-wall margins on.
            var attachmentBottomHitPos = MainViewModel.Current.LensMovingRangeCalculator.GetAttachmentBasalBottomLensTopHitPosMOrg(lens.Source, attachment);
            var lensTopHitPos = this.LensMovingRangeCalculator.GetAFTopLimMOrg(lens.Source, attachment, container);//今のところ液浸/非液浸共にAFリミットを利用。
            bool guideWallDataIsNull = attachment.Attachment.HolderInfoList[0].GuideWallAll == null;
            bool zIsNullOfGuideWallData = guideWallDataIsNull || attachment.Attachment.HolderInfoList[0].GuideWallAll.Z == null;
            if ( !guideWallDataIsNull ) {
                if(zIsNullOfGuideWallData == false) {
                    return lensTopHitPos.Milli > attachmentBottomHitPos.Milli + (decimal)attachment.Attachment.HolderInfoList[0].GuideWallAll.Z + this.LensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// The window width less the margin on both sides, in micrometres, is treated as the
        /// diameter of a reachable circle. For example, a 30 mm window with a 2 mm margin gives
        /// 26000 µm. Only the first well receives an entry, and only when that circle is smaller
        /// than the map circle.
        /// </summary>
        private void Calc_RestrictDic_Dish(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber) {
            var Rx = (double)(decimal)chamber.HolderInfoList.First().LensAccessWindowSize.X - (double)DefineOffsetRestrction(lens, container, chamber) * 2;
            Rx *= 1000;//mm->μm
            var key = MeasurementSetting.Wells.First();
            var value = RestrictDishDetail(Rx);
            if(value != null)
                MapRestricedInfoDic.Add(key, value);
        }
        /// <summary>
        /// Each well is computed with its own holder's mounted container, so the margin can differ
        /// from well to well while the window always comes from the first holder.
        /// </summary>
        private void Calc_RestrictDic_3Dish(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber) {
            List<double> list = new List<double>();
            foreach(var well in MeasurementSetting.Wells) {
                container = measurementContextViewModel.GetCurrentSampleHolder(well.Number).MountedSampleContainer;
                var Rx = (double)(decimal)chamber.HolderInfoList.First().LensAccessWindowSize.X - (double)DefineOffsetRestrction(lens, container, chamber) * 2;
                Rx *= 1000;//mm->μm
                var value = RestrictDishDetail(Rx);
                if(value != null)
                    MapRestricedInfoDic.Add(well, value);
                // The width is recorded even for wells that got no entry, so the shared
                // restriction below is based on every well.
                list.Add(Rx);
            }
            // When no well is restricted, the shared restriction stays at the null set by
            // Calc_RestrictDic.
            if(MapRestricedInfoDic.Count == 0)
                return;
            //すべて可能なところに移動する場合は最小値設定で良い
            var minR = list.Min();
            // The smallest width fits every well, so it becomes the shared circle used in
            // same-setting mode.
            var sameValue = RestrictDishDetail(minR);
            if(sameValue != null) {
                this.sameSettingMapRestriced = sameValue;
            } else {
                this.sameSettingMapRestriced = null;
            }
        }
        /// <summary>
        /// The map circle has a radius of half the X pixel length and is centred at that value on
        /// both axes. The micrometre width scales to a pixel radius: with a 35000 µm map drawn 700
        /// px wide, 26000 µm gives 26000/35000×350 = 260 px. A radius not below 350 returns null,
        /// meaning no restriction.
        /// </summary>
        private MapRestricted RestrictDishDetail(double paraLWD) {
            //UI上の視界中心
            var uiSC = MUISModel.SCUILenghtX_pixel / 2d;
            var uiSCCent = new Point() {
                X = uiSC,
                Y = uiSC,
            };

            //UI上の規制円の半径
            var uiSCLWD = paraLWD / MUISModel.SCLenghtX_um * uiSC;

            var rec = new MapRestricted(uiSC, uiSCCent, uiSCLWD, uiSCCent) { Shape = ERestrictedShape.RoundRound };
            return uiSCLWD < uiSC ? rec : null;
        }
        #endregion

        #region スライドガラスチャンバーの処理
        /// <summary>
        /// The same margin is used horizontally and vertically. Cover glass chamber containers are
        /// handled as well plates, because they carry wells.
        /// </summary>
        private void Calc_RestrictDic_SlideOrCoverGlassChamber(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber) {
            decimal vOffset = default(decimal), hOffset = default(decimal);

            hOffset = vOffset = this.DefineOffsetRestrction(lens, container, chamber);
            if (container is CoverGlassChamber) {
                Calc_RestrictDic_WellPlate(lens, container, chamber);
                return;
            } else {
                RestrictSlideDetail(hOffset, vOffset, lens, container, chamber);
            }

        }

        /// <summary>
        /// Compares the slide's observable area with the lens-reachable region, both in millimetres
        /// about the holder centre. Only a partial overlap adds an entry, keyed to the first well.
        /// An area wholly inside or wholly outside adds nothing, so no restriction is reported for
        /// it.
        /// </summary>
        private void RestrictSlideDetail(decimal hOffset, decimal vOffset, ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber) {
            var SCableArea = GetRenzAccessableRegion(lens, chamber, container, hOffset, vOffset); // レンズ干渉ギリギリまでのレンズ可動範囲
            var slide = measurementContextViewModel.SelectedSampleContainer as PreparedSlide; // サンプルが乗せられた中だ

            #region mmからμmに変換して、中心座標も計算
            double rectX, rectY, rectW, rectH;
            rectX = rectY = rectW = rectH = default(double);
            if ( chamber.AttachmentType == EAttachmentType.Bottom_Slide_Jig ) {
                // The observable rectangle is moved from the slide's corner to its centre. For
                // example, a 76 mm slide with observable X at 10 mm starts at -38 + 10 = -28 mm.
                rectX = (double)((0 - slide.Width_mm / 2) + slide.ObservableAreaRectX_mm);
                rectY = (double)((0 - slide.Depth_mm / 2) + slide.ObservableAreaRectY_mm);
                rectW = (double)slide.ObservableAreaRectWidth_mm;
                rectH = (double)slide.ObservableAreaRectHeight_mm;
            } else {
                rectX = (double)((0 - slide.Width_mm / 2) + slide.ObservableAreaRectX_mm);
                rectY = (double)((0 - slide.Depth_mm / 2) + slide.ObservableAreaRectY_mm);
                rectW = (double)slide.ObservableAreaRectWidth_mm;
                rectH = (double)slide.ObservableAreaRectHeight_mm;
            }
            var actualSCMRect = new Rect(rectX, rectY, rectW, rectH);
            #endregion

            var well = MeasurementSetting.Wells[0];
            
            // Only a partial overlap produces a restriction. When the reachable region covers the
            // whole observable area, the whole slide can be used.
            if (SCableArea.IntersectsWith(actualSCMRect) && !SCableArea.Contains(actualSCMRect)) { // ぴったりスライドと一致したければ、スライドガラス全体を利用する。
                var scm = actualSCMRect; scm.Intersect(SCableArea); // 交差した領域
                //region - actualSCMRect にして、素直なに右下向きで 0~1.0 の割合算出
                var relativeX = ( scm.X - actualSCMRect.X ) / actualSCMRect.Width;
                var relativeY = ( scm.Y - actualSCMRect.Y ) / actualSCMRect.Height;
                var relativeW = scm.Width / actualSCMRect.Width;
                var relativeH = scm.Height / actualSCMRect.Height;

                // UISC右下向きにする。
                var X = relativeX * this.MUISModel.SCUILenghtX_pixel;
                var Y = relativeY * this.MUISModel.SCUILenghtY_pixel;
                var W = relativeW * this.MUISModel.SCUILenghtX_pixel;
                var H = relativeH * this.MUISModel.SCUILenghtY_pixel;

                // The base rectangle is the whole map, and the moving area is the reachable part
                // in the same pixel space.
                var SC = new Rect(0, 0, this.MUISModel.SCUILenghtX_pixel, this.MUISModel.SCUILenghtY_pixel);
                var MoveArea = new Rect(X, Y, W, H);

                var rec = new MapRestricted(SC, MoveArea) {
                    Shape = ERestrictedShape.RectangleRectangle
                };
                MapRestricedInfoDic.Add(well, rec);
            }
        }

        // region GetRenzAccessableRegion 系
        private Rect GetRenzAccessableRegion(ObjectiveLensViewModel lens, AttachmentProvider chamber, SampleContainer sampleContainer, decimal hOffset, decimal vOffset) {
            // ICMの場合モーター位置をもとに算出
            if( MainViewModel.Current.EquipmentProvider.MachineType != EMachineType.CV1000 ) {
                return GetRenzAccessableRegionICM(lens, chamber, sampleContainer, hOffset, vOffset);
            } else {
                //CV-1000 モーター位置ではなく装置後板にワーク取り付けのプロトコルで可動範囲を算出
                return GetRenzAccessableRegionCV1000( chamber, sampleContainer, hOffset, vOffset);
            }
        }

        /// <summary>
        /// Without an additional attachment, the region is the window centred on the origin, shrunk
        /// by the margin on each side. For example, a 40×30 mm window with a 2 mm margin gives
        /// (-18,-13) to (18,13). When the guide-wall rule applies, the guide wall's right and top
        /// amounts are first taken off the half-sizes.
        /// </summary>
        private Rect GetRenzAccessableRegionICM(ObjectiveLensViewModel lens, AttachmentProvider chamber, SampleContainer sampleContainer, decimal hOffset, decimal vOffset) {
            Rect ret = new Rect();
            if(chamber.AdditionalAttachment == null) {
                decimal x;
                decimal y;
                if (this.UseGuideWallRestrictByICMAttachment(lens, sampleContainer, chamber)) {
                    x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2 - chamber.HolderInfoList[0].GuideWallAll.Right;
                    y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2 - chamber.HolderInfoList[0].GuideWallAll.Top;
                } else {
                    x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2;
                    y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2;
                }
                ret = new Rect(new Point((double)(-x + hOffset), (double)(-y + vOffset)), new Point((double)(x - hOffset), (double)(y - vOffset)));
            } else {
                // The 4-slide attachment keeps the window centred on the origin. IDs other than
                // the three handled here return a zero-size rectangle at the origin.
                if(chamber.AdditionalAttachment.ID == AdditionalAttachment.ID_4Slide) {
                    var x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2;
                    var y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2;
                    ret = new Rect(new Point((double)(-x + hOffset), (double)(-y + vOffset)), new Point((double)(x - hOffset), (double)(y - vOffset)));
                } else if(chamber.AdditionalAttachment.ID == AdditionalAttachment.ID_CoverGlassChamber) {
                    var x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2;
                    var y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2;
                    var centerX = (decimal)chamber.HolderInfoList[0].Center.X;
                    var centerY = (decimal)chamber.HolderInfoList[0].Center.Y;
                    // The cover glass chamber and the right slide jig centre the window on the
                    // holder's Center rather than on the origin.
                    ret = new Rect(new Point((double)((centerX - x) + hOffset), (double)((centerY - y) + vOffset)), new Point((double)((centerX + x) - hOffset), (double)((centerY + y) - vOffset)));
                } else if(chamber.AdditionalAttachment.ID == AdditionalAttachment.ID_Right_Slide_Jig) {
                    var x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2;
                    var y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2;
                    var centerX = (decimal)chamber.HolderInfoList[0].Center.X;
                    var centerY = (decimal)chamber.HolderInfoList[0].Center.Y;
                    ret = new Rect(new Point((double)((centerX - x) + hOffset), (double)((centerY - y) + vOffset)), new Point((double)((centerX + x) - hOffset), (double)((centerY + y) - vOffset)));
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds the reachable region from the attachment type. Types not listed return a
        /// zero-size rectangle at the origin.
        /// </summary>
        private Rect GetRenzAccessableRegionCV1000(AttachmentProvider chamber, SampleContainer sampleContainer, decimal hOffset, decimal vOffset) {
            Rect ret = new Rect();
            if(chamber.AttachmentType == EAttachmentType.AdditionalAttachment) {
                var holderInfo = chamber.HolderInfoList.First();
                //フィルムチャンバー装着時はアタッチメントXMLを確認する
                if(chamber.CoverGlassChamberGasket != null) {
                    // When gasket data exists, the gasket matching the current gasket type
                    // replaces the holder, provided it defines a window size. SingleOrDefault
                    // throws if more than one gasket has that type.
                    var galsetType = AppModel.CurrentInstance.MeasurementContextViewModel.CoverGlassChamberGasketType;
                    var galset = chamber.CoverGlassChamberGasket.SingleOrDefault(g => g.GasketType == galsetType);
                    if (galset != null && galset.LensAccessWindowSize != null)
                        holderInfo = galset;
                }

                var x = (decimal)holderInfo.LensAccessWindowSize.X / 2;
                var y = (decimal)holderInfo.LensAccessWindowSize.Y / 2;

                ret = new Rect(new Point((double)(-x + hOffset), (double)(-y + vOffset)), new Point((double)(x - hOffset), (double)(y - vOffset)));
            } else if(chamber.AttachmentType == EAttachmentType.Slide || chamber.AttachmentType == EAttachmentType.SlideJig || chamber.AttachmentType == EAttachmentType.WellPlate || chamber.AttachmentType == EAttachmentType.MicroSlideChamber) {
                var x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2;
                var y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2;
                ret = new Rect(new Point((double)(-x + hOffset), (double)(-y + vOffset)), new Point((double)(x - hOffset), (double)(y - vOffset)));
            } else if(chamber.AttachmentType == EAttachmentType.Bottom_Slide_Jig) {
                var x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2;
                var y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2;
                ret = new Rect(new Point((double)(-x + hOffset), (double)(-y + vOffset)), new Point((double)(x - hOffset), (double)(y - vOffset)));
            } else if(chamber.AttachmentType == EAttachmentType.OpenSlideChamber) {
                var x = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.X / 2;
                var y = (decimal)chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2;
                // The right edge comes from the container width less fixed amounts and the margin,
                // and the top is raised by a fixed amount. For example, width 76, half-window 20
                // and margin 2 put the right edge at 76 - 3 - 20 - 2 - 3 = 48.
                decimal width = sampleContainer is PreparedSlide ? (sampleContainer as PreparedSlide).Width_mm : (sampleContainer as CoverGlassChamber).Width_mm;//対物レンズが接触する可能性のある最大のx幅を取得
                ret = new Rect(new Point((double)(-x + hOffset), (double)(-y + vOffset)), new Point((double)(width - 3 - x - hOffset - 3), (double)(y + 4.75m - vOffset)));
            }
            return ret;
        }
        #endregion

        #region ウェルプレート計場処理

        /// <summary>
        /// Applies the same margin on both axes before running the per-well comparison.
        /// </summary>
        private void Calc_RestrictDic_WellPlate(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber) {
            decimal vOffset = default(decimal), hOffset = default(decimal);
            hOffset = vOffset = this.DefineOffsetRestrction(lens, container, chamber);
            Calc_RestricDic_WellPlate(lens, chamber, container, hOffset, vOffset);
        }

        /// <summary>
        /// Each well's bottom, plus a margin, is compared with the reachable region. A well wholly
        /// inside gets no entry, and one wholly outside gets null. A partly reachable well gets a
        /// pixel restriction, or null when DecisionMeasureWell finds too little usable area. The
        /// non-null restrictions are then intersected to form the shared same-setting restriction.
        /// </summary>
        private void Calc_RestricDic_WellPlate(ObjectiveLensViewModel lens, AttachmentProvider chamber, SampleContainer container, decimal hOffset, decimal vOffset) {
            var wellPlate = container as IWellHandling;
            var arena = measurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            var rec = GetRenzAccessableRegion(lens, chamber, container, hOffset, vOffset);

            decimal cenW, cenH;
            GetWellCenterOffset(container, out cenW, out cenH);

            foreach(var well in MeasurementSetting.Wells) {
                Coord realWellCenterPos = new Coord();
                realWellCenterPos.X = well.CenterCoord.X + cenW;
                // The stage-centre offset is added before the Y sign is flipped, so the well
                // centre is in the same orientation as the region built from the access window.
                realWellCenterPos.Y = -( well.CenterCoord.Y + cenH );

                // Well底面寸法から＋マージンの移動範囲
                var widthMM = (double)(decimal)wellPlate.WellBottomWidth_mm + MUISModel.MapMarginRange_mm * 2;
                var heightMM = (double)(decimal)wellPlate.WellBottomHeight_mm + MUISModel.MapMarginRange_mm * 2;

                var sameWellArea = new Rect(
                    (double)realWellCenterPos.X - widthMM / 2,
                    (double)realWellCenterPos.Y - heightMM / 2,
                    widthMM,
                    heightMM
                );
                if(rec.IntersectsWith(sameWellArea) && !rec.Contains(sameWellArea)) {
                    var same = sameWellArea; same.Intersect(rec); // 交差する領域
                    //region - actualSCMRect にして、素直なに右下向きで 0~1.0 の割合算出
                    var relativeX = ( same.X - sameWellArea.X ) / sameWellArea.Width;
                    var relativeY = ( same.Y - sameWellArea.Y ) / sameWellArea.Height;
                    var relativeW = same.Width / sameWellArea.Width;
                    var relativeH = same.Height / sameWellArea.Height;

                    // UISC右下向きにする。
                    var X = relativeX * this.MUISModel.SCUILenghtX_pixel;
                    var Y = relativeY * this.MUISModel.SCUILenghtY_pixel;
                    var W = relativeW * this.MUISModel.SCUILenghtX_pixel;
                    var H = relativeH * this.MUISModel.SCUILenghtY_pixel;

                    Rect MoveArea = new Rect(X, Y, W, H);
                    // When too little of the central area remains usable, the well gets null
                    // instead of a restriction.
                    if ( this.DecisionMeasureWell( chamber, container, wellPlate, MoveArea) ) {
                        MapRestricedInfoDic.Add(well, null);
                    } else {
                        MoveArea = new Rect(X, Y, W, H);
                        var rec2 = new MapRestricted(new Rect(0, 0, this.MUISModel.SCUILenghtX_pixel, this.MUISModel.SCUILenghtY_pixel), MoveArea) { Shape = ERestrictedShape.RectangleRectangle };
                        MapRestricedInfoDic.Add(well, rec2);
                    }
                } else if(!rec.Contains(sameWellArea)) {
                    MapRestricedInfoDic.Add(well, null);
                }
            }

            // With no entries, every well was wholly reachable, so both the shared restriction and
            // SameSettingRect keep their reset values.
            if(MapRestricedInfoDic.Count == 0)
                return;

            // When every entry is null, no well is usable, so same-setting placement is marked
            // impossible.
            if(MapRestricedInfoDic.Where(a => a.Value != null).ToList().Count == 0) {
                SameSettingRect = Rect.Empty;
                return;
            }

            // すべて可能なところに移動する場合、局所領域の共通部分が最大のものを対象とする
            var ele = MapRestricedInfoDic.Where(a => a.Value != null).ToList().First().Value.Rect;
            foreach(var mr in MapRestricedInfoDic.Values) {
                if(mr != null)
                    ele.Intersect(mr.Rect);
            }

            // Rejects a common area smaller than the occupancy threshold, and applies that size
            // test only to plates with more than 6 wells. Each axis uses the real length plus a
            // third of the gap to the full length. For example, 600 real and 700 full give 633.3
            // px per side, about 401111 px², and a ratio of 0.5 sets the threshold near 200556
            // px².
            if ( ele.Size.IsEmpty || 
                ( ele.Size.Width * ele.Size.Height < ( this.MUISModel.RealSCUILenghtX_pixel + ( MUISModel.SCUILenghtX_pixel - this.MUISModel.RealSCUILenghtX_pixel ) / 3 ) * ( this.MUISModel.RealSCUILenghtY_pixel + ( MUISModel.SCUILenghtY_pixel - this.MUISModel.RealSCUILenghtY_pixel ) / 3 ) * (double)SystemParameter.EnabledWellOccupancyRatioOfEachArea && wellPlate.WellCount > 6) ) {
                this.SameSettingRect = Rect.Empty;
                ele = new Rect() { X = 0, Y = 0, Width = 0, Height = 0 };
                return;
            } else {
                // On success SameSettingRect is left at its reset value, and only the shared
                // restriction is assigned.
                var tElePR = new Rect(0, 0, this.MUISModel.SCUILenghtX_pixel, this.MUISModel.SCUILenghtY_pixel);
                this.sameSettingMapRestriced = new MapRestricted(tElePR, ele) { Shape = ERestrictedShape.RectangleRectangle };
            }
        }

        /// <summary>
        /// The stage-centre offset is applied only when the map parameter enables it and the
        /// container asks for stage-centre correction. Otherwise both offsets are zero. The
        /// configured values are divided by 1000 before use.
        /// </summary>
        private void GetWellCenterOffset(SampleContainer container, out decimal offsetX, out decimal offsetY) {
            if(MapParameter.UseOffsetToMapRestricted && container.DoStageCenterCorrection) {
                offsetX = SystemParameter.StageCenterOffsetX / 1000;
                offsetY = SystemParameter.StageCenterOffsetY / 1000;
            } else {
                offsetX = default(decimal);
                offsetY = default(decimal);
            }
        }

        /// <summary>
        /// Returns true when the well should be dropped. The bottom slide jig, open slide chamber
        /// and right slide jig never drop wells, and neither does a cover glass chamber with at
        /// most 2 wells. Otherwise the usable area is the reachable rectangle clipped to the
        /// central area of the map, and it is compared with the same threshold used for the shared
        /// area.
        /// </summary>
        private bool DecisionMeasureWell(AttachmentProvider attachment, SampleContainer container, IWellHandling wellPlate,Rect enabledWellRect ) {
            switch ( attachment.AttachmentType ) {
                case EAttachmentType.Bottom_Slide_Jig:
                case EAttachmentType.OpenSlideChamber:
                    return false;
                default:break;
            }
            if( attachment.AdditionalAttachment != null ) {
                if( attachment.AdditionalAttachment.ID == AdditionalAttachment.ID_Right_Slide_Jig ) {
                    return false;
                }
                if( attachment.AdditionalAttachment.ID == AdditionalAttachment.ID_CoverGlassChamber && (container as IWellHandling).WellCount <= 2 ) {
                    return false;
                }
            }

            var enabledArea = new Rect() {
                X = ( this.MUISModel.SCUILenghtX_pixel - this.MUISModel.RealSCUILenghtX_pixel ) / 2,
                Y = ( this.MUISModel.SCUILenghtX_pixel - this.MUISModel.RealSCUILenghtX_pixel ) / 2,
                Width = this.MUISModel.RealSCUILenghtX_pixel,
                Height = this.MUISModel.RealSCUILenghtY_pixel
            };

            enabledArea.Intersect(enabledWellRect);
            // With no overlap there is nothing usable, so the well is dropped.
            if (enabledArea.IsEmpty ) {
                return true;
            }

            return enabledArea.Width * enabledArea.Height < ( this.MUISModel.RealSCUILenghtX_pixel + ( this.MUISModel.SCUILenghtX_pixel - this.MUISModel.RealSCUILenghtX_pixel ) / 3 ) * ( this.MUISModel.RealSCUILenghtY_pixel + ( this.MUISModel.SCUILenghtY_pixel - this.MUISModel.RealSCUILenghtY_pixel ) / 3 ) * (double)SystemParameter.EnabledWellOccupancyRatioOfEachArea;
        }

        #endregion


        /// <summary>
        /// Returns null when there is no current well, which every check treats as unrestricted.
        /// </summary>
        public MapRestricted GetRestrictOfCurrentWell() {
            var well = MeasurementViewModel.CurrentWell;
            if(well == null)
                return null;
            return GetRestrictByWell(well);
        }
        /// <summary>
        /// In same-setting mode the shared restriction is returned whatever well is passed.
        /// Otherwise a missing key and a null entry both give null.
        /// </summary>
        public MapRestricted GetRestrictByWell(Well well) {
            if (MeasurementSetting.Wells.UsesSameSettingParWell) {
                return this.sameSettingMapRestriced;
            } else {
                if (MapRestricedInfoDic.ContainsKey(well)) {
                    return MapRestricedInfoDic[well];
                } else {
                    return null;
                }
            }
        }

        /// <summary>
        /// 現在ウェル局所の領域が
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public bool IsEnableMoveAndWriteArea(Rect rect) {
            // An area is allowed only when it fits both the lens restriction and the container's
            // outline on the map.
            return IsEnableMoveAndWriteAreaAboutMapRestrict(rect) && IsEnableMoveAndWriteAreaAboutSampleContainer(rect);
        }

        /// <summary>
        /// Measurmenedで押された位置が規制範囲内と判定されるか。
        /// </summary>
        /// <param name="posX"></param>
        /// <param name="posY"></param>
        /// <returns></returns>
        public bool IsEnableMoveOneArea(decimal posX, decimal posY) {
            // ByWell recording always accepts the position without checking any geometry.
            if (this.MeasurementViewModel.RecordingMode == Model.Models.ERecordingMode.ByWell) {
                return true; 
            }
            // A camera-frame-sized rectangle with its top-left at the converted position is what
            // gets checked.
            var pos = MUISModel.Calc_um_To_UI(posX, posY);
            var rect = new Rect()
            {
                X = pos.X,
                Y = pos.Y,
                Width = MUISModel.CameraUIXsize_pixel,
                Height = MUISModel.CameraUIYsize_pixel,
            };
            return IsEnableMoveAndWriteArea(rect);
        }

        /// <summary>
        /// 指定した領域が試料規制内に収まるかを返却
        /// </summary>
        /// <returns></returns>
        private bool IsEnableMoveAndWriteAreaAboutSampleContainer(Rect rect) {
            // A dish requires all four corners inside the map circle, a slide or well container
            // requires the map rectangle to contain the area, and any other container passes.
            var sc = measurementViewModel.SourceMeasurementContextViewModel.SelectedSampleContainer;
            if(sc is Dish) {
                var uiSC = MUISModel.SCUILenghtX_pixel / 2d;
                var uiSCCent = new Point() {
                    X = uiSC,
                    Y = uiSC,
                };
                return IsInnerOnCircle(rect, uiSC, uiSCCent);
            } else if(sc is PreparedSlide || sc is IWellHandling) {
                var r = new Rect() {
                    X = 0,
                    Y = 0,
                    Width = MUISModel.SCUILenghtX_pixel,
                    Height = MUISModel.SCUILenghtY_pixel
                };
                return r.Contains(rect);
            }
            return true;
        }
        
        private bool IsEnableMoveAndWriteAreaAboutMapRestrict(Rect rect) {
            MapRestricted map1 = GetRestrictOfCurrentWell();
            return IsEnableMoveAndWriteAreaAboutMapRestrictBase(ref rect, map1);
        }

        private bool IsEnableMoveAndWriteAreaAboutMapRestrict(Rect rect, MapRestricted mapRestricted) {
            return IsEnableMoveAndWriteAreaAboutMapRestrictBase(ref rect, mapRestricted);
        }

        /// <summary>
        /// The lens-restriction bypass setting, or a null restriction, lets every area pass.
        /// RoundRound tests corners against the restriction circle, and every other shape tests
        /// containment in the restriction rectangle.
        /// </summary>
        private bool IsEnableMoveAndWriteAreaAboutMapRestrictBase(ref Rect rect, MapRestricted mapRestricted) {
            if( this.SystemParameter.CancelObjectiveLensRestriction ) {
                return true;
            }

            if (mapRestricted == null)
                return true;

            if(mapRestricted.Shape == ERestrictedShape.RoundRectanle) {
                var localRect = mapRestricted.Rect;
                return localRect.Contains(rect);
            } else if(mapRestricted.Shape == ERestrictedShape.RoundRound) {
                var uiSCLWD = mapRestricted.Radius;
                var uiSCCent = mapRestricted.Center;
                return IsInnerOnCircle(rect, uiSCLWD, uiSCCent);
            } else {
                return mapRestricted.Rect.Contains(rect);
            }
        }

        /// <summary>
        /// True when all four corners lie inside or on the circle, compared by squared distance.
        /// For example, with centre (350,350) and r = 260, corner (100,100) gives 125000 &gt;
        /// 67600, so the result is false.
        /// </summary>
        private bool IsInnerOnCircle(Rect rect, double r, Point p) {
            var pnt = rect.TopLeft;
            if(Math.Pow(pnt.X - p.X, 2) + Math.Pow(pnt.Y - p.Y, 2) > Math.Pow(r, 2))
                return false;
            pnt = rect.TopRight;
            if(Math.Pow(pnt.X - p.X, 2) + Math.Pow(pnt.Y - p.Y, 2) > Math.Pow(r, 2))
                return false;
            pnt = rect.BottomLeft;
            if(Math.Pow(pnt.X - p.X, 2) + Math.Pow(pnt.Y - p.Y, 2) > Math.Pow(r, 2))
                return false;
            pnt = rect.BottomRight;
            if(Math.Pow(pnt.X - p.X, 2) + Math.Pow(pnt.Y - p.Y, 2) > Math.Pow(r, 2))
                return false;
            return true;
        }

        /// <summary>
        /// Moves a single camera frame into the container outline and then into the current well's
        /// restriction, and returns its new top-left in micrometres without checking the moved
        /// frame again.
        /// </summary>
        public Coord<decimal> CorrectionOneAreaPosition(decimal posX, decimal posY) {
            var pos = MUISModel.Calc_um_To_UI(posX, posY);
            Rect rect = new Rect()
            {
                X = pos.X,
                Y = pos.Y,
                Width = MUISModel.CameraUIXsize_pixel,
                Height = MUISModel.CameraUIYsize_pixel,
            };
            var map1 = GetRestrictOfCurrentWell();
            rect = CorrectionAreaPositionRect(rect, map1);
            return MUISModel.Calc_UI_To_um(rect.X, rect.Y);
        }

        /// <summary>
        /// Corrects the whole tiled area of Column×Row camera frames. If the moved rectangle passes
        /// both checks, areaVM is updated in place and returned. Otherwise null is returned and
        /// areaVM is not changed.
        /// </summary>
        public Controls.AreaViewModel CorrectionAreaPosition(Well well, Controls.AreaViewModel areaVM, bool useSameArea) {

            var rect = new Rect() {
                X = areaVM.StartPoint_pixel.X,
                Y = areaVM.StartPoint_pixel.Y,
                Width = MUISModel.CameraUIXsize_pixel * areaVM.Column,
                Height = MUISModel.CameraUIYsize_pixel * areaVM.Row
            };
            MapRestricted map1 = null;
            if(useSameArea) {
                map1 = this.sameSettingMapRestriced;
            } else {
                map1 = GetRestrictByWell(well);
            }
            rect = CorrectionAreaPositionRect(rect, map1);
            if(IsEnableMoveAndWriteAreaAboutSampleContainer(rect) && IsEnableMoveAndWriteAreaAboutMapRestrict(rect, map1)) {
                areaVM.StartPoint_pixel = rect.TopLeft;
                areaVM.CanvasLeft = rect.Left;
                areaVM.CanvasTop = rect.Top;
                areaVM.EndPoint_pixel = new Point(
                    areaVM.StartPoint_pixel.X + areaVM.Column * MUISModel.CameraUIXsize_pixel,
                    areaVM.StartPoint_pixel.Y + areaVM.Row * MUISModel.CameraUIYsize_pixel
                );
                areaVM.SetArea();
                return areaVM;
            }
            return null;
        }

        /// <summary>
        /// The container outline is applied first and the lens restriction second, so the second
        /// move can take the area back out of the outline. The final checks in
        /// CorrectionAreaPosition catch this. A null restriction always passes, so Shape is never
        /// read from a null restriction.
        /// </summary>
        private Rect CorrectionAreaPositionRect(Rect rect, MapRestricted mapRestricted) {

            if(!IsEnableMoveAndWriteAreaAboutSampleContainer(rect)) {
                var sc = measurementViewModel.SourceMeasurementContextViewModel.SelectedSampleContainer;
                if(sc is Dish) {
                    var uiSC = MUISModel.SCUILenghtX_pixel / 2d; // 広域画像では一番大きな円い部分
                    // A dish uses the map circle's radius, which is half the X pixel length.
                    rect = MoveInnerCircle(rect, uiSC);
                } else {
                    var r = new Rect() {
                        X = 0,
                        Y = 0,
                        Width = MUISModel.SCUILenghtX_pixel,
                        Height = MUISModel.SCUILenghtY_pixel
                    };
                    rect = MoveInnerRect(rect, r);
                }
            }
            if(!IsEnableMoveAndWriteAreaAboutMapRestrict(rect, mapRestricted)) {
                if(mapRestricted.Shape == ERestrictedShape.RoundRound) {
                    var innerR = mapRestricted.Radius;
                    rect = MoveInnerCircle(rect, innerR);
                } else if(mapRestricted.Shape == ERestrictedShape.RoundRectanle) {
                    rect = MoveInnerRect(rect, mapRestricted.Rect);
                } else {
                    rect = MoveInnerRect(rect, mapRestricted.Rect);
                }
            }

            return rect;
        }


        /// <summary>
        /// Picks the corner farthest from a point one camera frame up-left of the map centre, then
        /// shifts the rectangle so that corner lands on the ray from the map centre at the radius
        /// less one camera frame. For example, with centre 350, innerR 260, a 50 px frame and
        /// corner (600,350), the target is (560,350), a shift of -40 in X.
        /// </summary>
        private Rect MoveInnerCircle(Rect rect, double innerR) {
            var uiSC = MUISModel.SCUILenghtX_pixel / 2d;

            var uiSCCent = new Point() {
                X = uiSC - MUISModel.CameraUIXsize_pixel,
                Y = uiSC - MUISModel.CameraUIYsize_pixel,
            };

            var pnt1 = rect.TopLeft;
            var pnt2 = rect.TopRight;
            var pnt3 = rect.BottomLeft;
            var pnt4 = rect.BottomRight;
            var d1 = Math.Pow(pnt1.X - uiSCCent.X, 2) + Math.Pow(pnt1.Y - uiSCCent.Y, 2);
            var d2 = Math.Pow(pnt2.X - uiSCCent.X, 2) + Math.Pow(pnt2.Y - uiSCCent.Y, 2);
            var d3 = Math.Pow(pnt3.X - uiSCCent.X, 2) + Math.Pow(pnt3.Y - uiSCCent.Y, 2);
            var d4 = Math.Pow(pnt4.X - uiSCCent.X, 2) + Math.Pow(pnt4.Y - uiSCCent.Y, 2);

            Point target = pnt1;
            double d = d1;
            if(d2 > d) {
                d = d2;
                target = pnt2;
            }
            if(d3 > d) {
                d = d3;
                target = pnt3;
            }
            if(d4 > d) {
                d = d4;
                target = pnt4;
            }
            var length = Math.Sqrt(Math.Pow(target.X - uiSC, 2) + Math.Pow(target.Y - uiSC, 2));
            var tmpX = (target.X - uiSC) / length;
            var tmpY = (target.Y - uiSC) / length;
            var mustApp = new Point() {
                X = (innerR - MUISModel.CameraUIXsize_pixel) * tmpX + uiSC,
                Y = (innerR - MUISModel.CameraUIYsize_pixel) * tmpY + uiSC,
            };
            var movedX = mustApp.X - target.X;
            var movedY = mustApp.Y - target.Y;
            rect.X = rect.X + movedX;
            rect.Y = rect.Y + movedY;
            return rect;
        }

        /// <summary>
        /// Takes the corner farthest from the map centre and clamps it into the restriction
        /// rectangle separately on each axis, moving the whole rectangle by the same amount. For
        /// example, a restriction from 100 to 600 and a corner at X 650 give a shift of -50.
        /// </summary>
        public Rect MoveInnerRect(Rect rect, Rect rectRestrict) {
            var uiSCCent = new Point() {
                X = MUISModel.SCUILenghtX_pixel / 2,
                Y = MUISModel.SCUILenghtY_pixel / 2,
            };
            var pnt1 = rect.TopLeft;
            var pnt2 = rect.TopRight;
            var pnt3 = rect.BottomLeft;
            var pnt4 = rect.BottomRight;
            var d1 = Math.Pow(pnt1.X - uiSCCent.X, 2) + Math.Pow(pnt1.Y - uiSCCent.Y, 2);
            var d2 = Math.Pow(pnt2.X - uiSCCent.X, 2) + Math.Pow(pnt2.Y - uiSCCent.Y, 2);
            var d3 = Math.Pow(pnt3.X - uiSCCent.X, 2) + Math.Pow(pnt3.Y - uiSCCent.Y, 2);
            var d4 = Math.Pow(pnt4.X - uiSCCent.X, 2) + Math.Pow(pnt4.Y - uiSCCent.Y, 2);
            var target = pnt1;
            double d = d1;
            if(d2 > d) {
                d = d2;
                target = pnt2;
            }
            if(d3 > d) {
                d = d3;
                target = pnt3;
            }
            if(d4 > d) {
                d = d4;
                target = pnt4;
            }
            var movedX = 0.0;
            var movedY = 0.0;
            if(target.X > rectRestrict.X + rectRestrict.Width) {
                movedX = rectRestrict.X + rectRestrict.Width - target.X;
            } else if(target.X < rectRestrict.X) {
                movedX = rectRestrict.X - target.X;
            }
            if(target.Y > rectRestrict.Y + rectRestrict.Height) {
                movedY = rectRestrict.Y + rectRestrict.Height - target.Y;
            } else if(target.Y < rectRestrict.Y) {
                movedY = rectRestrict.Y - target.Y;
            }
            rect.X = rect.X + movedX;
            rect.Y = rect.Y + movedY;
            return rect;
        }

        /// <summary>
        /// Returns the largest reachable position for the current well in map micrometres, by
        /// converting the restriction's right and top edges back from pixels. Without a restriction
        /// it is half the map length less the margin. For a rectangle with base width 700 whose
        /// right edge is at 600, the fraction is (600-350)/350 ≈ 0.714 of the half length, minus
        /// the margin.
        /// </summary>
        public Coord<decimal> GetSampleContainerLimitLenghtMax() {
            decimal defOfX = (decimal)MUISModel.MapMarginRange_mm;
            decimal defOfY = (decimal)MUISModel.MapMarginRange_mm;
            var map1 = GetRestrictOfCurrentWell();
            if(map1 == null) {
                return new Coord<decimal>() {
                    X = (decimal)MUISModel.SCLenghtX_um / 2 - defOfX,
                    Y = (decimal)MUISModel.SCLenghtY_um / 2 - defOfY,
                };
            } else {
                if(map1.Shape == ERestrictedShape.RoundRectanle) {
                    var value = new Coord<decimal>();
                    value.X = (decimal)( ( map1.Rect.X + map1.Rect.Width - map1.BaseRadius ) / map1.BaseRadius * ( (double)MUISModel.SCLenghtX_um / 2 ) );
                    value.Y = (decimal)( ( map1.BaseRadius - map1.Rect.Y ) / map1.BaseRadius * ( (double)MUISModel.SCLenghtX_um / 2 ) );
                    return value;
                } else if(map1.Shape == ERestrictedShape.RoundRound) {
                    return new Coord<decimal>() {
                        X = (decimal)( map1.Radius / map1.BaseRadius * ( (double)MUISModel.SCLenghtX_um / 2 ) - (double)defOfX ),
                        Y = (decimal)( map1.Radius / map1.BaseRadius * ( (double)MUISModel.SCLenghtY_um / 2 ) - (double)defOfY ),
                    };
                } else {
                    var value = new Coord<decimal>();
                    value.X = (decimal)( ( map1.Rect.X + map1.Rect.Width - map1.BaseRect.Width / 2 ) / ( map1.BaseRect.Width / 2 ) * ( (
                        double)MUISModel.SCLenghtX_um / 2 ) ) - defOfX;
                    // Pixel Y grows downward, so the top edge is negated to give the maximum Y.
                    value.Y = (decimal)( -( map1.Rect.Y - map1.BaseRect.Height / 2 ) / ( map1.BaseRect.Height / 2 ) * ( (
                        double)MUISModel.SCLenghtY_um / 2 ) ) - defOfY;
                    return value;
                }
            }
        }

        /// <summary>
        /// Mirror of the maximum. It uses the left and bottom edges of the restriction, with signs
        /// flipped and the margin added rather than subtracted.
        /// </summary>
        public Coord<decimal> GetSampleContainerLimitLenghtMin() {
            decimal defOfX = (decimal)MUISModel.MapMarginRange_mm;
            decimal defOfY = (decimal)MUISModel.MapMarginRange_mm;
            var map1 = GetRestrictOfCurrentWell();
            if(map1 == null) {
                return new Coord<decimal>() {
                    X = -(decimal)MUISModel.SCLenghtX_um / 2 + defOfX,
                    Y = -(decimal)MUISModel.SCLenghtY_um / 2 + defOfY,
                };
            } else {
                if(map1.Shape == ERestrictedShape.RoundRectanle) {
                    var value = new Coord<decimal>();
                    value.X = (decimal)( ( map1.Rect.X - map1.BaseRadius ) / map1.BaseRadius * ( (double)MUISModel.SCLenghtX_um / 2 ) );
                    value.Y = (decimal)( ( map1.BaseRadius - ( map1.Rect.Y + map1.Rect.Height ) ) / map1.BaseRadius * ( (double)MUISModel.SCLenghtX_um / 2 ) );
                    return value;
                } else if(map1.Shape == ERestrictedShape.RoundRound) {
                    return new Coord<decimal> {
                        X = -(decimal)( map1.Radius / map1.BaseRadius * ( (double)MUISModel.SCLenghtX_um / 2 ) - (double)defOfX ),
                        Y = -(decimal)( map1.Radius / map1.BaseRadius * ( (double)MUISModel.SCLenghtY_um / 2 ) - (double)defOfY ),
                    };
                } else {
                    var value = new Coord<decimal>();
                    value.X = (decimal)( ( map1.Rect.X - map1.BaseRect.Width / 2 ) / ( map1.BaseRect.Width / 2 ) * ( (
                        double)MUISModel.SCLenghtX_um / 2 ) ) + defOfX;
                    // The bottom edge, negated, gives the smallest Y, because pixel Y grows
                    // downward.
                    value.Y = (decimal)( -( map1.Rect.Y + map1.Rect.Height - map1.BaseRect.Height / 2 ) / ( map1.BaseRect.Height / 2 ) * ( (
                        double)MUISModel.SCLenghtY_um / 2 ) ) + defOfY;
                    return value;
                }
            }
        }
    }
}
