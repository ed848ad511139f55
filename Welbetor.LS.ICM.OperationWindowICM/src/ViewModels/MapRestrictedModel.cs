/*
 * Works out, for each well of the current measurement, which part of the map canvas the objective
 * lens can reach, then uses that to check and shift imaging-area rectangles drawn on the map.
 * Calc_RestrictDic resets the shared state, picks the lens, sample container and attachment, and
 * hands them to a calculator chosen either from an attachment-type table or from the additional
 * attachment. The calculators fill MapRestricedInfoDic with one MapRestricted per affected well,
 * plus a shared restriction and rect used when all wells share one setting. The query and
 * correction methods read that state, so MUISModel, MeasurementViewModel and
 * MeasurementContextViewModel must be assigned before calculating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Holds the per-well restriction state as instance fields. Most calculators are static twins
    /// that take every input and the dictionary by ref, and thin instance wrappers feed them this
    /// object's settings and copy their out-values back into the fields.
    /// </summary>
    public class MapRestrictedModel
    {
        /// <summary>
        /// Shared restriction returned for every well when the protocol uses the same setting per
        /// well; null when none could be formed.
        /// </summary>
        internal MapRestricted sameSettingMapRestriced;
        private MapUISizeModel mUISModel;
        private MeasurementViewModel measurementViewModel;
        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Shared-setting rect. Calculators set it to Rect.Empty when no well has a usable
        /// restriction; a zero-sized new Rect() means only "not computed" and is not treated as
        /// empty by IsNeededIgnoreUseSameSetting.
        /// </summary>
        private Rect sameSettingRect = new Rect();
        /// <summary>
        /// A well absent from this dictionary is unrestricted. A well present with a null value
        /// cannot be measured. A well with a value may only be used inside that MapRestricted.
        /// Calculators use Add, so a well can be entered only once per run.
        /// </summary>
        internal Dictionary<Well, MapRestricted> MapRestricedInfoDic = new Dictionary<Well,MapRestricted>();

        /// <summary>
        /// Backing field for DataBaseAccessDic, built on first use and then reused for the life of
        /// the object.
        /// </summary>
        private Dictionary<EAttachmentType, Action<ObjectiveLensViewModel, SampleContainer, AttachmentProvider, bool>> dataBaseAccessDic;

        /// <summary>
        /// Starts with an empty handler so Calc_RestrictDic can raise it without a null check.
        /// </summary>
        public event EventHandler RestrictDicCalcCompleted = (sender, arg) => { };

        public MapRestrictedModel()
        {
        }

        public MapUISizeModel MUISModel
        {
            get { return mUISModel; }
            set { mUISModel = value; }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set { measurementViewModel = value; }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set { measurementContextViewModel = value; }
        }
        /// <summary>
        /// Reaches through MeasurementViewModel.SourceMesurementSettingArias.Target on every read,
        /// so it throws if MeasurementViewModel or any link in that chain is null.
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {
                return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
            }
        }
        /// <summary>
        /// These three settings are read from AppModel.CurrentInstance on each access rather than
        /// cached, so a later calculation sees any change made in the meantime.
        /// </summary>
        public ZPositions ZPositions
        {
            get { return AppModel.CurrentInstance.SettingProvider.System.ZPositions; }
        }
        public OtherSystemParameters SystemParameter
        {
            get { return AppModel.CurrentInstance.SettingProvider.System.OtherSystemParameters; }
        }
        public MapParameter MapParameter
        {
            get { return AppModel.CurrentInstance.SettingProvider.System.MapParameter; }
        }

        /// <summary>
        /// Returns true only when the well has an entry and either its own entry is null or the
        /// shared rect equals Rect.Empty. A well without an entry, or with a restriction while the
        /// shared rect is merely zero-sized, gives false.
        /// </summary>
        public static bool IsNeededIgnoreUseSameSetting(Well well, Dictionary<Well, MapRestricted> mapRestricedInfoDic, Rect sameSettingRect)
        {
            if (mapRestricedInfoDic.ContainsKey(well))
            {
                if (mapRestricedInfoDic[well] == null || sameSettingRect == Rect.Empty)
                {
                    return true;
                }
            }
            return false;
        }
        public bool IsNeededIgnoreUseSameSetting(Well well)
        {
            return IsNeededIgnoreUseSameSetting(well, MapRestricedInfoDic, SameSettingRect);
        }

        /// <summary>
        /// Instance form that supplies the current protocol, this object's dictionary and its
        /// shared restriction.
        /// </summary>
        public bool IsNeededIgnore(Well well)
        {
            return IsNeededIgnore(well, MeasurementSetting, MapRestricedInfoDic, sameSettingMapRestriced);
        }

        /// <summary>
        /// True when the well has an entry and its effective restriction is null. Under the
        /// same-setting protocol the effective restriction is the shared one, so a well with its
        /// own non-null entry is still ignored when the shared restriction is null.
        /// </summary>
        public static bool IsNeededIgnore(Well well, ImagingProtocol imagingProtocol, Dictionary<Well, MapRestricted> mapRestricedInfoDic, MapRestricted sameSettingMapRestriced)
        {
            return mapRestricedInfoDic.ContainsKey(well) && GetRestrictByWell(well, imagingProtocol, mapRestricedInfoDic, sameSettingMapRestriced) == null;
        }

        public Rect SameSettingRect
        {
            get { return sameSettingRect; }
            set { sameSettingRect = value; }
        }


        /// <summary>
        /// Maps each attachment type to the calculator for its geometry: dish types go to the
        /// single-dish path, the three-dish type to the per-holder path, and slide and plate types
        /// to the slide or well-plate paths. Calc_RestrictDic indexes this directly, so an
        /// attachment type missing here throws KeyNotFoundException. The lambdas capture this
        /// instance.
        /// </summary>
        private Dictionary<EAttachmentType, Action<ObjectiveLensViewModel, SampleContainer, AttachmentProvider, bool>> DataBaseAccessDic
        {
            get
            {
                if (dataBaseAccessDic == null)
                {
                    dataBaseAccessDic = new Dictionary<EAttachmentType, Action<ObjectiveLensViewModel, SampleContainer, AttachmentProvider, bool>>()
                    {
                        { EAttachmentType.Dish30mm, (lenz, container, chamber, isRaiseMessage)=> { Calc_RestrictDic_Dish(lenz, container, chamber, isRaiseMessage); } },
                        { EAttachmentType.PetriDish30mm, (lenz, container, chamber, isRaiseMessage)=> { Calc_RestrictDic_Dish(lenz, container, chamber, isRaiseMessage); } },
                        { EAttachmentType.Dish3dish, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_3Dish(lenz, chamber, isRaiseMessage); } },
                        { EAttachmentType.OneSlideChamber, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.CQ1DishJigLeft14mm, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.CQ1DishJigLeft35mmPreCell15mm, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.OneSlideChamber1, (lenz, container, chamber, isRaiseMessage)=> { Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.SlideGlass, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_WellPlate(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.ICMSlideGlass, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_WellPlate(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.CQ1DishJigLeft35mmPreCell, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_Dish(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.WellPlate, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.Dish13mm, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_Dish(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.CQ1SlideJigRight, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_SlideOrCoverGlassChamber(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.CoverGlassChamber, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_WellPlate(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.CV1000DishJigLeft14mm, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_WellPlate(lenz, container, chamber, isRaiseMessage); } },    
                        { EAttachmentType.ICMWellPlate, (lenz, container, chamber, isRaiseMessage)=> {   Calc_RestrictDic_WellPlate(lenz, container, chamber, isRaiseMessage); } },    

                    };
                }
                return dataBaseAccessDic;
            }
        }
        /// <summary>
        /// Taken from MainViewModel.Current on each access.
        /// </summary>
        internal LensMovingRangeCalculator LensMovingRangeCalculator
        {
            get { return MainViewModel.Current.LensMovingRangeCalculator; }
        }
        /// <summary>
        /// Checked only on the non-table branch. When it is set, the dictionary stays cleared,
        /// every well reads as unrestricted, and the completion event still fires.
        /// </summary>
        public bool IsRestrictCheckSkip { get; set; }
        /// <summary>
        /// Calc_RestrictDic
        /// </summary>
        /// <param name="isRaiseMessage"></param>
        public void Calc_RestrictDic(bool isRaiseMessage)
        {
            // Returns without clearing anything or raising RestrictDicCalcCompleted, so the
            // previous results stay in place.
            if (MeasurementViewModel.CurrentObjectiveLens == null || measurementContextViewModel.SelectedSampleContainer == null)
            {
                return;
            }
            // This reset must come before dispatch: the dish and slide calculators Add into the
            // dictionary without clearing it, and Dictionary.Add throws on a well already present.
            // Calculators that do not set the shared values leave them null and zero-sized.
            MapRestricedInfoDic.Clear();
            sameSettingMapRestriced = null;
            SameSettingRect = new Rect();
            var lenz = MeasurementViewModel.CurrentObjectiveLens;
            // When the protocol has a current well, the container mounted on that well's sample
            // holder is used instead of the selected container, so per-holder containers are
            // respected.
            var container = MeasurementSetting.CurrentWell == null ? measurementContextViewModel.SelectedSampleContainer : measurementContextViewModel.GetCurrentSampleHolder(MeasurementSetting.CurrentWell.Number).MountedSampleContainer;
            var chamber = measurementContextViewModel.AttachmentProvider;
            // Machines of this type go through the attachment-type table. All other machine types
            // go through the static additional-attachment path, which can be skipped.
            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                var type = chamber.AttachmentType;
                DataBaseAccessDic[type].Invoke(lenz, container, chamber, isRaiseMessage);
            }
            else if(!IsRestrictCheckSkip)
            {
                MapRestricted restrict;
                Rect sameSettingRect;
                // The field is passed by ref so the static calculator fills this object's
                // dictionary directly. The shared out-values are then copied into the fields.
                Calc_RestrictDicOfCQ1(ref MapRestricedInfoDic, out restrict, out sameSettingRect, LensMovingRangeCalculator, lenz, chamber, container, MeasurementSetting.Wells, MapParameter, mUISModel, SystemParameter, ZPositions, isRaiseMessage);
                sameSettingMapRestriced = restrict;
                this.sameSettingRect = sameSettingRect;
            }

            // Raised after either branch, including the skip case, so listeners can redraw from
            // the new dictionary.
            RestrictDicCalcCompleted(this, EventArgs.Empty);
        }

        /// <summary>
        /// Chooses a calculator from the chamber's additional attachment. With none, the whole
        /// chamber is treated as a well plate. Dish-jig IDs use the single-dish path, which never
        /// assigns the shared outputs, so they stay null and zero-sized from the first two lines.
        /// An ID matched by no branch leaves the dictionary untouched.
        /// </summary>
        public static void Calc_RestrictDicOfCQ1(ref Dictionary<Well, MapRestricted> mapRestricedInfoDic, out MapRestricted sameSettingMapRestriced, out Rect sameSettingRect, LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel objLens, AttachmentProvider chamber, SampleContainer sampleContainer, Wells wells, MapParameter mapParameter, MapUISizeModel mUISModel, OtherSystemParameters systemParameter, ZPositions zPositions, bool isRaiseMessage)
        {
            sameSettingRect = new Rect();
            sameSettingMapRestriced = null;
            var achm = chamber.AdditionalAttachment;
            if (achm == null)
            {
                Calc_RestrictDic_WellPlate(lensMovingRangeCalculator, objLens, sampleContainer, chamber, wells, mapParameter, mUISModel, systemParameter, zPositions, isRaiseMessage, ref mapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect);
                return;
            }
            // Both the three-dish IDs and the 60 mm dish ID go through the per-holder dish path.
            // The stage-bottom Z teaching position is passed as the observation Z.
            if (AdditionalAttachment.Is3DishID(achm.ID) || achm.ID == AdditionalAttachment.ID_Dish60mm)
            {
                Calc_RestrictDic_3Dish(lensMovingRangeCalculator, objLens, chamber, wells, mUISModel, zPositions.LensPositionTeachingParameter.StageBottomZPosition, isRaiseMessage, ref mapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect);
            }
            else if (achm.ID == AdditionalAttachment.ID_4Slide)
            {
            Calc_RestrictDic_WellPlate(lensMovingRangeCalculator, objLens, sampleContainer, chamber, wells, mapParameter, mUISModel, systemParameter, zPositions, isRaiseMessage, ref mapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect);
            }
            else if (achm.ID == AdditionalAttachment.ID_CoverGlassChamber)
            {
            Calc_RestrictDic_WellPlate(lensMovingRangeCalculator, objLens, sampleContainer, chamber, wells, mapParameter, mUISModel, systemParameter, zPositions, isRaiseMessage, ref mapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect);
            }
            else if (AdditionalAttachment.IsLeftDishJigID(achm.ID))
            {
                Calc_RestrictDic_Dish(lensMovingRangeCalculator, objLens, sampleContainer, chamber, wells, mUISModel, zPositions.LensPositionTeachingParameter.StageBottomZPosition, isRaiseMessage, ref mapRestricedInfoDic);
            }
            else if (AdditionalAttachment.IsRightSlideJigID(achm.ID))
            {
            Calc_RestrictDic_WellPlate(lensMovingRangeCalculator, objLens, sampleContainer, chamber, wells, mapParameter, mUISModel, systemParameter, zPositions, isRaiseMessage, ref mapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect);
        }
        }

        /// <summary>
        /// Wraps the calculation below and raises the lens-will-be-moved caution only when
        /// isRaiseMessage is set and the moving mode is CauseErrorMovingDown. The radius is
        /// returned either way.
        /// </summary>
        private static decimal DefineOffsetRestrction(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider attachment, bool isRaiseMessage, out Position zMotorLimit)
        {
            ELensMoveingMode movingMode;
            var res = DefineOffsetRestrction(lensMovingRangeCalculator, lens, container, attachment, out movingMode, out zMotorLimit);
            if (isRaiseMessage && (movingMode == ELensMoveingMode.CauseErrorMovingDown))
            {
                Provider.Current.RaiseCaution(AlarmDefines.DNR_OOP_LENS_WILL_BE_MOVED_DUE_TO_NOT_AVAILABLE, true);
            }
            return res;
        }

        /// <summary>
        /// Returns the lens radius, plus XY clearance, at the height where the lens body would meet
        /// the attachment. zMotorLimit is also returned as an out parameter so callers can derive Z
        /// limits. The radius comes from the lens height minus the gap between the reachable Z and
        /// the base bottom.
        /// </summary>
        private static decimal DefineOffsetRestrction(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider attachment, out ELensMoveingMode movingMode, out Position zMotorLimit)
        {
            var lensHeightMM = lens.LensHeight_mm;

            //基台下面と対物レンズ先端のレンズhit時位置
            var baseBottom = lensMovingRangeCalculator.GetAttachmentBasalBottomLensTopHitPosMOrg(lens.Source, attachment);

            //対物レンズが上がりきる手前の位置が、レンズのタレットナット先端の場合
            Position zTumblerLim, zBottomLim;
            // Starts from the autofocus top limit, removes the turret-nut limit, then adds back
            // whichever is larger of the Z-offset maximum and the bottom limit. The conditional
            // picks zBottomLim only when it exceeds zLensUpper.
            zMotorLimit = lensMovingRangeCalculator.GetAFTopLimMOrg(lens.Source, attachment, container, out zTumblerLim, out zBottomLim);
            zMotorLimit -= zTumblerLim;
            var zLensUpper = ZRangeViewModel.GetZOffsetMax();
            zMotorLimit += (zLensUpper.Milli < zBottomLim.Milli) ? zBottomLim : zLensUpper; //twlzLimを取ったら、zLensUpperは辞めて、zBottomLimだけにすべき説もある

            // カバーガラスチャンバ対応
            // tackー2750
            if (attachment.AdditionalAttachment == null && attachment.Attachment.AttachmentType == EAttachmentType.CoverGlassChamber)
            {
                // Caps the reachable Z for a cover glass chamber with no additional attachment at
                // base bottom plus guide wall height plus clearance. If GuideWallAll.Z has no
                // value, the lifted decimal? sum is null, the comparison is false, and no cap is
                // applied.
                if (zMotorLimit.Milli > (baseBottom.Milli + attachment.Attachment.HolderInfoList[0].GuideWallAll.Z + lensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli))
                {
                    zMotorLimit = new Position(baseBottom.Milli + attachment.Attachment.HolderInfoList[0].GuideWallAll.Z.Value + lensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli);
                }
            }

            // Worked example: lens height 20, zMotorLimit 15 and baseBottom 10 give 20 − (15 − 10)
            // = 15. In any mode other than Normal, a bottom clearance of 1 lowers this to 14
            // before the radius lookup.
            var zToCheck = lensHeightMM - (zMotorLimit.Milli - baseBottom.Milli);

            movingMode = lensMovingRangeCalculator.GetLensMoveingMode(lens.Source, attachment, container);
            if (movingMode != ELensMoveingMode.Normal)
            {
                zToCheck -= lensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli;
            }

            var radius = lens.GetRadiusToCertainHeight(zToCheck);

            // A zero radius means no lens width reaches that height, so no clearance is added and
            // the result stays 0. Callers then shrink nothing for the lens body.
            if (radius != 0)
            {
                radius += lensMovingRangeCalculator.StageXYLensClearance.Milli;
            }

            return radius;
        }

        /// <summary>
        /// Repeats the reachable-Z calculation and reports whether the lens rises above the first
        /// holder's guide wall plus clearance. It also returns true when the holder has no guide
        /// wall height, which makes the accessible region subtract the guide wall thickness.
        /// </summary>
        private static bool UseGuideWallRestrictByICMAttachment(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider attachment)
        {
            var baseBottom = lensMovingRangeCalculator.GetAttachmentBasalBottomLensTopHitPosMOrg(lens.Source, attachment);

            //対物レンズが上がりきる手前の位置が、レンズのタレットナット先端の場合
            Position zTumblerLim, zBottomLim;
            var zLim = lensMovingRangeCalculator.GetAFTopLimMOrg(lens.Source, attachment, container, out zTumblerLim, out zBottomLim);
            zLim -= zTumblerLim;
            var zLensUpper = ZRangeViewModel.GetZOffsetMax();
            zLim += (zLensUpper.Milli < zBottomLim.Milli) ? zBottomLim : zLensUpper; //twlzLimを取ったら、zLensUpperは辞めて、zBottomLimだけにすべき説もある

            return (attachment.Attachment.HolderInfoList[0].GuideWallAll != null && attachment.Attachment.HolderInfoList[0].GuideWallAll.Z.HasValue) ?
                 zLim.Milli > (baseBottom.Milli + attachment.Attachment.HolderInfoList[0].GuideWallAll.Z.Value + lensMovingRangeCalculator.AttachmentBottomZLensClearance.Milli) : true;
        }

        /// <summary>
        /// Calc_RestrictDic_Dish
        /// </summary>
        /// <param name="lens"></param>
        /// <param name="container"></param>
        private void Calc_RestrictDic_Dish(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber, bool isRaiseMessage)
        {
            // Single-dish instance path. It fills MapRestricedInfoDic for the first well only and
            // leaves the shared fields as Calc_RestrictDic reset them.
            Calc_RestrictDic_Dish(LensMovingRangeCalculator, lens, container, chamber, MeasurementSetting.Wells, mUISModel, ZPositions.LensPositionTeachingParameter.StageBottomZPosition, isRaiseMessage, ref MapRestricedInfoDic);
        }

        /// <summary>
        /// Copies both shared out-values into the fields, because in the three-dish case each
        /// holder gets its own entry and a common shared restriction.
        /// </summary>
        private void Calc_RestrictDic_3Dish(ObjectiveLensViewModel lens, AttachmentProvider chamber, bool isRaiseMessage)
        {
            MapRestricted sameSettingMapRestriced;
            Rect sameSettingRect;
            Calc_RestrictDic_3Dish(LensMovingRangeCalculator, lens, chamber, MeasurementSetting.Wells, mUISModel, ZPositions.LensPositionTeachingParameter.StageBottomZPosition, isRaiseMessage, ref MapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect);
            this.sameSettingMapRestriced = sameSettingMapRestriced;
            this.SameSettingRect = sameSettingRect;
        }

        /// <summary>
        /// Handles one dish on the first well only, so an empty Wells collection makes First()
        /// throw. The free length is the window width minus the lens radius on both sides, scaled
        /// by 1000. A negative length, or a dish area the obstacles block entirely, adds a null
        /// entry.
        /// </summary>
        private static void Calc_RestrictDic_Dish(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber, Wells wells, MapUISizeModel mUISModel, decimal observationZPosition, bool isRaiseMessage, ref Dictionary<Well, MapRestricted> mapRestricedInfoDic)
        {
            //获取基台的短边长度，即设备权限的短边理论长度
            double lengthX = (double)chamber.HolderInfoList[0].LensAccessWindowSize.X;
            //获取最大X轴方向移动位置
            double paraLWD;
            Position outerZLimit;
            paraLWD = (double)DefineOffsetRestrction(lensMovingRangeCalculator, lens, container, chamber, isRaiseMessage, out outerZLimit);
            //获取最美对物镜距离锻造的位置
            double retrictLength = lengthX - paraLWD * 2d;
            // Worked example: a 30 window and a 4 radius give 30 − 8 = 22, which becomes 22000
            // here. That value is compared against SCLenghtX_um in RestrictDishDetail.
            retrictLength *= 1000d;
            var well = wells.First();

            if (retrictLength < 0d)
            {
                mapRestricedInfoDic.Add(well, null);
            }
            else
            {
                // Receives the unscaled radius (paraLWD) as the obstacle threshold, while
                // RestrictDishDetail below receives the scaled free length.
                var restrictRect = GetRestrictDishRectangleArea(lens, chamber, container as Dish, mUISModel, chamber.HolderInfoList[0], well, paraLWD, outerZLimit, observationZPosition);
                if (!restrictRect.Item1)
                {
                    mapRestricedInfoDic.Add(well, null);
                    return;
                }
                // A null result means neither a circle nor a rectangle constrains the dish, so the
                // well gets no entry and counts as unrestricted.
                var restrict = RestrictDishDetail(mUISModel, retrictLength, restrictRect);
                if (restrict != null)
                {
                    mapRestricedInfoDic.Add(well, restrict);
                }
            }
        }

        /// <summary>
        /// Evaluates each well against its own holder and mounted container. The lens-move caution
        /// is collected over all wells and raised at most once. The shared restriction is then
        /// built from the smallest free length and the overlap of every well's rectangle.
        /// </summary>
        private static void Calc_RestrictDic_3Dish(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, AttachmentProvider chamber, Wells wells, MapUISizeModel mUISModel, decimal observationZPosition, bool isRaiseMessage, ref Dictionary<Well, MapRestricted> mapRestricedInfoDic, out MapRestricted sameSettingMapRestriced, out Rect sameSettingRect)
        {
            var allRestrictWell = false;
            var retrictLengthArray = new System.Collections.Generic.List<double>();

            for (int i = 0; i < wells.Count; i++)
            {
                var well = wells[i];
                // Falls back to the first holder when there are fewer holders than wells, so every
                // well still gets a window size.
                HolderInfo holderInfoVy = chamber.HolderInfoList.Count > i ? chamber.HolderInfoList[i] : chamber.HolderInfoList.First();
                var container = chamber.GetCurrentSampleHolder(well.Number).MountedSampleContainer;
                //获取基台的短边长度，即设备权限的短边理论长度
                double lengthX = (double)holderInfoVy.LensAccessWindowSize.X;
                //获取最大X轴方向移动位置
                double paraLWD;
                ELensMoveingMode msg;
                Position zMotorLimit;
                // Uses the non-messaging overload so one caution per well is not raised. The mode
                // is instead folded into allRestrictWell below.
                paraLWD = (double)DefineOffsetRestrction(lensMovingRangeCalculator, lens, container, chamber, out msg, out zMotorLimit);
                //获取最美对物镜距离锻造的位置
                double restrictLength = lengthX - paraLWD * 2d;

                restrictLength *= 1000d;

                allRestrictWell = allRestrictWell || msg == ELensMoveingMode.CauseErrorMovingDown;

                if (restrictLength < 0d)
                {
                    mapRestricedInfoDic.Add(well, null);
                    continue;
                }
                var restrictRect = GetRestrictDishRectangleArea(lens, chamber, container as Dish, mUISModel, holderInfoVy, well, paraLWD, zMotorLimit, observationZPosition);
                if (!restrictRect.Item1)
                {
                    mapRestricedInfoDic.Add(well, null);
                    continue;
                }
                var restrict = RestrictDishDetail(mUISModel, restrictLength, restrictRect);
                if (restrict != null)
                {
                    mapRestricedInfoDic.Add(well, restrict);
                }
                // Only wells that reach this point contribute a length. Wells dropped by the
                // negative-length or blocked-area checks do not affect the shared minimum.
                retrictLengthArray.Add(restrictLength);
            }
            if (isRaiseMessage &&
                allRestrictWell)
            {
                Provider.Current.RaiseCaution(AlarmDefines.DNR_OOP_LENS_WILL_BE_MOVED_DUE_TO_NOT_AVAILABLE, true);
            }

            sameSettingRect = new Rect();
            sameSettingMapRestriced = null;
            // With no entries at all, every well is unrestricted and the shared outputs stay null
            // and zero-sized.
            if (mapRestricedInfoDic.Count == 0)
            {
                return;
            }

            // If no well contributed a length, 0 is used as the minimum.
            var minLength = retrictLengthArray.Count > 0 ? retrictLengthArray.Min() : 0;

            // Sets sameSettingRect to Rect.Empty and returns null when every entry is null.
            // RestrictDishDetail accepts the null tuple and then builds only the circular part.
            var scetinSetr = GetRestrictDishRectangleSameArea(mUISModel, mapRestricedInfoDic, ref sameSettingRect);

            var restrict1 = RestrictDishDetail(mUISModel, minLength, scetinSetr);

            if (restrict1 != null)
            {
                sameSettingMapRestriced = restrict1;
            }
        }

        /// <summary>
        /// Turns a free length in micrometres into a canvas restriction. Worked example: canvas
        /// width 600 gives half-width 300 with centre (300, 300). A length of 22000 over
        /// SCLenghtX_um 30000 scales to 22000 / 30000 × 300 = 220, and since 220 &lt; 300 a
        /// RoundRound circle of 220 inside the 300 base results.
        /// </summary>
        private static MapRestricted RestrictDishDetail(MapUISizeModel mUISModel, double paraLWD, Tuple<bool, Rect?, Rect?> restrictedRectangle)
        {
            double restrictLength = paraLWD;
            //获取UI表示的的X轴短边长度
            double UIXlength = mUISModel.SCUILenghtX_pixel / 2d;
            //获取UI的X轴中心位置
            Point restrictCenterPoint = new Point { X = UIXlength, Y = UIXlength };
            //UI显示时的基准中心位置
            Point restrictBaseCenterPoint = restrictCenterPoint;
            //显示时的限制区域被锻造长度
            double restrictLengthQuoted = restrictLength / mUISModel.SCLenghtX_um * UIXlength;
            MapRestricted res = null;
            // A scaled length at or beyond the canvas half-width means the lens reaches the whole
            // dish, so no circle is created.
            if (restrictLengthQuoted < UIXlength)
            {
                res = new MapRestricted(UIXlength, restrictBaseCenterPoint, restrictLengthQuoted, restrictCenterPoint);
                res.Shape = ERestrictedShape.RoundRound;
            }
            // Rectangle data is merged into an existing circle, keeping RoundRound, or creates a
            // RectangleRectangle restriction when there is no circle. A null return means no limit
            // of either kind.
            if (restrictedRectangle != null && restrictedRectangle.Item2.HasValue && restrictedRectangle.Item3.HasValue)
            {
                if (res == null)
                {
                    res = new MapRestricted(restrictedRectangle.Item2.Value, restrictedRectangle.Item3.Value);
                    res.Shape = ERestrictedShape.RectangleRectangle;
                }
                else
                {
                    res.BaseRect = restrictedRectangle.Item2.Value;
                    res.Rect = restrictedRectangle.Item3.Value;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns (usable, base canvas rect, allowed rect). Containers that are not a Dish get
        /// (true, null, null), meaning no rectangular limit. The well is modelled as a square
        /// around its centre with the side equal to the observable circle diameter, in millimetre
        /// coordinates with Y flipped.
        /// </summary>
        private static Tuple<bool, Rect?, Rect?> GetRestrictDishRectangleArea(ObjectiveLensViewModel lens, AttachmentProvider chamber, Dish container, MapUISizeModel mUISModel, HolderInfo holderInfo, Well well, double restrictLength, Position zLimit, decimal observationZPosition)
        {
            if (container == null)
            {
                return new Tuple<bool, Rect?, Rect?>(true, null, null);
            }

            var wellRect = new Rect((double)(well.CenterCoord.X - container.ObservableCircleDiameter_mm / 2), (double)(-well.CenterCoord.Y - container.ObservableCircleDiameter_mm / 2), (double)container.ObservableCircleDiameter_mm, (double)container.ObservableCircleDiameter_mm);

            // Works on a clone so the holder's real window size is not overwritten when it is set
            // to the observable diameter for the obstacle lookup.
            var holderInfoVy = holderInfo.Clone() as HolderInfo;
            holderInfoVy.LensAccessWindowSize.X = container.ObservableCircleDiameter_mm;
            holderInfoVy.LensAccessWindowSize.Y = container.ObservableCircleDiameter_mm;

            var restictRange = new RestrictRange() { LensObservationZLimit = zLimit.Milli - lens.Source.ObserveOrignAbs_mm, ObservationZLimit = zLimit.Milli - observationZPosition };
            // Every side starts at zero, so only obstacles found by CheckObstacle produce a margin
            // before the all-below test.
            restictRange.SetAll(0);
            var obstacleList = chamber.GetObstacleList(holderInfoVy);
            restictRange.CheckObstacle(obstacleList);
            // When no side's obstacle margin reaches the lens radius, the obstacles do not bite
            // and the dish keeps no rectangular limit.
            if (restictRange.IsAllBelowValue((decimal)restrictLength))
            {
                return new Tuple<bool, Rect?, Rect?>(true, null, null);
            }
            restictRange.UpdateValue((decimal)restrictLength, false);
            // The allowed region is the well square shrunk on each side by that side's margin.
            var regionRect = new Rect(new Point(wellRect.Left + (double)restictRange.Left, wellRect.Top + (double)restictRange.Top), new Point(wellRect.Right - (double)restictRange.Right, wellRect.Bottom - (double)restictRange.Bottom));

            var result = true;
            Rect? baseRect = null;
            Rect? rect = null;
            // Partial overlap yields a pixel rectangle. Full containment yields no rectangle.
            // Neither case marks the well unusable, which the caller turns into a null entry.
            if (regionRect.IntersectsWith(wellRect) && !regionRect.Contains(wellRect))
            {
                var r = wellRect;
                r.Intersect(regionRect);
                // Each side is mapped proportionally onto the canvas. Worked example: a well 10
                // wide starting at 0 and an overlap from 2 that is 6 wide, on a 600-pixel canvas,
                // give r_X = 0.2 × 600 = 120 and r_W = 0.6 × 600 = 360.
                var r_X = ((r.X - wellRect.X) / wellRect.Width) * mUISModel.SCUILenghtX_pixel;
                var r_Y = ((r.Y - wellRect.Y) / wellRect.Height) * mUISModel.SCUILenghtY_pixel;
                var r_W = (r.Width / wellRect.Width) * mUISModel.SCUILenghtX_pixel;
                var r_H = (r.Height / wellRect.Height) * mUISModel.SCUILenghtY_pixel;
                baseRect = new Rect(0, 0, mUISModel.SCUILenghtX_pixel, mUISModel.SCUILenghtY_pixel);
                rect = new Rect() { X = r_X, Y = r_Y, Width = r_W, Height = r_H };
            }
            else if (!regionRect.Contains(wellRect))
            {
                result = false;
            }
            return new Tuple<bool, Rect?, Rect?>(result, baseRect, rect);
        }

        /// <summary>
        /// Builds the rectangle part of the shared dish restriction. When some entry is non-null,
        /// the result's usable flag is always true. Its rectangles are null when no entry carries
        /// rectangle data.
        /// </summary>
        private static Tuple<bool, Rect?, Rect?> GetRestrictDishRectangleSameArea(MapUISizeModel mUISModel, Dictionary<Well, MapRestricted> mapRestricedInfoDic, ref Rect sameSettingRect)
        {
            if (mapRestricedInfoDic.Where(item => (item.Value != null)).ToList().Count == 0)
            {
                sameSettingRect = Rect.Empty;
                return null;
            }
            var l = mapRestricedInfoDic.Where(item => item.Value != null && item.Value.HasRectangleInfo).ToList();
            Rect? baseRect = null;
            Rect? rect = null;
            if (l.Count > 0)
            {
                baseRect = new Rect(0, 0, mUISModel.SCUILenghtX_pixel, mUISModel.SCUILenghtY_pixel);
                var r = l[0].Value.Rect;
                // Rect.Intersect becomes Rect.Empty once any two rectangles do not overlap, and
                // stays empty for the rest of the loop.
                for (int i = 1; i < l.Count; i++)
                {
                    r.Intersect(l[i].Value.Rect);
                }
                rect = r;
            }
            return new Tuple<bool, Rect?, Rect?>(true, baseRect, rect);
        }

        /// <summary>
        /// Calc_RestrictDic_SlideOrCoverGlassChamber
        /// </summary>
        /// <param name="lens"></param>
        /// <param name="container"></param>
        private void Calc_RestrictDic_SlideOrCoverGlassChamber(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber, bool isRaiseMessage)
        {
            // A cover glass chamber container takes the well-plate path even under slide-type
            // attachments. Any other container is treated as a prepared slide.
            if (container is CoverGlassChamber)
            {
                Calc_RestrictDic_WellPlate(lens, container, chamber, isRaiseMessage);
            }
            else
            {
                RestrictSlideDetail(lens, container, chamber, isRaiseMessage);
            }
        }

        /// <summary>
        /// Applies the lens radius to all four sides, builds the accessible region, and compares it
        /// with the slide's observable area. Only partial overlap adds a RectangleRectangle entry,
        /// and only for the first well; full containment or no overlap adds nothing. The shared
        /// fields are not changed.
        /// </summary>
        private void RestrictSlideDetail(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber, bool isRaiseMessage)
        {
            Position zMotorLimit;
            var offsetLimit = DefineOffsetRestrction(LensMovingRangeCalculator, lens, container, chamber, isRaiseMessage, out zMotorLimit);
            var restictRange = new RestrictRange() { LensObservationZLimit = zMotorLimit.Milli - lens.Source.ObserveOrignAbs_mm, ObservationZLimit = zMotorLimit.Milli - ZPositions.LensPositionTeachingParameter.StageBottomZPosition };
            restictRange.SetAll(offsetLimit);

            var lensAccessableRegion = GetLensAccessableRegion(LensMovingRangeCalculator, lens, chamber, container, restictRange);

            var sampleContainer = (MeasurementContextViewModel.SelectedSampleContainer as PreparedSlide);
            // The slide rectangle is read from MeasurementContextViewModel.SelectedSampleContainer
            // as a PreparedSlide, not from the container argument.
            double orgX, orgY, w, h;

            // DPF追加機構の場合、視野範囲を35x15mm(アクセス可能位置は4/5)で扱うので原点、サイズを変更する
            if (chamber.AttachmentType == EAttachmentType.OneSlideChamber1)
            {
                // Worked example: Width_mm 76 and ObservableAreaRectX_mm 10 give orgX = −60.8 + 10
                // = −50.8 here. The centred branch below gives −38 + 10 = −28.
                orgX = 0 - (double)sampleContainer.Width_mm / 5 * 4 + (double)sampleContainer.ObservableAreaRectX_mm;
                orgY = 0 - (double)sampleContainer.Depth_mm / 5 * 4 + (double)sampleContainer.ObservableAreaRectY_mm;
                w = (double)sampleContainer.ObservableAreaRectWidth_mm;
                h = (double)sampleContainer.ObservableAreaRectHeight_mm;
            }
            else
            {
                orgX = 0 - (double)sampleContainer.Width_mm / 2 + (double)sampleContainer.ObservableAreaRectX_mm;
                orgY = 0 - (double)sampleContainer.Depth_mm / 2 + (double)sampleContainer.ObservableAreaRectY_mm;
                w = (double)sampleContainer.ObservableAreaRectWidth_mm;
                h = (double)sampleContainer.ObservableAreaRectHeight_mm;
            }

            var slideRect = new Rect(orgX, orgY, w, h);

            // The slide restriction is stored under the protocol's first well.
            var achaWell = MeasurementSetting.Wells[0];

            if (lensAccessableRegion.IntersectsWith(slideRect) && !lensAccessableRegion.Contains(slideRect))
            {
                var r = slideRect;
                r.Intersect(lensAccessableRegion);
                var r_X = ((r.X - slideRect.X) / slideRect.Width) * MUISModel.SCUILenghtX_pixel;
                var r_Y = ((r.Y - slideRect.Y) / slideRect.Height) * MUISModel.SCUILenghtY_pixel;
                var r_W = (r.Width / slideRect.Width) * MUISModel.SCUILenghtX_pixel;
                var r_H = (r.Height / slideRect.Height) * MUISModel.SCUILenghtY_pixel;
                var baseRectCV = new Rect(0, 0, MUISModel.SCUILenghtX_pixel, MUISModel.SCUILenghtY_pixel);
                var rectCV = new Rect(r_X, r_Y, r_W, r_H);
                var restrictCV = new MapRestricted(baseRectCV, rectCV);
                restrictCV.Shape = ERestrictedShape.RectangleRectangle;
                MapRestricedInfoDic.Add(achaWell, restrictCV);
            }
        }

        /// <summary>
        /// Picks the accessible-region builder by machine type. Both builders return a rectangle in
        /// millimetre stage coordinates, centred on the origin or on the holder centre.
        /// </summary>
        private static Rect GetLensAccessableRegion(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, AttachmentProvider chamber, SampleContainer sampleContainer, RestrictRange restrictRange)
        {
            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                return GetLensAccessableRegionCV1000(chamber, sampleContainer, restrictRange);
            }
            else
            {
                return GetLensAccessableRegionICM(lensMovingRangeCalculator, lens, chamber, sampleContainer, restrictRange);
            }
        }

        /// <summary>
        /// Shrinks the first holder's lens access window by the restriction margins on each side.
        /// The base range is cloned so that CheckObstacle's changes do not leak back to the caller.
        /// An additional attachment matched by no branch leaves the zero-sized default rect.
        /// </summary>
        private static Rect GetLensAccessableRegionICM(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, AttachmentProvider chamber, SampleContainer sampleContainer, RestrictRange baseRestrictRange)
        {
            Rect lensAccessableRegion = new Rect();
            var slideHolder = chamber.HolderInfoList[0];
            var obstacleList = chamber.GetObstacleList(slideHolder);
            var restictRange = baseRestrictRange.Clone() as RestrictRange;
            restictRange.CheckObstacle(obstacleList);

            if (chamber.AdditionalAttachment == null)
            {
                decimal guideWallX, guideWallY;
                if (UseGuideWallRestrictByICMAttachment(lensMovingRangeCalculator, lens, sampleContainer, chamber))
                {
                    // Worked example: a window X of 40 and a guide wall right of 2 give guideWallX
                    // = 18. With margins of 3 on both sides the region spans −15 to 15. The Right
                    // and Top thicknesses are used for both opposite sides.
                    guideWallX = ((slideHolder.LensAccessWindowSize.X / 2.0M) - slideHolder.GuideWallAll.Right);// テスターの固有設定はギアによる補正がされない為、0.5を掛けて求めている。
                    guideWallY = ((slideHolder.LensAccessWindowSize.Y / 2.0M) - slideHolder.GuideWallAll.Top);
                }
                else
                {
                    guideWallX = ((slideHolder.LensAccessWindowSize.X / 2.0M));// テスターの固有設定はギアによる補正がされない為、0.5を掛けて求めている。
                    guideWallY = ((slideHolder.LensAccessWindowSize.Y / 2.0M));
                }

                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(0 - guideWallX + restictRange.Left), Y = (double)(0 - guideWallY + restictRange.Top) },
                        new Point() { X = (double)(guideWallX - restictRange.Right), Y = (double)(guideWallY - restictRange.Bottom) });
            }
            else if (chamber.AdditionalAttachment.ID == AdditionalAttachment.ID_4Slide)
            {
                var sizeX = ((slideHolder.LensAccessWindowSize.X / 2.0M));
                var sizeY = ((slideHolder.LensAccessWindowSize.Y / 2.0M));
                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(0 - sizeX + restictRange.Left), Y = (double)(0 - sizeY + restictRange.Top) },
                        new Point() { X = (double)(sizeX - restictRange.Right), Y = (double)(sizeY - restictRange.Bottom) });
            }
            else if (chamber.AdditionalAttachment.ID == AdditionalAttachment.ID_CoverGlassChamber)
            {
                // These attachments centre the window on the holder's Center instead of the
                // origin.
                var sizeX = ((slideHolder.LensAccessWindowSize.X / 2.0M));
                var sizeY = ((slideHolder.LensAccessWindowSize.Y / 2.0M));
                var cX = slideHolder.Center.X;
                var cY = slideHolder.Center.Y;
                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(cX - sizeX + restictRange.Left), Y = (double)(cY - sizeY + restictRange.Top) },
                        new Point() { X = (double)(cX + sizeX - restictRange.Right), Y = (double)(cY + sizeY - restictRange.Bottom) });
            }
            else if (AdditionalAttachment.IsRightSlideJigID(chamber.AdditionalAttachment.ID))
            {
                var sizeX = ((slideHolder.LensAccessWindowSize.X / 2.0M));
                var sizeY = ((slideHolder.LensAccessWindowSize.Y / 2.0M));
                var cX = slideHolder.Center.X;
                var cY = slideHolder.Center.Y;
                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(cX - sizeX + restictRange.Left), Y = (double)(cY - sizeY + restictRange.Top) },
                        new Point() { X = (double)(cX + sizeX - restictRange.Right), Y = (double)(cY + sizeY - restictRange.Bottom) });
            }

            return lensAccessableRegion;
        }

        /// <summary>
        /// Builds the region from attachment types alone and, unlike the other builder, does not
        /// apply holder obstacles. An attachment type matched by no branch leaves the zero-sized
        /// default rect.
        /// </summary>
        private static Rect GetLensAccessableRegionCV1000(AttachmentProvider chamber, SampleContainer sampleContainer, RestrictRange restrictRange)
        {
            Rect lensAccessableRegion = new Rect();

            if (chamber.AttachmentType == EAttachmentType.WellPlate)
            {
                var size = chamber.HolderInfoList[0].LensAccessWindowSize;
                // When gaskets are listed, the window size of the gasket matching the context's
                // gasket type replaces the holder's window size. SingleOrDefault throws if more
                // than one gasket has that type, and a missing match or a null window size keeps
                // the holder's size.
                if (chamber.CoverGlassChamberGasket != null)
                {
                    var gasketType = AppModel.CurrentInstance.MeasurementContextViewModel.CoverGlassChamberGasketType;
                    var gasket = chamber.CoverGlassChamberGasket.SingleOrDefault(g => (g.GasketType == gasketType));
                    size = gasket != null && gasket.LensAccessWindowSize != null ? gasket.LensAccessWindowSize : size;
                }
                var sizeX = ((size.X / 2.0M));
                var sizeY = ((size.Y / 2.0M));
                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(0 - sizeX + restrictRange.Left), Y = (double)(0 - sizeY + restrictRange.Top) },
                        new Point() { X = (double)(sizeX - restrictRange.Right), Y = (double)(sizeY - restrictRange.Bottom) });
            }
            else if (chamber.AttachmentType == EAttachmentType.OneSlideChamber ||
                     chamber.AttachmentType == EAttachmentType.CQ1DishJigLeft35mmPreCell15mm ||
                     chamber.AttachmentType == EAttachmentType.SlideGlass ||
                     chamber.AttachmentType == EAttachmentType.ICMSlideGlass)
            {
                var sizeX = ((chamber.HolderInfoList[0].LensAccessWindowSize.X / 2.0M));
                var sizeY = ((chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2.0M));
                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(0 - sizeX + restrictRange.Left), Y = (double)(0 - sizeY + restrictRange.Top) },
                        new Point() { X = (double)(sizeX - restrictRange.Right), Y = (double)(sizeY - restrictRange.Bottom) });
            }
            else if (chamber.AttachmentType == EAttachmentType.OneSlideChamber1)
            {
                var sizeX = ((chamber.HolderInfoList[0].LensAccessWindowSize.X / 2.0M));
                var sizeY = ((chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2.0M));
                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(0 - sizeX + restrictRange.Left), Y = (double)(0 - sizeY + restrictRange.Top) },
                        new Point() { X = (double)(sizeX - restrictRange.Right), Y = (double)(sizeY - restrictRange.Bottom) });
            }
            else if (chamber.AttachmentType == EAttachmentType.CQ1DishJigLeft14mm)
            {
                var sizeX = ((chamber.HolderInfoList[0].LensAccessWindowSize.X / 2.0M));
                var sizeY = ((chamber.HolderInfoList[0].LensAccessWindowSize.Y / 2.0M));
                // The right edge comes from the container width rather than the window. Worked
                // example: plateX 76, sizeX 20 and Right 2 give 76 − 3 − 20 − 2 − 3 = 48. The
                // bottom edge is extended by 4.75.
                var plateX = (sampleContainer is PreparedSlide) ? (sampleContainer as PreparedSlide).Width_mm : (sampleContainer as CoverGlassChamber).Width_mm;
                lensAccessableRegion = new Rect(
                        new Point() { X = (double)(0 - sizeX + restrictRange.Left), Y = (double)(0 - sizeY + restrictRange.Top) },
                        new Point() { X = (double)(plateX - 3 - sizeX - restrictRange.Right - 3), Y = (double)(sizeY + 4.75M - restrictRange.Bottom) });
            }

            return lensAccessableRegion;
        }

        /// <summary>
        /// Calc_RestrictDic_WellPlate
        /// </summary>
        /// <param name="lens"></param>
        /// <param name="container"></param>
        private void Calc_RestrictDic_WellPlate(ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber, bool isRaiseMessage)
        {
            // Well-plate instance path; it copies both shared out-values into the fields.
            MapRestricted mapRestrictedForSameArea;
            Rect sameSettingRect;
            Calc_RestrictDic_WellPlate(LensMovingRangeCalculator, lens, container, chamber, MeasurementSetting.Wells, MapParameter, mUISModel, SystemParameter, ZPositions, isRaiseMessage, ref MapRestricedInfoDic, out mapRestrictedForSameArea, out sameSettingRect);
            this.sameSettingMapRestriced = mapRestrictedForSameArea;
            this.sameSettingRect = sameSettingRect;
        }

        private static void Calc_RestrictDic_WellPlate(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber, Wells wells, MapParameter mapParameter, MapUISizeModel mUISModel, OtherSystemParameters systemParameter, ZPositions zPositions, bool isRaiseMessage, ref Dictionary<Well, MapRestricted> mapRestricedInfoDic, out MapRestricted sameSettingMapRestriced, out Rect sameSettingRect)
        {
            Position zLimit;

            // The lens radius from DefineOffsetRestrction becomes the uniform margin on all four
            // sides.
            var offsetLimit = DefineOffsetRestrction(lensMovingRangeCalculator, lens, container, chamber, isRaiseMessage, out zLimit);
            var restictRange = new RestrictRange() { LensObservationZLimit = zLimit.Milli - lens.Source.ObserveOrignAbs_mm, ObservationZLimit = zLimit.Milli - zPositions.LensPositionTeachingParameter.StageBottomZPosition };
            restictRange.SetAll(offsetLimit);

            Calc_RestricDic_WellPlate(lensMovingRangeCalculator, lens, container, chamber, wells, restictRange, mapParameter, mUISModel, systemParameter, ref mapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect);
        }

        /// <summary>
        /// Clears the dictionary itself, then classifies each well as unrestricted (no entry),
        /// unusable (null) or partially usable (pixel rectangle). It then forms the shared
        /// restriction from the overlap of every partial rectangle.
        /// </summary>
        private static void Calc_RestricDic_WellPlate(LensMovingRangeCalculator lensMovingRangeCalculator, ObjectiveLensViewModel lens, SampleContainer container, AttachmentProvider chamber, Wells wells, RestrictRange restrictRange, MapParameter mapParameter, MapUISizeModel mUISModel, OtherSystemParameters systemParameter, ref Dictionary<Well, MapRestricted> mapRestricedInfoDic, out MapRestricted sameSettingMapRestriced, out Rect sameSettingRect)
        {
            mapRestricedInfoDic.Clear();
            sameSettingMapRestriced = null;
            sameSettingRect = new Rect();

            var lensAccessableRegion = GetLensAccessableRegion(lensMovingRangeCalculator, lens, chamber, container, restrictRange);

            decimal offsetX, offsetY;
            // Offsets are zero unless MapParameter enables them and a container is given.
            GetWellCenterOffsetFromSystemSetting(mapParameter, systemParameter, container, out offsetX, out offsetY);

            var wellHandling = container as IWellHandling;
            foreach (var well in wells)
            {
                //測定位置
                var measureCoord = new Coord();
                measureCoord.X = well.CenterCoord.X + offsetX;  //ハード位置編集によるウェル中央位置の補正
                //Y座標だけ符号が反転しています
                measureCoord.Y = -(well.CenterCoord.Y + offsetY);	//ハード位置編集によるウェル中央位置の補正

                var center = measureCoord;

                // Worked example: a bottom width of 6.4 with MapMarginRange_mm 0.5 gives a well
                // rectangle 7.4 wide, centred on the offset well centre.
                var well_w = (double)(decimal)wellHandling.WellBottomWidth_mm + (mUISModel.MapMarginRange_mm * 2);
                var well_h = (double)(decimal)wellHandling.WellBottomHeight_mm + (mUISModel.MapMarginRange_mm * 2);
                var wellRect = new Rect(
                        (double)center.X - well_w / 2, (double)center.Y - well_h / 2,
                        (double)well_w, (double)well_h);

                if (lensAccessableRegion.IntersectsWith(wellRect) && !lensAccessableRegion.Contains(wellRect))
                { // lensAccessableに含まれてなく かつ交差して wellRect の一部が見えてしまってはいけない領域だった

                    var r = wellRect;
                    r.Intersect(lensAccessableRegion);
                    var r_X = ((r.X - wellRect.X) / wellRect.Width) * mUISModel.SCUILenghtX_pixel;
                    var r_Y = ((r.Y - wellRect.Y) / wellRect.Height) * mUISModel.SCUILenghtY_pixel;
                    var r_W = (r.Width / wellRect.Width) * mUISModel.SCUILenghtX_pixel;
                    var r_H = (r.Height / wellRect.Height) * mUISModel.SCUILenghtY_pixel;

                    var enableWellRect = new Rect()
                    {
                        X = r_X,
                        Y = r_Y,
                        Width = r_W,
                        Height = r_H
                    };
                    // A true result means too little of the well remains visible, so the well is
                    // marked unusable instead of receiving a partial restriction.
                    if (DecisionMeasureWell(chamber, container, enableWellRect, mUISModel, systemParameter.EnabledWellOccupancyRatioOfEachArea, systemParameter.OuterRatioForDeterminingEnabledWell))
                    {
                        mapRestricedInfoDic.Add(well, null);
                    }
                    else
                    {
                        var rect = new Rect() { X = r_X, Y = r_Y, Width = r_W, Height = r_H };
                        var restrict = new MapRestricted(new Rect(0, 0, mUISModel.SCUILenghtX_pixel, mUISModel.SCUILenghtY_pixel), rect);
                        restrict.Shape = ERestrictedShape.RectangleRectangle;
                        mapRestricedInfoDic.Add(well, restrict);

                    }
                    continue;
                }
                // A well rectangle that is neither contained nor intersecting lies fully outside
                // the reachable region and is marked unusable.
                if (!lensAccessableRegion.Contains(wellRect))
                {
                    mapRestricedInfoDic.Add(well, null);
                }
            }
            // No entries means every well is fully reachable. The shared restriction stays null
            // and the rect stays zero-sized.
            if (mapRestricedInfoDic.Count == 0)
            {
                return;
            }

            if (mapRestricedInfoDic.Where(item => (item.Value != null)).ToList().Count == 0)
            {
                sameSettingRect = Rect.Empty;
                return;
            }
            // Seeded from the first non-null rectangle; intersecting with itself in the loop
            // leaves it unchanged.
            var r1 = mapRestricedInfoDic.Where(item => (item.Value != null)).ToList()[0].Value.Rect;
            foreach (var value in mapRestricedInfoDic.Values)
            {
                if (value == null)
                {
                    continue;
                }
                r1.Intersect(value.Rect);
            }
            // Because && binds tighter than ||, this reads as "empty overlap, or a small overlap
            // on a plate with more than six wells". Worked example: canvas 600 and real 450 give
            // (450 + 50)² = 250000; with a ratio of 0.5 the threshold is 125000. Plates with six
            // wells or fewer keep any non-empty overlap.
            if (r1.Size.IsEmpty ||
                r1.Size.Width * r1.Size.Height < (((mUISModel.RealSCUILenghtX_pixel + (mUISModel.SCUILenghtX_pixel - mUISModel.RealSCUILenghtX_pixel) / 3d) * (mUISModel.RealSCUILenghtY_pixel + (mUISModel.SCUILenghtY_pixel - mUISModel.RealSCUILenghtY_pixel) / 3d)) * systemParameter.EnabledWellOccupancyRatioOfEachArea) &&
                wellHandling.WellCount > 6)
            {
                // The shared rect is marked Rect.Empty and the shared restriction stays null, so
                // IsNeededIgnoreUseSameSetting reports true for every well that has an entry.
                sameSettingRect = Rect.Empty;
                r1 = new Rect() { X = 0, Y = 0, Width = 0, Height = 0 };
            }
            else
            {
                var restrictRect = new Rect(0, 0, mUISModel.SCUILenghtX_pixel, mUISModel.SCUILenghtY_pixel);
                sameSettingMapRestriced = new MapRestricted(restrictRect, r1);
                sameSettingMapRestriced.Shape = ERestrictedShape.RectangleRectangle;

            }
        }

        private static void GetWellCenterOffsetFromSystemSetting(MapParameter mapParameter, OtherSystemParameters systemParameter, SampleContainer container, out decimal offsetX, out decimal offsetY)
        {
            if (mapParameter.UseOffsetToMapRestricted && container != null)
            {
                // The offset is divided by 1000. Worked example: a system offset of 250 becomes
                // 0.25.
                var offset = Welbetor.LS.ICM.Model.Models.AttachmentProvider.GetStageCenterOffsetFromSystemSetting(container.DoStageCenterCorrection, systemParameter);
                offsetX = offset.X / 1000;
                offsetY = offset.Y / 1000;
            }
            else
            {
                offsetX = 0;
                offsetY = 0;
            }
        }

        /// <summary>
        /// Returns true when a partially reachable well should be treated as unusable. The
        /// attachments listed first always return false and keep their partial area. Otherwise, the
        /// overlap of the allowed rectangle with the centred real-size canvas rectangle must be at
        /// least the given ratio of a mapping area widened by the outer ratio.
        /// </summary>
        private static bool DecisionMeasureWell(AttachmentProvider attachment, SampleContainer container, Rect enabledWellRect, MapUISizeModel mUISModel, double enabledWellOccupancyRatioOfEachArea, double outerRatioForDeterminingEnabledWell)
        {
            var AllowNA9WellAfterRestrictOfCV1000 = false;
            if (attachment.AttachmentType == EAttachmentType.OneSlideChamber1 ||
                attachment.AttachmentType == EAttachmentType.CQ1DishJigLeft14mm)
            {
                AllowNA9WellAfterRestrictOfCV1000 = true;
            }
            if (attachment.AdditionalAttachment != null &&
                AdditionalAttachment.IsRightSlideJigID(attachment.AdditionalAttachment.ID))
            {
                AllowNA9WellAfterRestrictOfCV1000 = true;
            }
            // The container is cast to IWellHandling only when this attachment ID matches. Plates
            // with two wells or fewer keep their partial restrictions.
            if (attachment.AdditionalAttachment != null && attachment.AdditionalAttachment.ID == AdditionalAttachment.ID_CoverGlassChamber && (container as IWellHandling).WellCount <= 2)
            {
                AllowNA9WellAfterRestrictOfCV1000 = true;
            }
            if (AllowNA9WellAfterRestrictOfCV1000)
            {
                return false;
            }

            var lowerA = (mUISModel.SCUILenghtX_pixel - mUISModel.RealSCUILenghtX_pixel);
            var lowerB = (mUISModel.SCUILenghtY_pixel - mUISModel.RealSCUILenghtY_pixel);
            var lowerRect = new Rect() { X = lowerA / 2, Y = lowerB / 2, Width = mUISModel.RealSCUILenghtX_pixel, Height = mUISModel.RealSCUILenghtY_pixel };
            lowerRect.Intersect(enabledWellRect);
            if (lowerRect.IsEmpty)
            {
                return true;
            }
            var nowArea = lowerRect.Width * lowerRect.Height;
            // Worked example: canvas 600 and real 450 give lowerA = 150 and a centred rect from 75
            // to 525. With an outer ratio of 0.3 the mapping area is 495² = 245025, and at a 0.5
            // ratio a visible 300 × 300 = 90000 is below 122512.5, so the method returns true.
            var mappingArea = (mUISModel.RealSCUILenghtX_pixel + (lowerA * outerRatioForDeterminingEnabledWell)) * (mUISModel.RealSCUILenghtY_pixel + (lowerB * outerRatioForDeterminingEnabledWell));
            return nowArea < (mappingArea * enabledWellOccupancyRatioOfEachArea);
        }

        /// <summary>
        /// CurrentのWellのRestrict情報を取る
        /// </summary>
        /// <returns></returns>
        public MapRestricted GetRestrictOfCurrentWell()
        {
            // No current well yields null, which every caller treats as no restriction.
            var well = this.MeasurementViewModel.CurrentWell;
            if (well == null)
            {
                return null;
            }
            return this.GetRestrictByWell(well);
        }

        public MapRestricted GetRestrictByWell(Well well)
        {
            return GetRestrictByWell(well, MeasurementSetting, MapRestricedInfoDic, sameSettingMapRestriced);
        }

        /// <summary>
        /// Under the same-setting protocol the shared restriction is returned for any well, even
        /// one without an entry. Otherwise only the well's own entry counts, and a well without an
        /// entry gives null.
        /// </summary>
        public static MapRestricted GetRestrictByWell(Well well, ImagingProtocol imagingProtocol, Dictionary<Well, MapRestricted> mapRestricedInfoDic, MapRestricted sameSettingMapRestriced)
        {
            if (imagingProtocol.Wells.UsesSameSettingParWell == true)
            {//同じ限界領域を使うのに それ以外のWellを取得
                return sameSettingMapRestriced;
            }
            else
            {
                if (mapRestricedInfoDic.ContainsKey(well))
                {
                    return mapRestricedInfoDic[well];
                }
                return null;
            }
        }

        public bool IsEnableMoveAndWriteArea(Rect rect)
        {
            var mapRestricted = this.GetRestrictOfCurrentWell();

            // The map-restriction check runs first and short-circuits, so the container check runs
            // only for rectangles that passed it.
            return IsEnableMoveAndWriteAreaAboutMapRestrict(ref rect, mapRestricted, this.SystemParameter.CancelObjectiveLensRestriction) && IsEnableMoveAndWriteAreaAboutSampleContainer(ref rect);
        }

        public bool IsEnableMoveOneArea(decimal posX, decimal posY)
        {
            //U-15782
            var uiPoint = MUISModel.Calc_um_To_UI(posX, posY, 1.0M);
            // The rectangle is one camera field placed with its top-left at the converted point,
            // since canvas rectangles are anchored at their top-left corner.
            var rect = new Rect()
            {
                X = uiPoint.X,
                Y = uiPoint.Y,
                Width = MUISModel.CameraUIXsize_pixel,
                Height = MUISModel.CameraUIYsize_pixel
            };


            return this.IsEnableMoveAndWriteArea(rect);
        }

        /// <summary>
        /// CheckMovableAreaOfSamplePlateArea
        /// </summary>
        /// <param name="rect"></param>
        internal bool IsEnableMoveAndWriteAreaAboutSampleContainer(ref Rect rect)
        {
            // The container comes from MeasurementViewModel's context, not from the
            // MeasurementContextViewModel property.
            var sampleContainer = this.measurementViewModel.SourceMeasurementContextViewModel.SelectedSampleContainer;

            return IsEnableMoveAndWriteAreaAboutSampleContainer(ref rect, sampleContainer, MUISModel);
        }

        //U-15864
        internal static bool IsEnableMoveAndWriteAreaAboutSampleContainer(ref Rect rect, SampleContainer sampleContainer, MapUISizeModel mapUISizeModel)
        {
            // A dish accepts a rectangle only if all four corners lie in the circle inscribed in
            // the canvas. Slides and well plates need the rectangle inside the canvas, edges
            // included. Any other container passes.
            if (sampleContainer is Dish)
            {
                var r = mapUISizeModel.SCUILenghtX_pixel / 2d;
                var p = new Point() { X = r, Y = r };
                return IsInnerOnCircle(ref rect, r, p);
            }
            if (sampleContainer is PreparedSlide ||
                sampleContainer is IWellHandling)
            {
                var restrictRect = new Rect() { X = 0, Y = 0, Width = mapUISizeModel.SCUILenghtX_pixel, Height = mapUISizeModel.SCUILenghtY_pixel };
                return restrictRect.Contains(rect);
            }

            return true;

        }
        //U-15864 デシジョングラフの座標版
        internal static bool IsEnableMoveAndWriteAreaAboutMapRestrict(ref Rect rect, MapRestricted mapRestricted, bool cancelObjectiveLensRestriction)
        {
            // With the restriction cancelled in system parameters, or no restriction for the well,
            // every rectangle passes.
            if (cancelObjectiveLensRestriction || mapRestricted == null)
            {
                return true;
            }
            if (mapRestricted.Shape == ERestrictedShape.RoundRectanle)
            {
                var r = mapRestricted.Rect;
                return r.Contains(rect);
            }
            if (mapRestricted.Shape == ERestrictedShape.RoundRound)
            {
                var radius = mapRestricted.Radius;
                var center = mapRestricted.Center;
                // For RoundRound, all four corners must be inside the circle, and also inside the
                // rectangle when rectangle data is present.
                if (IsInnerOnCircle(ref rect, radius, center))
                {//最内部以外は、四角形で来ます。
                    if (mapRestricted.HasRectangleInfo)
                    {
                        var mapRestrictedRect = mapRestricted.Rect;
                        return mapRestrictedRect.Contains(rect);
                    }
                    return true;
                }
                return false;
            }
            // RectangleRectangle and any other shape use plain rectangle containment.
            return mapRestricted.Rect.Contains(rect);
        }

        //U-15864 四角の全対点がcircle内部にあるかどうかを返します。
        internal static bool IsInnerOnCircle(ref Rect rect, double r, Point p)
        {
            // Compares squared distances, so a corner exactly on the circle counts as inside.
            // Worked example: r 300, centre (300, 300), corner (512, 512): 2 × 212² = 89888 ≤
            // 90000, so the corner is inside.
            var tl = rect.TopLeft;
            if (Math.Pow(tl.X - p.X, 2) + Math.Pow(tl.Y - p.Y, 2) > Math.Pow(r, 2))
            {
                return false;
            }
            tl = rect.TopRight;
            if (Math.Pow(tl.X - p.X, 2) + Math.Pow(tl.Y - p.Y, 2) > Math.Pow(r, 2))
            {
                return false;
            }
            tl = rect.BottomLeft;
            if (Math.Pow(tl.X - p.X, 2) + Math.Pow(tl.Y - p.Y, 2) > Math.Pow(r, 2))
            {
                return false;
            }
            tl = rect.BottomRight;
            if (Math.Pow(tl.X - p.X, 2) + Math.Pow(tl.Y - p.Y, 2) > Math.Pow(r, 2))
            {
                return false;
            }
            return true;
        }

        private static bool IsEnableWellPoints(ref Rect rect, double restrictionDistance_mm, SampleContainer sampleContainer, MapUISizeModel mapUISizeModel)
        {
            var shape = ShapeType.Rectangle;

            var restrictionDistance = restrictionDistance_mm * 1000;

            // The shape is taken from the well shape for well plates, is round for dishes, and is
            // rectangular otherwise.
            if (sampleContainer is IWellHandling)
            {
                shape = (sampleContainer as IWellHandling).WellShape;
            }
            else if (sampleContainer is Dish)
            {
                shape = ShapeType.Round;
            }

            //U-15782
            //rectの原点は左上で、このメソッド仕様ではcenterの集合になっている為、調整する必要あり。

            var result = false;
            if (shape == ShapeType.Round)
            {
                // The round check shrinks the real container radius by the distance, multiplied by
                // 1000 above, and centres the circle at (r, r).
                var r = mapUISizeModel.RealSCLenghtX_um / 2d - restrictionDistance;
                var p = new Point() { X = r, Y = r };
                result = IsInnerOnCircle(ref rect, r, p);
            }
            else if (shape == ShapeType.Rectangle)
            {
                // The rectangular check starts at restrictionDistance on both axes, with width and
                // height each equal to RealSCLenghtX_um minus that distance.
                var restrictRect = new Rect() { X = restrictionDistance, Y = restrictionDistance, Width = mapUISizeModel.RealSCLenghtX_um - restrictionDistance, Height = mapUISizeModel.RealSCLenghtX_um - restrictionDistance };
                result = restrictRect.Contains(rect);
            }
            return result;
        }

        /// <summary>
        /// CorrectionOneAreaPosition
        /// </summary>
        /// <param name="posX"></param>
        /// <param name="posY"></param>
        /// <returns></returns>
        public Coord<decimal> CorrectionOneAreaPosition(decimal posX, decimal posY)
        {
            // Converts to canvas pixels, corrects against the current well's restriction, then
            // converts the corrected top-left back. The result is not re-validated, so it may
            // still fail IsEnableMoveOneArea.
            var uiPoint = MUISModel.Calc_um_To_UI(posX, posY, 1.0M);
            var rect = new Rect()
            {
                X = uiPoint.X,
                Y = uiPoint.Y,
                Width = MUISModel.CameraUIXsize_pixel,
                Height = MUISModel.CameraUIYsize_pixel
            };
            var mapRestrict = this.GetRestrictOfCurrentWell();

            rect = this.CorrectionAreaPositionRect(rect, mapRestrict);
            return MUISModel.Calc_UI_To_um(rect.X, rect.Y);
        }

        public AreaViewModel CorrectionAreaPosition(Well well, AreaViewModel areaVM, bool useSameArea)
        {
            // The rectangle spans Column × Row camera fields. Worked example: a 20 × 15 pixel
            // camera field with 3 columns and 2 rows gives a 60 × 30 rectangle.
            var rect = new Rect()
            {
                X = areaVM.StartPoint_pixel.X,
                Y = areaVM.StartPoint_pixel.Y,
                Width = MUISModel.CameraUIXsize_pixel * areaVM.Column,
                Height = MUISModel.CameraUIYsize_pixel * areaVM.Row
            };

            MapRestricted mapRestricted = null;
            if (useSameArea)
            {
                mapRestricted = this.sameSettingMapRestriced;
            }
            else
            {
                mapRestricted = this.GetRestrictByWell(well);
            }

            rect = CorrectionAreaPositionRect(rect, mapRestricted);
            // The corrected rectangle is checked again because each correction step moves it only
            // once. On failure null is returned and areaVM is left unchanged.
            if (this.IsEnableMoveAndWriteAreaAboutSampleContainer(ref rect) &&
                IsEnableMoveAndWriteAreaAboutMapRestrict(ref rect, mapRestricted, this.SystemParameter.CancelObjectiveLensRestriction))
            {
                // On success the same areaVM instance is updated in place and returned, with its
                // end point recomputed from the new start.
                areaVM.StartPoint_pixel = rect.TopLeft;
                areaVM.CanvasLeft = rect.Left;
                areaVM.CanvasTop = rect.Top;
                areaVM.EndPoint_pixel = new Point(areaVM.StartPoint_pixel.X + (areaVM.Column * MUISModel.CameraUIXsize_pixel), areaVM.StartPoint_pixel.Y + (areaVM.Row * MUISModel.CameraUIYsize_pixel));
                areaVM.SetArea();
                return areaVM;
            }

            return null;
        }
        //U-15782 座標の基本は左上なので、UIコントロールのCanvasの世界と同じ扱い
        //U-15864 メソッド内を変更する。
        private Rect CorrectionAreaPositionRect(Rect rect, MapRestricted mapRestricted)
        {
            //ダイシのflg対応
            if (!this.IsEnableMoveAndWriteAreaAboutSampleContainer(ref rect))
            {
                // Dishes are pulled into the canvas circle and other containers into the canvas
                // rectangle. This happens before the restriction step, which can move the
                // rectangle again.
                if (this.measurementViewModel.SourceMeasurementContextViewModel.SelectedSampleContainer is Dish)
                {
                    var r = this.MUISModel.SCUILenghtX_pixel / 2d;
                    //rectの座標はカメラサイズで考えており、rect自体は座標しか持っていない。
                    rect = this.MoveInnerCircle(rect, r);
                }
                else
                {
                    var restrictRect = new Rect() { X = 0, Y = 0, Width = MUISModel.SCUILenghtX_pixel, Height = MUISModel.SCUILenghtY_pixel };
                    rect = this.MoveInnerRect(rect, restrictRect);
                }

            }
            //メイン処理
            if (!IsEnableMoveAndWriteAreaAboutMapRestrict(ref rect, mapRestricted, this.SystemParameter.CancelObjectiveLensRestriction))
            {
                // Reaching this point means the restriction is non-null and not cancelled, since
                // the check returns true otherwise. RoundRound moves the rectangle into the circle
                // first and then into the rectangle when one exists.
                if (mapRestricted.Shape == ERestrictedShape.RoundRound)
                {
                    var r = mapRestricted.Radius;
                    rect = this.MoveInnerCircle(rect, r);
                    if (mapRestricted.HasRectangleInfo)//U-15864 
                    {
                        rect = MoveInnerRect(rect, mapRestricted.Rect);
                    }
                }
                else if (mapRestricted.Shape == ERestrictedShape.RoundRectanle)
                {
                    rect = MoveInnerRect(rect, mapRestricted.Rect);
                }
                else
                {//RectangleRectangle
                    rect = MoveInnerRect(rect, mapRestricted.Rect);
                }
            }
            return rect;
        }

        //U-15782 rect is empty = false
        //U-15864 座標版
        private Rect MoveInnerCircle(Rect rect, double innerR)
        {
            // Uses half the canvas width as both the circle centre coordinate and the reference
            // point's base.
            var UILenhgt = this.MUISModel.SCUILenghtX_pixel / 2d;
            //カメラ座標２つ分左上のcanvas座標
            var point = new Point()
            {
                X = UILenhgt - this.MUISModel.CameraUIXsize_pixel,
                Y = UILenhgt - this.MUISModel.CameraUIYsize_pixel
            };
            //U-15782_71_修正方法
            var tl = rect.TopLeft;
            var tr = rect.TopRight;
            var bl = rect.BottomLeft;
            var br = rect.BottomRight;
            // Squared distances from the reference point pick the farthest corner. The reference
            // point is offset by one camera size up and left of the canvas centre.
            var tltr = Math.Pow(tl.X - point.X, 2) + Math.Pow(tl.Y - point.Y, 2);
            var tater = Math.Pow(tr.X - point.X, 2) + Math.Pow(tr.Y - point.Y, 2);
            var blbe = Math.Pow(bl.X - point.X, 2) + Math.Pow(bl.Y - point.Y, 2);
            var brbr = Math.Pow(br.X - point.X, 2) + Math.Pow(br.Y - point.Y, 2);
            //ローカル座標
            var farP = tl;
            var farN = tltr;
            if (tater > farN) //右上が基準より遠い
            {
                farN = tater;
                farP = tr;
            }
            if (blbe > farN) //左下が基準より遠い
            {
                farN = blbe;
                farP = bl;
            }
            if (brbr > farN) //右下が基準より遠い
            {
                farN = brbr;
                farP = br;
            }

            // Direction of the farthest corner from the canvas centre. A corner exactly at the
            // centre would give orbitR 0.
            var orbitR = Math.Sqrt(Math.Pow(farP.X - UILenhgt, 2) + Math.Pow(farP.Y - UILenhgt, 2));
            var coss = (farP.X - UILenhgt) / orbitR;
            var sins = (farP.Y - UILenhgt) / orbitR;
            //ローカル座標
            var setPosition = new Point()
            {
                X = (innerR - this.MUISModel.CameraUIXsize_pixel) * coss + UILenhgt,
                Y = (innerR - this.MUISModel.CameraUIYsize_pixel) * sins + UILenhgt
            };
            // Shifts the whole rectangle so the farthest corner lands at innerR minus one camera
            // size from the centre along that direction. Worked example: centre 300, innerR 250,
            // camera 20, corner (560, 300) gives a target of 530, a shift of −30.
            var Xn = setPosition.X - farP.X;
            var Yn = setPosition.Y - farP.Y;
            rect.X = rect.X + Xn;
            rect.Y = rect.Y + Yn;
            return rect;
        }

        //U-15864
        public Rect MoveInnerRect(Rect rect, Rect rectRestrict)
        {
            //U-15864 UIのローカル座標で対点が中心になる座標に変える。
            var point = new Point()
            {
                X = this.MUISModel.SCUILenghtX_pixel / 2d,
                Y = this.MUISModel.SCUILenghtY_pixel / 2d
            };
            //本来は、上下左右の基準で処理した方がいいが・・・・
            var tl = rect.TopLeft;
            var tr = rect.TopRight;
            var bl = rect.BottomLeft;
            var br = rect.BottomRight;

            //ローカル座標
            //ここから距離を求める
            var tltr = Math.Pow(tl.X - point.X, 2) + Math.Pow(tl.Y - point.Y, 2);
            var tater = Math.Pow(tr.X - point.X, 2) + Math.Pow(tr.Y - point.Y, 2);
            var blbe = Math.Pow(bl.X - point.X, 2) + Math.Pow(bl.Y - point.Y, 2);
            var brbr = Math.Pow(br.X - point.X, 2) + Math.Pow(br.Y - point.Y, 2);

            // Only the corner farthest from the canvas centre is tested, so a rectangle larger
            // than the limit can still extend past the opposite edge after the shift.
            var farP = tl;
            var farN = tltr;

            if (tater > farN) //右上が基準より遠い
            {
                farN = tater;
                farP = tr;
            }
            if (blbe > farN) //左下が基準より遠い
            {
                farN = blbe;
                farP = bl;
            }
            if (brbr > farN) //右下が基準より遠い
            {
                farN = brbr;
                farP = br;
            }
            var Xn = 0d;
            var Yn = 0d;
            // Each axis is shifted just enough to bring that corner onto the violated edge. Worked
            // example: a limit from 100 to 400 and a corner at 430 give Xn = −30.
            if (farP.X > rectRestrict.X + rectRestrict.Width)
            {
                Xn = rectRestrict.X + rectRestrict.Width - farP.X;
            }
            else if (farP.X < rectRestrict.X)
            {
                Xn = rectRestrict.X - farP.X;
            }
            if (farP.Y > rectRestrict.Y + rectRestrict.Height)
            {
                Yn = rectRestrict.Y + rectRestrict.Height - farP.Y;
            }
            else if (farP.Y < rectRestrict.Y)
            {
                Yn = rectRestrict.Y - farP.Y;
            }
            rect.X = rect.X + Xn;
            rect.Y = rect.Y + Yn;
            return rect;
        }

        public Coord<decimal> GetSampleContainerLimitLenghtMax()
        {
            decimal marginX = (decimal)MUISModel.MapMarginRange_mm;
            decimal marginY = (decimal)MUISModel.MapMarginRange_mm;
            // Returns the positive stage limits, in the units of SCLenghtX_um, for the current
            // well. With no restriction, the limit is half the container length minus the map
            // margin.
            var mapRestricted = this.GetRestrictOfCurrentWell();
            if (mapRestricted == null)
            {
                return new Coord<decimal>()
                {
                    X = (decimal)MUISModel.SCLenghtX_um / 2 - marginX,
                    Y = (decimal)MUISModel.SCLenghtY_um / 2 - marginY
                };
            }
            else if (mapRestricted.Shape == ERestrictedShape.RoundRectanle)
            {
                var coord = new Coord<decimal>();
                // For RoundRectanle the rectangle's right edge and top edge are measured from
                // BaseRadius and scaled to half the container X length. The Y value is also scaled
                // by the X length, and no margin is subtracted.
                coord.X = (decimal)((mapRestricted.Rect.X + mapRestricted.Rect.Width - mapRestricted.BaseRadius) / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtX_um / 2d));
                coord.Y = (decimal)((mapRestricted.BaseRadius - mapRestricted.Rect.Y) / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtX_um / 2d));
                return coord;
            }
            else if (mapRestricted.Shape == ERestrictedShape.RoundRound)
            {
                // Worked example: Radius 220, BaseRadius 300 and SCLenghtX_um 30000 give 220 / 300
                // × 15000 = 11000, minus the margin.
                var retCoord = new Coord<decimal>()
                {
                    X = (decimal)(mapRestricted.Radius / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtX_um / 2d) - (double)marginX),
                    Y = (decimal)(mapRestricted.Radius / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtY_um / 2d) - (double)marginY)
                };
                // When rectangle data exists, the larger of the circle limit and the rectangle
                // limit is kept on each axis.
                if (mapRestricted.HasRectangleInfo)
                {
                    var coord2 = GetSampleContainerLimitLengthMax_RectAndRect(mapRestricted, marginX, marginY);
                    if (retCoord.X < coord2.X)
                    {
                        retCoord.X = coord2.X;
                    }
                    if (retCoord.Y < coord2.Y)
                    {
                        retCoord.Y = coord2.Y;
                    }
                }
                return retCoord;
            }
            return GetSampleContainerLimitLengthMax_RectAndRect(mapRestricted, marginX, marginY);
        }

        private Coord<decimal> GetSampleContainerLimitLengthMax_RectAndRect(MapRestricted mapRestricted, decimal marginX, decimal marginY)
        {
            var ret = new Coord<decimal>();
            // The right edge is measured from the canvas centre in half-widths. Worked example:
            // BaseRect width 600 and Rect X 100, width 350 give (450 − 300) / 300 = 0.5, times
            // 15000 = 7500, minus the margin.
            ret.X = (decimal)(((mapRestricted.Rect.X + mapRestricted.Rect.Width) - mapRestricted.BaseRect.Width / 2) / (mapRestricted.BaseRect.Width / 2) * ((double)MUISModel.SCLenghtX_um / 2d)) - marginX;
            // Y is negated because canvas Y grows downward while stage Y grows upward, so the top
            // edge gives the positive limit.
            ret.Y = (decimal)(-((mapRestricted.Rect.Y) - mapRestricted.BaseRect.Height / 2) / (mapRestricted.BaseRect.Height / 2) * ((double)MUISModel.SCLenghtY_um / 2d)) - marginY;
            return ret;
        }

        public Coord<decimal> GetSampleContainerLimitLenghtMin()
        {
            decimal marginX = (decimal)MUISModel.MapMarginRange_mm;
            decimal marginY = (decimal)MUISModel.MapMarginRange_mm;
            // Mirror of the maximum: negative limits plus the margin. In the RoundRound case, the
            // smaller (more negative) of the circle and rectangle values is kept on each axis.
            var mapRestricted = this.GetRestrictOfCurrentWell();
            if (mapRestricted == null)
            {
                return new Coord<decimal>()
                {
                    X = -(decimal)MUISModel.SCLenghtX_um / 2 + marginX,
                    Y = -(decimal)MUISModel.SCLenghtY_um / 2 + marginY
                };
            }
            else if (mapRestricted.Shape == ERestrictedShape.RoundRectanle)
            {
                return new Coord<decimal>()
                {
                    X = (decimal)((mapRestricted.Rect.X - mapRestricted.BaseRadius) / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtX_um / 2d)),
                    Y = (decimal)((mapRestricted.BaseRadius - mapRestricted.Rect.Y - mapRestricted.Rect.Height) / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtX_um / 2d))
                };
            }
            else if (mapRestricted.Shape == ERestrictedShape.RoundRound)
            {
                var retCoord = new Coord<decimal>()
                {
                    X = -(decimal)(mapRestricted.Radius / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtX_um / 2d) - (double)marginX),
                    Y = -(decimal)(mapRestricted.Radius / mapRestricted.BaseRadius * ((double)MUISModel.SCLenghtY_um / 2d) - (double)marginY)
                };
                if (mapRestricted.HasRectangleInfo)
                {
                    var coord2 = GetSampleContainerLimitLengthMin_RectAndRect(mapRestricted, marginX, marginY);
                    if (retCoord.X > coord2.X)
                    {
                        retCoord.X = coord2.X;
                    }
                    if (retCoord.Y > coord2.Y)
                    {
                        retCoord.Y = coord2.Y;
                    }
                }
                return retCoord;
            }

            return GetSampleContainerLimitLengthMin_RectAndRect(mapRestricted, marginX, marginY);
        }

        private Coord<decimal> GetSampleContainerLimitLengthMin_RectAndRect(MapRestricted mapRestricted, decimal marginX, decimal marginY)
        {
            var ret = new Coord<decimal>();
            // Worked example: BaseRect width 600 and Rect X 100 give (100 − 300) / 300 × 15000 =
            // −10000, plus the margin. The bottom edge, negated, gives the Y minimum.
            ret.X = (decimal)(((mapRestricted.Rect.X) - mapRestricted.BaseRect.Width / 2) / (mapRestricted.BaseRect.Width / 2) * ((double)MUISModel.SCLenghtX_um / 2d)) + marginX;
            ret.Y = (decimal)(-((mapRestricted.Rect.Y + mapRestricted.Rect.Height) - mapRestricted.BaseRect.Height / 2) / (mapRestricted.BaseRect.Height / 2) * ((double)MUISModel.SCLenghtY_um / 2d)) + marginY;
            return ret;
        }
    }
}
