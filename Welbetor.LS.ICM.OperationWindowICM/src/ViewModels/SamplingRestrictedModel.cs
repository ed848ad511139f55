/*
 * Decides whether a cell-sampling target may be placed at a position on the map, and whether
 * autofocus data exists near it. MapRestrictChanged picks the 40x objective, preferring one that
 * is not long working distance. It reads the restriction distance, image-area scale and Z limits
 * from the attachment provider. It then caches a map size model and per-well restriction data
 * built by MapRestrictedModel. IsEnableCenterPoint combines a well-level check with three
 * geometric checks: map restriction, sample-container area and distance from the well edge. The
 * HasAFData overloads ask the stage model for the nearest autofocus data and return an (ok,
 * message) pair. Most inputs are read through the wrapped MapRestrictedModel, and the cached
 * fields keep their defaults until MapRestrictChanged has run with a 40x lens present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using CellSamplerTool = Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using ModelData = Welbetor.LS.ICM.Models.ModelData;
using SchemaData = Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class SamplingRestrictedModel : CellSamplerTool.ISamplingRestrictedModel
    {
        /// <summary>
        /// Exposed through ErrorMessageOfOutsideSampling and WarningChangedZ, so callers of the
        /// interface get these fixed English texts.
        /// </summary>
        public const string error_outside_sampling = "The object is outside the limits of sampling";
        public const string warning_changed_Z = "Changed the Z to the minimum or maximum value that can be set.";



        /// <summary>
        /// Every private accessor below dereferences this model, so it must be non-null before any
        /// other member is used.
        /// </summary>
        public SamplingRestrictedModel(MapRestrictedModel mapRestrictedModel)
        {
            MapRestrictedModel = mapRestrictedModel;
        }
        #region map movement restrictions
        /// <summary>
        /// Filled only by MapRestrictChanged. Until then it is an empty dictionary, with a default
        /// Rect, a null sameSettingMapRestriced and a null mapUISizeModel.
        /// </summary>
        private Dictionary<Well, MapRestricted> mapRestricedInfoDic = new Dictionary<Well, MapRestricted>();
        private MapRestricted sameSettingMapRestriced;
        private Rect sameSettingRect = new Rect();
        private MapUISizeModel mapUISizeModel;
        /// <summary>
        /// The sample container the cached restriction data was built for; MapRestrictChanged
        /// compares against it with Equals to skip recomputation.
        /// </summary>
        private SampleContainer tempSampleContainer = null;

        private MapRestrictedModel mapRestrictedModel;
        public MapRestrictedModel MapRestrictedModel
        {
            get { return mapRestrictedModel; }
            set { mapRestrictedModel = value; }
        }

        private MeasurementContextViewModel MeasurementContextViewModel { get => mapRestrictedModel.MeasurementContextViewModel; }

        private ImagingProtocol MeasurementSetting { get => mapRestrictedModel.MeasurementSetting; }

        private MapParameter MapParameter { get => mapRestrictedModel.MapParameter; }

        private LensMovingRangeCalculator LensMovingRangeCalculator { get => mapRestrictedModel.LensMovingRangeCalculator; }

        private OtherSystemParameters SystemParameter { get => mapRestrictedModel.SystemParameter; }
        
        /// <summary>
        /// The default always reports success with no message; a caller can assign its own check,
        /// which CheckAFDataOfImageView then runs.
        /// </summary>
        public Func<Tuple<bool, string>> CheckAFDataOfImageViewFunc { get; set; } = () =>
        {
            return new Tuple<bool, string>(true, null);
        };

        /// <summary>
        /// Resolved through the global MainViewModel.Current on each access rather than being held.
        /// </summary>
        private StageModel StageModel { get => MainViewModel.Current.DeviceManager.StageModel; }

        /// <summary>
        /// Compared with lens magnification both when choosing the lens in MapRestrictChanged and
        /// when choosing which restriction data IsEnableCenterPoint uses.
        /// </summary>
        private const decimal target_magnification = 40;
        /// <summary>
        /// These four values are set only in MapRestrictChanged and read as zero before it has run.
        /// </summary>
        private decimal restrictionDistance_mm;
        private decimal restrictionImageAreaScale;
        private decimal restrictionMinimumZBottom;
        private decimal restrictionMaximumZTop;

        public decimal RestrictionDistance_mm => restrictionDistance_mm;
        public decimal RestrictionImageAreaScale => restrictionImageAreaScale;
        public decimal RestrictionMinimumZBottom => restrictionMinimumZBottom;
        public decimal RestrictionMaximumZTop => restrictionMaximumZTop;

        public string ErrorMessageOfOutsideSampling => error_outside_sampling;

        public string WarningChangedZ => warning_changed_Z;

        /// <summary>
        /// Copies the measurement context and protocol provider from the shared size model, then
        /// sets TemporaryMagnification to nominal magnification times the calibration coefficient
        /// looked up by lens ID and product name; for example, 40 with a coefficient of 0.98 gives
        /// 39.2.
        /// </summary>
        public MapUISizeModel GetMapUISizeModel(ObjectiveLensViewModel objLens)
        {
            var oriMap = mapRestrictedModel.MUISModel;
            var res = new MapUISizeModel
            {
                MeasurementContextViewModel = oriMap.MeasurementContextViewModel,
                ImagingProtocolProvider = oriMap.ImagingProtocolProvider
            };

            var lensId = objLens.Source.ID;
            var productId = objLens.Source.ProductInformation.Name;

            LensMagnificationCoefficient magnification =
                AppModel.CurrentInstance.EquipmentProvider.ObjectiveLensCalibrationList.GetMagnificationRatio(lensId, productId);

            res.TemporaryMagnification = (double?)(objLens.Magnification * magnification.Coefficient);
            return res;
        }

        /// <summary>
        /// Builds new restriction data for the given lens without touching the cached fields;
        /// MapRestrictChanged stores the three results it returns.
        /// </summary>
        public Tuple<Dictionary<Well, MapRestricted>, MapRestricted, Rect> GetMapRestricted(ObjectiveLensViewModel objLens, MapUISizeModel mapUISizeModel)
        {
            var attachmentProvider = MeasurementContextViewModel.AttachmentProvider;
            var sampleContainer = GetSampleContainer();
            var mapRestricedInfoDic = new Dictionary<Well, MapRestricted>();
            MapRestricted sameSettingMapRestriced;
            Rect sameSettingRect;
            MapRestrictedModel.Calc_RestrictDicOfCQ1(ref mapRestricedInfoDic, out sameSettingMapRestriced, out sameSettingRect,
                LensMovingRangeCalculator, objLens, attachmentProvider, sampleContainer, MeasurementSetting.Wells, MapParameter, mapUISizeModel, SystemParameter, this.MapRestrictedModel.ZPositions, false);

            return new Tuple<Dictionary<Well, MapRestricted>, MapRestricted, Rect>(mapRestricedInfoDic, sameSettingMapRestriced, sameSettingRect);
        }

        /// <summary>
        /// Returns false when there is no current objective lens or no well with this number.
        /// SingleOrDefault also throws if two wells share the number.
        /// </summary>
        public bool IsEnableCenterPoint(int wellID, decimal posX, decimal posY)
        {
            var well = MeasurementSetting.Wells.SingleOrDefault(item => item.Number == wellID);
            ObjectiveLensViewModel obj = this.MapRestrictedModel.MeasurementViewModel.CurrentObjectiveLens;
            if (obj == null || well == null)
            {
                return false;
            }

            MapUISizeModel mapUISizeModel = null;
            MapRestricted mapRestriced = null;

            // A 40x lens that is not long uses the shared model's size model and restriction data.
            // Any other lens uses the size model cached by MapRestrictChanged, with the
            // restriction looked up in the cached dictionary.
            if (target_magnification == obj.Source.Magnification && obj.Source.IsLongLens == false)
            {
                mapUISizeModel = this.MapRestrictedModel.MUISModel;
                mapRestriced = MapRestrictedModel.GetRestrictByWell(well, MeasurementSetting, this.MapRestrictedModel.MapRestricedInfoDic, this.MapRestrictedModel.sameSettingMapRestriced);
            }
            else
            {
                mapUISizeModel = this.mapUISizeModel;
                mapRestriced = MapRestrictedModel.GetRestrictByWell(well, MeasurementSetting, mapRestricedInfoDic, sameSettingMapRestriced);
            }

            // The well check runs first and && stops at the first false. The point check uses the
            // container the cache was built for, not the current container.
            return IsEnableWell(well, MeasurementSetting, mapRestricedInfoDic, sameSettingMapRestriced, sameSettingRect)
                && IsEnableCenterPoint(MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment, tempSampleContainer, well,
                    posX, posY, restrictionDistance_mm, restrictionImageAreaScale, mapRestriced, mapUISizeModel, SystemParameter.CancelObjectiveLensRestriction);
        }

        /// <summary>
        /// Returns true unless MapRestrictedModel says the well must be ignored; the check it uses
        /// depends on whether the protocol applies the same settings to every well.
        /// </summary>
        public static bool IsEnableWell( ModelData.Schema.Well well, ModelData.Schema.ImagingProtocol imagingProtocol,
            Dictionary<ModelData.Schema.Well, MapRestricted> mapRestricedInfoDic, MapRestricted sameSettingMapRestriced, Rect sameSettingRect)
        {
            bool isIgnore;
            if (imagingProtocol.Wells.UsesSameSettingParWell)
            {
                isIgnore = MapRestrictedModel.IsNeededIgnoreUseSameSetting(well, mapRestricedInfoDic, sameSettingRect);
                return !isIgnore;
            }

            isIgnore = MapRestrictedModel.IsNeededIgnore(well, imagingProtocol, mapRestricedInfoDic, sameSettingMapRestriced);
            return !isIgnore;
        }

        public static bool IsEnableCenterPoint(
            AdditionalAttachment additionalAttachment, SampleContainer container, Well well, decimal posX, decimal posY, decimal restrictionDistance_mm, decimal restrictionImageAreaScale,
            MapRestricted mapRestricted, MapUISizeModel mapUISizeModel, bool cancelObjectiveLensRestriction)
        {
            // The camera field is scaled into UI coordinates; for example, a 100 by 80 pixel
            // camera field with scale 1.5 gives a 150 by 120 rectangle placed at the converted
            // position.
            var posCenter = mapUISizeModel.Calc_um_To_UI(posX, posY, restrictionImageAreaScale);
            var rect = new Rect
            {
                X = posCenter.X,
                Y = posCenter.Y,
                Width = mapUISizeModel.CameraUIXsize_pixel * (double)restrictionImageAreaScale,
                Height = mapUISizeModel.CameraUIYsize_pixel * (double)restrictionImageAreaScale,
            };

            // A 1 by 1 micrometre square offset by half the container's real length; with lengths
            // of 6000 um and a position of 100, 100, X becomes 3099.5 and Y becomes 3100.5.
            var pointRect = new Rect
            {
                X = mapUISizeModel.RealSCLenghtX_um / 2 + (double)posX - 0.5,
                Y = mapUISizeModel.RealSCLenghtY_um / 2 + (double)posY + 0.5,
                Width = 1,
                Height = 1,
            };

            var tupleWellSize = GetWellRestrictionSize(well, additionalAttachment, container, mapUISizeModel);
            // All three checks must pass. rect is passed by ref, so the container check works on
            // the same variable the map check received.
            return MapRestrictedModel.IsEnableMoveAndWriteAreaAboutMapRestrict(ref rect, mapRestricted, cancelObjectiveLensRestriction) &&
                    MapRestrictedModel.IsEnableMoveAndWriteAreaAboutSampleContainer(ref rect, container, mapUISizeModel) &&
                    IsEnableWellPoints(ref pointRect, tupleWellSize, (double)restrictionDistance_mm, container);
        }

        private static bool IsEnableWellPoints(ref Rect rect, Tuple<double, double> wellRestrictionSize, double restrictionDistance_mm, SampleContainer sampleContainer)
        {
            // Stays Rectangle for a container that is neither IWellHandling nor Dish.
            var wellShape = ShapeType.Rectangle;

            // The margin arrives in millimetres and the well sizes are in micrometres, so 0.5 mm
            // becomes 500 um.
            double restriction_um = restrictionDistance_mm * 1000;
            if (sampleContainer is IWellHandling)
            {
                wellShape = (sampleContainer as IWellHandling).WellShape;
            }
            else if (sampleContainer is Dish)
            {
                wellShape = ShapeType.Round;
            }

            bool insideWell = false;
            if (wellShape == ShapeType.Round)
            {
                // For a round well, a width of 6000 um and a 500 um margin give radius 3000,
                // centre (3000, 3000) and an allowed inner radius of 2500.
                double radius = wellRestrictionSize.Item1 / 2;
                var wellCenter = new Point { X = radius, Y = radius };
                double innerRadius = radius - restriction_um;
                insideWell = MapRestrictedModel.IsInnerOnCircle(ref rect, innerRadius, wellCenter);
            }
            else if (wellShape == ShapeType.Rectangle)
            {
                // For a rectangular well, the rectangle is shrunk by the margin on every side. A
                // 6000 by 4000 um well with a 500 um margin allows X and Y from 500, over a 5000
                // by 3000 area. A margin over half the size makes a negative width, which Rect
                // rejects with an ArgumentException.
                var inWell = new Rect
                {
                    X = restriction_um,
                    Y = restriction_um,
                    Width = wellRestrictionSize.Item1 - restriction_um * 2,
                    Height = wellRestrictionSize.Item2 - restriction_um * 2
                };
                // Contains(Rect) is true only when the whole point square lies inside the allowed
                // area.
                insideWell = inWell.Contains(rect);
            }
            // Any other shape leaves insideWell false, so the position is refused.
            return insideWell;
        }

        /// <summary>
        /// Well plates use the container's real length from the size model. Dishes use the lens
        /// access window of the holder at the well's ArrayIndex, and any other container gives 0 by
        /// 0.
        /// </summary>
        private static Tuple<double, double> GetWellRestrictionSize(
            Well well, AdditionalAttachment additionalAttachment, SampleContainer sampleContainer, MapUISizeModel mapUISizeModel)
        {
            Tuple<double, double> tuple;
            if (sampleContainer is IWellHandling)
            {
                tuple = new Tuple<double, double>(mapUISizeModel.RealSCLenghtX_um, mapUISizeModel.RealSCLenghtY_um);
            }
            else if (sampleContainer is Dish)
            {
                var holderInfo = additionalAttachment.HolderInfoList[well.ArrayIndex];
                // The window size is in millimetres and is scaled to micrometres; for example, 10
                // by 8 mm becomes 10000 by 8000 um.
                tuple = new Tuple<double, double>((double)((Coord<decimal>)holderInfo.LensAccessWindowSize).X * 1000, (double)((Coord<decimal>)holderInfo.LensAccessWindowSize).Y * 1000);
            }
            else
            {
                tuple = new Tuple<double, double>(0, 0);
            }
            return tuple;
        }

        /// <summary>
        /// Prefers the container mounted in the holder of the current well, and falls back to the
        /// selected container when no well is current.
        /// </summary>
        private SampleContainer GetSampleContainer()
        {
            if (MeasurementSetting.CurrentWell != null)
            {
                return MeasurementContextViewModel.GetCurrentSampleHolder(MeasurementSetting.CurrentWell.Number).MountedSampleContainer;
            }

            return MeasurementContextViewModel.SelectedSampleContainer;
        }

        /// <summary>
        /// The signature fits an EventHandler subscription. Ordering by the boolean puts false
        /// first, so a 40x lens that is not long working distance wins over one that is.
        /// </summary>
        public void MapRestrictChanged(object sender, EventArgs e)
        {
            var objLens = this.MapRestrictedModel.MeasurementViewModel.ObjectiveLenses
                .Where(lens => lens.Magnification == target_magnification).OrderBy(lens => lens.IsLongWorkingDistance).FirstOrDefault();

            var sampleContainer = GetSampleContainer();
            // With no 40x lens the cache is left as it was.
            if (objLens == null)
            {
                return;
            }
            else if (tempSampleContainer != null && tempSampleContainer.Equals(sampleContainer))
            {
                return;
            }

            restrictionDistance_mm = MeasurementContextViewModel.AttachmentProvider.GetRestrictionDistanceWell();
            restrictionImageAreaScale = MeasurementContextViewModel.AttachmentProvider.GetRestrictionImageAreaScale();
            restrictionMinimumZBottom = MeasurementContextViewModel.AttachmentProvider.GetRestrictionMinimumZBottom();
            restrictionMaximumZTop = MeasurementContextViewModel.AttachmentProvider.GetRestrictionMaximumZTop();

            mapUISizeModel = GetMapUISizeModel(objLens);
            var tupleMapRestricted = GetMapRestricted(objLens, mapUISizeModel);
            mapRestricedInfoDic = tupleMapRestricted.Item1;
            sameSettingMapRestriced = tupleMapRestricted.Item2;
            sameSettingRect = tupleMapRestricted.Item3;

            // Recorded only after everything above has succeeded, so if an earlier step throws,
            // the next call tries again.
            tempSampleContainer = sampleContainer;
        }

        /// <summary>
        /// Refuses the Software and onlyMobileMap recording modes and unknown well numbers.
        /// Otherwise it checks for autofocus data near the given field position, or near the centre
        /// field of an area when focus runs on every field.
        /// </summary>
        public Tuple<bool, string> HasAFData(ERecordingMode recordingMode, FocusSetting focusSetting, Wells wells, int wellNumber,
            int fIndex, decimal fieldX, decimal fieldY, Area previewCurrentArea)
        {
            if (recordingMode == ERecordingMode.Software || recordingMode == ERecordingMode.onlyMobileMap)
            {
                return new Tuple<bool, string>(false, "It is a measurement method that cannot register the target.");
            }

            var well = wells.GetWell(wellNumber);
            if (well == null)
            {
                return new Tuple<bool, string>(false, "Imaging well not found.");
            }

            var targetField = new Field { X = fieldX, Y = fieldY };
            if (recordingMode == ERecordingMode.Map)
            {
                // スケジュールモードの時、フォーカスをフィールドで実施する設定で、フィールドの番号が足りなかったとき、近傍値のチェックをフィールドの中央で実施する。
                if (focusSetting.AFFocusLocation == FocusLocationType.EveryField)
                {
                    targetField = wells.GetAreaFromFieldIndex(well, fIndex).GetAroundTheCenterField();
                }
            }
            else if (recordingMode == ERecordingMode.PreviewImage)
            {
                // In preview mode the same every-field rule applies to the area currently shown,
                // so previewCurrentArea must be non-null in that case.
                if (focusSetting.AFFocusLocation == FocusLocationType.EveryField)
                {
                    targetField = previewCurrentArea.GetAroundTheCenterField();
                }
            }

            // A null result means no autofocus data was found near the target, which
            // GetCheckAFDataResult turns into a refusal.
            var afData = StageModel.GetNearFieldData(well, targetField);
            return GetCheckAFDataResult(afData);
        }

        /// <summary>
        /// Looks up autofocus data by raw stage pulse position; tIndex is passed through unchanged,
        /// and null when omitted.
        /// </summary>
        public Tuple<bool, string> HasAFData(int stageXPulse, int stageYPulse, int? tIndex = null)
        {
            var afData = this.StageModel.GetNearFieldData(stageXPulse, stageYPulse, tIndex);
            return GetCheckAFDataResult(afData);
        }

        /// <summary>
        /// True exactly when data was found; the message is set only for the failure case.
        /// </summary>
        private Tuple<bool, string> GetCheckAFDataResult(AutoFocusData afData)
        {
            var result = afData != null;

            var resultMessage = afData == null ? "Registration cannot be performed in location where autofocus has failed." : null;
            return new Tuple<bool, string>(result, resultMessage);
        }

        /// <summary>
        /// Runs the assignable check and splits its pair into a return value and an out message;
        /// with the default delegate this gives true and a null message.
        /// </summary>
        public bool CheckAFDataOfImageView(out string message)
        {
            var tupleResult = CheckAFDataOfImageViewFunc();
            message = tupleResult.Item2;
            return tupleResult.Item1;
        }
        #endregion
    }
}
