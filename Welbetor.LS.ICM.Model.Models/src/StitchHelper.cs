/*
 * Prepares images for stitching and holds related static helpers. `Merge` compares the camera's
 * device-effective pixel counts with its effective pixel counts. When they differ, it writes a
 * centred ROI, scaled by binning, into an `ImageDescription`. `CreateStitchedImage` runs `Merge`
 * on the source, hands the image to the `Stitcher` that must already be assigned, then clears the
 * ROI on the result's description. Static helpers check whether a right angle is an odd multiple
 * of 90, map rotate/flip names to angles, and copy stitch NA values into the shared
 * `CameraAperture` settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessing;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public class StitchHelper
    {
        /// <summary>
        /// Gets the stitcher.
        /// </summary>
        public Stitcher Stitcher { get; set; }

        /// <summary>
        /// Stitch the image.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public YCVImage Stitch(YCVImage source)
        {
            // Delegates directly to `Stitcher`; this throws `NullReferenceException` if the
            // property was never assigned.
            return this.Stitcher.Stitch(source);
        }

        /// <summary>
        /// Merge stitch parameter to image description object.
        /// </summary>
        /// <param name="descri"></param>
        public void Merge(ImageDescription descri, Channel ac)
        {
            // Pulls the four pixel counts from the channel's camera and passes them to the static
            // overload, which holds the ROI arithmetic.
            var cameraAccessor = ac.CameraSetting.Camera;
            Merge(descri,
                  ac,
                  cameraAccessor.DeviceEffectiveHorizontalPixels_pixel,
                  cameraAccessor.DeviceEffectiveVerticalPixels_pixel,
                  cameraAccessor.EffectiveHorizontalPixels_pixel,
                  cameraAccessor.EffectiveVerticalPixels_pixel
                  );
        }

        /// <summary>
        /// Merge stitch parameter to image description object.
        /// </summary>
        /// <param name="descri"></param>
        public static void Merge(ImageDescription descri, Channel ac, int deviceEffectiveHorizontalPixels_pixel, int deviceEffectiveVerticalPixels_pixel, int effectiveHorizontalPixels_pixel, int effectiveVerticalPixels_pixel)
        {
            // Positive when the device area is larger than the effective area; the surplus is
            // split evenly to centre the ROI.
            int widthDiff = deviceEffectiveHorizontalPixels_pixel - effectiveHorizontalPixels_pixel;
            int heightDiff = deviceEffectiveVerticalPixels_pixel - effectiveVerticalPixels_pixel;
            // Equal sizes mean there is nothing to crop, so the ROI is switched off and all four
            // rectangle fields are reset to 0.
            if (widthDiff == 0 && heightDiff == 0)
            {
                descri.IsRoiEnabled = false;
                descri.RoiRectX = 0;
                descri.RoiRectY = 0;
                descri.RoiRectHeight = 0;
                descri.RoiRectWidth = 0;
                
                return;
            }

            // Gets the binning strength.
            int binning = ac.CameraSetting.Binning;

            // Calculate the margine pixels in left and top.
            int marginPixX = widthDiff / binning / 2;
            // Integer division at each step: device 2048 by 1536, effective 1920 by 1440, binning
            // 2 gives width diff 128 and height diff 96. That yields margins 128/2/2=32 and
            // 96/2/2=24. Binning must not be 0.
            int marginPixY = heightDiff / binning / 2;

            // Calculate the effective image size.
            int effectiveWidth = effectiveHorizontalPixels_pixel / binning;
            // Continuing the example, the ROI size becomes 1920/2=960 by 1440/2=720, in binned
            // pixels like the margins.
            int effectiveHeight = effectiveVerticalPixels_pixel / binning;

            // Set the ROI rectangle.
            int roiRectX = 0;
            int roiRectY = 0;
            int roiRectWidth = 0;
            int roiRectHeight = 0;
            roiRectX = marginPixX;
            roiRectY = marginPixY;
            roiRectWidth = effectiveWidth;
            roiRectHeight = effectiveHeight;

            // The ROI is enabled only on this path; it becomes (32, 24, 960, 720) for the example
            // above.
            descri.IsRoiEnabled = true;
            descri.RoiRectX = roiRectX;
            descri.RoiRectY = roiRectY;
            descri.RoiRectWidth = roiRectWidth;
            descri.RoiRectHeight = roiRectHeight;
        }

        public YCVImage CreateStitchedImage(YCVImage originalImage, Channel ch)
        {
            // The ROI goes onto the source image's description before stitching. That description
            // keeps the ROI after this method returns; only the result's description is cleared.
            this.Merge(originalImage.Description, ch);
            var afterImage = this.Stitcher.Stitch(originalImage);
            // Clearing the result's ROI keeps an ROI for the pre-stitch frame from being applied
            // again to the stitched output.
            CancelStitchParameter(afterImage.Description);
            return afterImage;
        }

        /// <summary>
        /// Uses the same reset values as the no-crop case in `Merge`.
        /// </summary>
        public static void CancelStitchParameter(ImageDescription description)
        {
            description.IsRoiEnabled = false;
            description.RoiRectX = 0;
            description.RoiRectY = 0;
            description.RoiRectWidth = 0;
            description.RoiRectHeight = 0;
        }

        public static bool IsOdd(int angle)
        {
            // Accepts only 0, 90, 180, 270 and 360; any other value throws
            // `ArgumentOutOfRangeException`.
            switch (angle)
            {
                case 0:
                case 90:
                case 180:
                case 270:
                // True only for 90 and 270: 270/90=3 and 3%2=1, while 180/90=2 gives 0 and so
                // false.
                case 360: return (angle / 90 % 2 == 1) ? true : false;
                default: throw new ArgumentOutOfRangeException();
            }
        }


        [System.Xml.Serialization.XmlIgnore]
        private static System.Collections.Generic.Dictionary<string, int> rotateFlipTypeDic;

        [System.Xml.Serialization.XmlIgnore]
        public static System.Collections.Generic.Dictionary<string, int> RotateFlipTypeDic
        {
            get
            {
                // Built once on first access and then cached in the static field for all later
                // reads.
                if (rotateFlipTypeDic == null)
                {
                    rotateFlipTypeDic = new System.Collections.Generic.Dictionary<string, int>();
                    // `Distinct` compares items with `FripAngleSet.Equals`, which looks only at
                    // the name, and keeps the first occurrence. The dictionary therefore holds
                    // eight names, four mapped to 0 and four to 90. The 180 and 270 rows never
                    // reach it, and `Add` never sees a duplicate key.
                    foreach (var f in faquery.Select(f => f).Distinct())
                    {
                        rotateFlipTypeDic.Add(f.RotateFlipType, f.Angle);
                    }
                }
                return rotateFlipTypeDic;
            }
        }
        /// <summary>
        /// Returns a new list on every read; each rotate/flip name appears twice, once in the 0 or
        /// 90 group and once in the 180 or 270 group.
        /// </summary>
        static List<FripAngleSet> faquery
        {
            get
            {
                return new List<FripAngleSet>
                {
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.RotateNoneFlipNone.ToString(), Angle = 0 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.RotateNoneFlipX.ToString(), Angle = 0 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate180FlipX.ToString(), Angle = 0 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate180FlipNone.ToString(), Angle = 0 },

                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate90FlipNone.ToString(), Angle = 90 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate90FlipX.ToString(), Angle = 90 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate270FlipX.ToString(), Angle = 90 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate270FlipNone.ToString(), Angle = 90 },

                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate180FlipNone.ToString(), Angle = 180 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate180FlipX.ToString(), Angle = 180 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.RotateNoneFlipX.ToString(), Angle = 180 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.RotateNoneFlipNone.ToString(), Angle = 180 },

                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate270FlipNone.ToString(), Angle = 270 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate270FlipX.ToString(), Angle = 270 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate90FlipX.ToString(), Angle = 270 },
                    new FripAngleSet() {RotateFlipType = System.Drawing.RotateFlipType.Rotate90FlipNone.ToString(), Angle = 270 },
                };
            }
        }

        /// <summary>
        /// Sets static `CameraAperture` values shared by the image library, so the change affects
        /// every later user, not just this parameter object.
        /// </summary>
        public static void SetCameraAperature(StitchParameter param)
        {
            if (param.IsStitchEnabled)
            {
                // The NA values are divided by 100: `NaX` 95 gives `HolizontalNA` 0.95.
                ImageLib.ICaptureDevice.CameraAperture.HolizontalNA = (decimal)param.NaX / 100m;
                ImageLib.ICaptureDevice.CameraAperture.VerticalNA = (decimal)param.NaY / 100m;
            }
            else
            {
                // With stitching off, both apertures are reset to 1.0 regardless of `NaX` and
                // `NaY`.
                ImageLib.ICaptureDevice.CameraAperture.HolizontalNA = 1.0m;
                ImageLib.ICaptureDevice.CameraAperture.VerticalNA = 1.0m;
            }
        }
    }

    /// <summary>
    /// Pairs a rotate/flip name with an angle for building `RotateFlipTypeDic`.
    /// </summary>
    class FripAngleSet
    {
        public string RotateFlipType { get; set; }
        public int Angle { get; set; }

        /// <summary>
        /// Equality rests on `RotateFlipType` alone, so two entries with the same name but
        /// different angles are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var c = obj as FripAngleSet;
            return this.RotateFlipType == c.RotateFlipType;
        }

        public override int GetHashCode()
        {
            // `ToString` is not overridden here, so every instance yields the same hash, and
            // equality falls entirely to `Equals`.
            return this.ToString().GetHashCode();
        }
    }
}
