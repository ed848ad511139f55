/*
 * Estimates image count, storage size and acquisition time for an imaging protocol, and checks
 * whether the experiment folder's drive has room for the images. Every estimate multiplies the
 * protocol's total field count by per-channel figures. GetImagesPerField and GetSlices decide how
 * many images each enabled channel produces per field, and GetTimePointCount picks the fast or
 * normal iteration count. FreeMarginSystemDrive and FreeMarginDataDrive are shared static
 * settings, zero until assigned, that the storage check subtracts from the drive's free space.
 */
using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 撮影枚数・所要時間・記憶容量の見積もり。
    /// </summary>
    public static class EstimateIndexCalculater
    {
        /// <summary> システムドライブに残す空き容量[byte] </summary>
        public static double FreeMarginSystemDrive { get; set; }

        /// <summary> データドライブに残す空き容量[byte] </summary>
        public static double FreeMarginDataDrive { get; set; }

        /// <summary>
        /// 撮影する画像の枚数(フィールド数 x 撮影回数 x チャネルごとの枚数の和)。
        /// チャネルごとの枚数は撮るスライス数(スライスを保存する時)に MIP と SUM を加えたもの。
        /// </summary>
        public static int GetTotalImagesNum(ImagingProtocol protocol)
        {
            // Example: 10 fields, 5 time points and channels giving 3 and 1 images per field give
            // 10 x 5 x (3 + 1) = 200 images, all in int arithmetic.
            return ImagingProtocol.GetTotalField(protocol) * GetTimePointCount(protocol)
                * protocol.EnabledChannels.Sum(ch => GetImagesPerField(protocol, ch));
        }

        /// <summary>
        /// 撮影する画像の容量[byte](16bit 画素、カメラの撮像画素数をビニングの二乗で割った画素数)。
        /// カメラを割り当てていないチャネルは数えない。
        /// </summary>
        public static double GetTotalImagesSize_byte(ImagingProtocol protocol)
        {
            // Reuses the per-time-point size, so channels without a camera add nothing here
            // either.
            return GetImagesCountAndSizePer1Time(protocol).Item2 * GetTimePointCount(protocol);
        }

        /// <summary>
        /// 1 回(1 タイムポイント)に撮影する画像の枚数と容量[byte]
        /// </summary>
        public static Tuple<int, double> GetImagesCountAndSizePer1Time(ImagingProtocol protocol)
        {
            // Unlike the size below, the count includes channels whose camera is null.
            int count = ImagingProtocol.GetTotalField(protocol) * protocol.EnabledChannels.Sum(ch => GetImagesPerField(protocol, ch));
            double perTimePoint = protocol.EnabledChannels.Sum(ch =>
            {
                var camera = ch.CameraSetting.Camera;
                if (camera == null)
                {
                    return 0d;
                }
                // Casting to double before multiplying keeps the pixel product in floating point;
                // binning divides both axes, so 2048 x 2048 at binning 2 gives 1,048,576 pixels.
                double pixels = (double)camera.EffectiveHorizontalPixels_pixel * camera.EffectiveVerticalPixels_pixel
                    / (ch.CameraSetting.Binning * ch.CameraSetting.Binning);
                // Two bytes per 16-bit pixel, times that channel's images per field.
                return pixels * sizeof(ushort) * GetImagesPerField(protocol, ch);
            });
            // Per-field bytes summed over channels, then scaled by the same field total the count
            // uses.
            return Tuple.Create(count, perTimePoint * ImagingProtocol.GetTotalField(protocol));
        }

        /// <summary> 1 フィールドの自動焦点にかかる時間の見積もり[ms] </summary>
        public const double AutoFocusTimePerField_ms = 1000;

        /// <summary>
        /// 1 枚の画像の容量[byte](カメラの撮像画素数をビニングの二乗で割った画素数、画素は bitDepth を
        /// 収めるバイト数)。切り出し(isCameraCropEnabled)の範囲はカメラの撮像範囲の内なので、全体で見積もる。
        /// </summary>
        public static double GetImageDataSize_byte(CameraSetting cameraSetting, bool isCameraCropEnabled, int bitDepth)
        {
            // Unlike GetImagesCountAndSizePer1Time, there is no null check on Camera here, so the
            // caller must supply a camera setting that has one.
            var camera = cameraSetting.Camera;
            double pixels = (double)camera.EffectiveHorizontalPixels_pixel * camera.EffectiveVerticalPixels_pixel
                / (cameraSetting.Binning * cameraSetting.Binning);
            // Bytes per pixel round up: bitDepth 12 gives ceil(1.5) = 2, 8 gives 1, and 16 gives
            // 2.
            return pixels * Math.Ceiling(bitDepth / 8.0);
        }

        /// <summary>
        /// 1 回の撮影にかかる時間(露光時間の和。カメラがあればフレームの転送時間を加える。
        /// 自動焦点ユニットがあればフィールドごとに自動焦点の時間を加える)
        /// </summary>
        public static TimeSpan GetEstimatedTimeOfOneTimeLapse(ImagingProtocol protocol, bool isAutoFocusUnitMounted)
        {
            double perField_ms = protocol.EnabledChannels.Sum(ch =>
            {
                // The transfer time is converted from microseconds to ms; with no camera or no
                // IProperty, only the exposure counts.
                double transfer_ms = ch.CameraSetting.Camera?.IProperty == null ? 0 : ch.CameraSetting.Camera.IProperty.FrameTranceferTime_us / 1000.0;
                // Each slice costs exposure plus transfer, for example 3 slices x (100 + 10) ms =
                // 330 ms for that channel per field.
                return GetSlices(protocol, ch) * ((double)ch.LightSource.Exposure + transfer_ms);
            }) + (isAutoFocusUnitMounted ? AutoFocusTimePerField_ms : 0);
            // The autofocus time is added once per field, not per channel, and then scales with
            // the fields: (330 + 1000) ms x 20 fields = 26.6 s.
            return TimeSpan.FromMilliseconds(perField_ms * ImagingProtocol.GetTotalField(protocol));
        }

        /// <summary>
        /// 実験フォルダのドライブに、撮影する画像を置いても残すべき空き容量が残るか
        /// (システムドライブなら FreeMarginSystemDrive、そうでなければ FreeMarginDataDrive を残す)。
        /// 空き容量が分からない時は false。
        /// </summary>
        public static bool IsEnoughStorageFree(ImagingProtocol protocol, Experiment experiment)
        {
            // Uses the protocol's own time point count and discards both out values.
            return IsEnoughStorageFree(protocol, experiment, GetTimePointCount(protocol), out double totalSizeByte, out double storageFreeByte);
        }

        /// <summary>
        /// timePointCount 回の撮影の画像を置いても、実験フォルダのドライブに残すべき空き容量が残るか。
        /// totalSizeByte にその容量、storageFreeByte にドライブの空き容量(分からない時は 0 で、結果は false)。
        /// </summary>
        public static bool IsEnoughStorageFree(ImagingProtocol protocol, Experiment experiment, int timePointCount, out double totalSizeByte, out double storageFreeByte)
        {
            totalSizeByte = GetImagesCountAndSizePer1Time(protocol).Item2 * timePointCount;
            long? free = DriveUtil.GetDriveFreeBytes(experiment.ExperimentFolderPath);
            // An unknown free space is reported as 0, and the check below then fails.
            storageFreeByte = free ?? 0;
            // Inclusive comparison: 100 GB free minus a 20 GB margin leaves 80 GB, which is at
            // least the 70 GB needed, so the result is true.
            return free != null && free.Value - GetMargin(experiment.ExperimentFolderPath) >= totalSizeByte;
        }

        /// <summary>
        /// folderPath のドライブに残す空き容量[byte](システムドライブなら FreeMarginSystemDrive、そうでなければ FreeMarginDataDrive)
        /// </summary>
        public static double GetMargin(string folderPath)
        {
            // Both paths are reduced to their roots first, so a relative folder path is judged by
            // the drive of the current directory; the two roots are compared as plain strings.
            bool isSystemDrive = Path.GetPathRoot(Path.GetFullPath(folderPath)) == Path.GetPathRoot(FolderUtil.GetSystemRootFolder());
            return isSystemDrive ? FreeMarginSystemDrive : FreeMarginDataDrive;
        }

        private static int GetTimePointCount(ImagingProtocol protocol)
        {
            TimelapsSetting timelapse = protocol.TimelapsSetting;
            // A Fast timelapse uses FastIteration; every other selection type uses Iteration.
            return timelapse.TimelapseSelectType == ETimelapseSelectType.Fast ? timelapse.FastIteration : timelapse.Iteration;
        }

        private static int GetSlices(ImagingProtocol protocol, Channel ch)
        {
            // Each Z stack mode picks a subset of the protocol's slices through NumericSequence,
            // and only that subset's length is used.
            int slices = protocol.ZSetting.Slices;
            switch (ch.ZParameter.ZStackMode)
            {
                case EChannelZStackMode.Center1:
                    return NumericSequence.GetCenter1(slices).Length;
                case EChannelZStackMode.NSlices:
                    return NumericSequence.GetExpressedSequence(slices, ch.ZParameter.ZSliceNumber).Length;
                case EChannelZStackMode.CenterNSlices:
                    return NumericSequence.GetCenterNSequence(slices, ch.ZParameter.ZSliceNumber).Length;
                // Any other mode, including any mode not listed here, images every slice.
                default:
                    return slices;
            }
        }

        private static int GetImagesPerField(ImagingProtocol protocol, Channel ch)
        {
            SaveImageFileInfo info = protocol.ImageFileInfo;
            // Example: 5 slices with slices, MIP and SUM all saved gives 5 + 1 + 1 = 7; with only
            // MIP saved it gives 1, whatever the slice count.
            return (info.ExistsSlice ? GetSlices(protocol, ch) : 0) + (info.ExistsMIP ? 1 : 0) + (info.ExistsSUM ? 1 : 0);
        }
    }
}
