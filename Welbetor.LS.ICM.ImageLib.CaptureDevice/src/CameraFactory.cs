/*
 * Builds a CameraAccessor for the camera model named in a CameraParameter. For models handled
 * inline, it first writes a fixed hardware specification and a default property set into the
 * parameter. It then constructs the model-specific driver object, which serves as both the
 * IFunction and the IProperty side. Models not handled inline are looked up in a table of creator
 * objects, which build both sides themselves and may also contribute sequence methods. Either way
 * the two sides are wrapped in a Camera and then a CameraAccessor, and an unknown model name
 * throws ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.C4742_80_12AG;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Dummy;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Hamamatsu;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.ImagEM;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Zyla;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice
{
    /// <summary>
    /// Holds no state; its single static method is called by CameraProvider.CreateCamera, which
    /// then opens the returned camera and runs its EachOpen sequences.
    /// </summary>
    public class CameraFactory
    {
        /// <summary>
        /// カメラを生成します
        /// </summary>
        /// <param name="param">カメラパラメータ</param>
        /// <returns>カメラアクセサ</returns>
        public static CameraAccessor CreateInstance(CameraParameter param)
        {
            // Every branch below either assigns both camFunc and camProp or throws, so both are
            // definitely assigned when the Camera is built at the end.
            IFunction camFunc;
            IProperty camProp;
            // Only the creator table entries can add to this list, through the ref argument, so
            // for the inline models it stays empty and the final AddRange adds nothing.
            List<ICameraSequenceMethod> sequenceMethods = new List<ICameraSequenceMethod>();

            //新規カメラ処理追加
            Dictionary<CameraName, ICameraCrator> wraperFactorys = new Dictionary<CameraName, ICameraCrator>()
            {
                { CameraName.ORCA_Flash4V2, new OrcaFlash4_CameraCreator()},
                { CameraName.ORCA_Fusion, new OrcaFusion_CameraCreator()}
            };



            // The inline branches are tested before the creator table, so a name present in both
            // would take its inline branch; the table is consulted only when no branch matches.
            if (param.Camera.Name == CameraName.ImagEModel1)
            {
                // Spec and SpecDefault receive the same newly built specification, so the camera
                // starts at its default; for example, 512 pixels at 16 um gives an 8192 um sensor
                // side.
                param.Camera.Spec = param.Camera.SpecDefault = new CameraBaseSpecification()
                {
                    EffectiveHorizontalPixels_pixel = 512,
                    EffectiveVerticalPixels_pixel = 512,
                    HorizonalCellSize_um = 16,
                    VerticalCellSize_um = 16,
                    GainType = CameraParameter.ECameraGainType.GainIndex,
                    AvailableBinnings = new int[] { 1, 2, 4 }
                };

                // The dark-frame defaults are one 100 ms exposure and eleven gain steps, from 0 to
                // 100 percent in steps of 10; FrameTranceferTime_us 35000 is 35 ms per frame.
                param.Camera.Property = param.Camera.PropertyDefault = new CameraBaseProperty()
                {
                    //フレーム転送速度
                    Binning = 1,
                    FrameTranceferTime_us = 35000,
                    BitDepth = 16,
                    //規定値
                    OpticalZooms = 1.0m,
                    ExposureTimesForDarkFrameAcquisition_ms = 100,
                    GainValueForDarkFrameAcquisition_percent = new int[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 },
                    DarkCharge_ADU = 2000,
                    ThreshLimitForFlatFieldCalibration_ADU = 10000
                };
                // The driver is built after Spec and Property are filled in, so it receives a
                // parameter that already carries these defaults; the one object implements both
                // interfaces.
                ImagEM accessor = new ImagEM(param);
                camFunc = accessor;
                camProp = accessor;
            }
            else if (param.Camera.Name == CameraName.ImagEModel2)
            {
                // This has the same layout as the ImagEModel1 branch, but with a 1024 x 1024
                // sensor of 13 um cells (13312 um per side), a 106 ms frame transfer time and an
                // OpticalZooms of 1.7.
                param.Camera.Spec = param.Camera.SpecDefault = new CameraBaseSpecification()
                {
                    EffectiveHorizontalPixels_pixel = 1024,
                    EffectiveVerticalPixels_pixel = 1024,
                    HorizonalCellSize_um = 13,
                    VerticalCellSize_um = 13,
                    GainType = CameraParameter.ECameraGainType.GainIndex,
                    AvailableBinnings = new int[] { 1, 2, 4 }
                };

                param.Camera.Property = param.Camera.PropertyDefault = new CameraBaseProperty()
                {
                    //フレーム転送速度
                    Binning = 1,
                    FrameTranceferTime_us = 106000,
                    BitDepth = 16,
                    //規定値
                    OpticalZooms = 1.7m,
                    ExposureTimesForDarkFrameAcquisition_ms = 100,
                    GainValueForDarkFrameAcquisition_percent = new int[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 },
                    DarkCharge_ADU = 2000,
                    ThreshLimitForFlatFieldCalibration_ADU = 10000
                };

                ImagEM accessor = new ImagEM(param);
                camFunc = accessor;
                camProp = accessor;
            }
            else if (param.Camera.Name == CameraName.DummyCamera)
            {
                // The dummy camera takes a 2000 x 2000 sensor of 6.5 um cells, 13000 um per side,
                // and allows binning up to 8.
                param.Camera.Spec = param.Camera.SpecDefault = new CameraBaseSpecification()
                {
                    EffectiveHorizontalPixels_pixel = 2000,
                    EffectiveVerticalPixels_pixel = 2000,
                    HorizonalCellSize_um = 6.5m,
                    VerticalCellSize_um = 6.5m,
                    GainType = CameraParameter.ECameraGainType.GainIndex,
                    AvailableBinnings = new int[] { 1, 2, 4, 8 }
                };

                // Unlike the real models, the dummy defaults use a single dark-frame gain of 0
                // instead of the eleven-step table, and they set IsFastTimelaps.
                param.Camera.Property = param.Camera.PropertyDefault = new CameraBaseProperty()
                {
                    //フレーム転送速度
                    Binning = 1,
                    FrameTranceferTime_us = 10000,
                    BitDepth = 16,
                    //規定値
                    OpticalZooms = 1.0m,
                    ExposureTimesForDarkFrameAcquisition_ms = 100,
                    GainValueForDarkFrameAcquisition_percent = new int[1] { 0 },
                    DarkCharge_ADU = 100,
                    ThreshLimitForFlatFieldCalibration_ADU = 10000,
                    IsFastTimelaps = true
                };
                Camera.Dummy.Dummy accessor = new Camera.Dummy.Dummy(param);
                camFunc = accessor;
                camProp = accessor;
            }
            else if (param.Camera.Name == CameraName.DummyCameraDcam1344)
            {
                // This copies the ImagEModel1 sensor geometry (512 x 512, 16 um, binnings 1, 2, 4)
                // but is driven by the same Dummy class as DummyCamera.
                param.Camera.Spec = param.Camera.SpecDefault = new CameraBaseSpecification()
                {
                    EffectiveHorizontalPixels_pixel = 512,
                    EffectiveVerticalPixels_pixel = 512,
                    HorizonalCellSize_um = 16,
                    VerticalCellSize_um = 16,
                    GainType = CameraParameter.ECameraGainType.GainIndex,
                    AvailableBinnings = new int[] { 1, 2, 4 }
                };

                // These differ from the DummyCamera defaults only in DarkCharge_ADU, which is 2000
                // rather than 100.
                param.Camera.Property = param.Camera.PropertyDefault = new CameraBaseProperty()
                {
                    //フレーム転送速度
                    Binning = 1,
                    FrameTranceferTime_us = 10000,
                    BitDepth = 16,
                    //規定値
                    OpticalZooms = 1.0m,
                    ExposureTimesForDarkFrameAcquisition_ms = 100,
                    GainValueForDarkFrameAcquisition_percent = new int[1] { 0 },
                    DarkCharge_ADU = 2000,
                    ThreshLimitForFlatFieldCalibration_ADU = 10000,
                    IsFastTimelaps = true
                };
                Camera.Dummy.Dummy accessor = new Camera.Dummy.Dummy(param);
                camFunc = accessor;
                camProp = accessor;
            }
            else if (param.Camera.Name == CameraName.C4742_80)
            {
                // The sensor is not square: 1024 horizontal by 1344 vertical pixels of 6.45 um,
                // about 6605 um by 8669 um.
                param.Camera.Spec = param.Camera.SpecDefault = new CameraBaseSpecification()
                {
                    EffectiveHorizontalPixels_pixel = 1024,
                    EffectiveVerticalPixels_pixel = 1344,
                    HorizonalCellSize_um = 6.45m,
                    VerticalCellSize_um = 6.45m,
                    GainType = CameraParameter.ECameraGainType.GainIndex,
                    AvailableBinnings = new int[] { 1, 2, 4 }
                };

                // This model uses lower thresholds than the ImagEM models, DarkCharge_ADU 300 and
                // ThreshLimitForFlatFieldCalibration_ADU 500, with a 120 ms frame transfer time.
                param.Camera.Property = param.Camera.PropertyDefault = new CameraBaseProperty()
                {
                    //フレーム転送速度
                    Binning = 1,
                    FrameTranceferTime_us = 120000,
                    BitDepth = 16,
                    //規定値
                    OpticalZooms = 1.0m,
                    ExposureTimesForDarkFrameAcquisition_ms = 100,
                    GainValueForDarkFrameAcquisition_percent = new int[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 },
                    DarkCharge_ADU = 300,
                    ThreshLimitForFlatFieldCalibration_ADU = 500
                };
                C4742_80_12AG accessor = new C4742_80_12AG(param);
                camFunc = accessor;
                camProp = accessor;
            }
            else if (param.Camera.Name == CameraName.Zyla4p2 || param.Camera.Name == CameraName.Zyla_5_5)
            {
                // Both Zyla names share one specification and one driver class. GainType is
                // GainSelect here, unlike the GainIndex of every other inline branch, so the
                // property set below fills GainSelectForDarkFrameAcquisition_percent instead of
                // the integer gain table.
                param.Camera.Spec = param.Camera.SpecDefault = new CameraBaseSpecification()
                {
                    EffectiveHorizontalPixels_pixel = 2560,
                    EffectiveVerticalPixels_pixel = 2160,
                    HorizonalCellSize_um = 6.5m,
                    VerticalCellSize_um = 6.5m,
                    GainType = CameraParameter.ECameraGainType.GainSelect,
                    AvailableBinnings = new int[] { 1, 2, 4, 8 }
                };

                // The 200 ms frame transfer time is the longest among the inline models.
                param.Camera.Property = param.Camera.PropertyDefault = new CameraBaseProperty()
                {
                    //フレーム転送速度
                    Binning = 1,
                    FrameTranceferTime_us = 200000,
                    BitDepth = 16,
                    //規定値
                    OpticalZooms = 1.0m,
                    ExposureTimesForDarkFrameAcquisition_ms = 100,
                    GainSelectForDarkFrameAcquisition_percent = new string[] { "" },
                    DarkCharge_ADU = 100,
                    ThreshLimitForFlatFieldCalibration_ADU = 500
                };
                Zyla accessor = new Zyla(param);
                camFunc = accessor;
                camProp = accessor;
            }

            //新規カメラ処理追加
            else if (wraperFactorys.ContainsKey(param.Camera.Name))
            {
                // The creator fills camFunc and camProp and may add entries to sequenceMethods;
                // the indexer cannot throw KeyNotFoundException here because ContainsKey was
                // checked first.
                wraperFactorys[param.Camera.Name].Create(param, out camFunc, out camProp, ref sequenceMethods);
            }
            else
            {
                // Reached when the name matches no inline branch and no table entry; param is left
                // unchanged on this path.
                throw new ArgumentOutOfRangeException("CameraFactory: CameraName" + param.Camera.Name.ToString() + " is error");
            }

            // The driver object and the same param are wrapped in a Camera, and that Camera in the
            // CameraAccessor that callers receive.
            CameraAccessor ret = new CameraAccessor(new Camera.Camera(param, camFunc, camProp));
            // Appending the creator-supplied sequences lets CameraProvider run the ones timed
            // EachOpen right after Open.
            ret.ISequenceProvider.List.AddRange(sequenceMethods);
            return ret;
        }
    }
}
