/*
 * Corrects camera frames for uneven illumination and sensor offset, using a per-pixel shading
 * ratio from a calibration TIFF and a dark-frame TIFF, and can also apply a per-channel affine
 * shift. UpdateFrame must run first. It loads and caches the shading image as a CorrectionModel,
 * the dark image and, when asked, the geometry parameter with its binning-specific affine matrix.
 * All of these are read from the calibration folder under file names built from the channel,
 * camera, lens, exposure and gain. GetFlatFieldCorrentionImage then subtracts the dark frame,
 * divides by the ratio, adds back the dark mean and writes into the source image's own buffer.
 * Cached images are reused while file path, binning and crop state match; ResetCache drops them,
 * and static helpers run the same correction on a throwaway instance to build mask and intensity
 * data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Xml;
using MathNet.Numerics.LinearAlgebra.Double;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessing;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using XmlAttribute = System.Xml.XmlAttribute;

namespace Welbetor.LS.ICM.Model.Models
{
    public class FlatFieldCorrection
    {
        #region "filed defintion"

        /// <summary>
        /// Folder against which every Create*FileInfo method resolves its file name.
        /// </summary>
        private DirectoryInfo workDir;
        /// <summary>
        /// Calibration folder from FolderUtil; UpdateFrame points workDir back here before each
        /// load.
        /// </summary>
        private DirectoryInfo defaultWorkDir = new DirectoryInfo(FolderUtil.GetCalibrationFolder());
        /// <summary>
        /// One convertor per instance, used by CalcFlatField only when the affine move is active.
        /// </summary>
        private Correction.ImageAffineConvertor affineConvertor = new Correction.ImageAffineConvertor();

        #endregion

        #region "Construct method"

        public FlatFieldCorrection()
        {
            // Goes through the setter, so the calibration folder is created when it is missing.
            WorkDirectory = defaultWorkDir;
        }

        #endregion

        #region "property"

        public DirectoryInfo WorkDirectory
        {
            get
            {
                return workDir;
            }
            set
            {
                // Creating the folder here means later FileInfo paths point into an existing
                // directory; UpdateFrame's direct field write skips this creation.
                workDir = value;
                if (!workDir.Exists) workDir.Create();
            }
        }

        public DirectoryInfo DefaultWorkDirectory
        {
            get
            {
                return defaultWorkDir;
            }
        }

        /// <summary>
        /// Records whether the cached dark or shading image was cropped to the ROI; it is part of
        /// the cache key, so flipping useCrop forces a reload.
        /// </summary>
        private bool isDarkImageCropped { get; set; }
        private bool isLightImageCropped { get; set; }

        public YCVImage DarkImage
        {
            get; private set;
        }

        /// <summary>
        /// Shading image wrapped with its per-pixel ratio; null after a missing-file error or
        /// ResetCache.
        /// </summary>
        public CorrectionModel LightImage
        {
            get; private set;
        }

        /// <summary>
        /// Text "No.&lt;number&gt; &lt;light source&gt; &lt;emission&gt;", used only in
        /// CalcFlatField's missing-parameter message.
        /// </summary>
        private string CurrentChannelInfo { get; set; }
        #endregion

        #region "static menbers"
        /// <summary>
        /// Flat-field correction applies only when the setting asks for it and the channel is one
        /// the flat-field calibration makes a shading file for.
        /// </summary>
        public static bool FlatFieldCorrctionCanExecute(Channel ch, FlatFieldCorrectSetting setting)
        {
            return setting.DoCorrection && FlatFieldCalibrationParameter.IsCalibrationExecutable(ch);
        }

        public static bool GeometricCorrctionCanExecute(Channel ch, FlatFieldCorrectSetting setting)
        {
            // Geometric correction also needs flat-field correction to be executable, so a channel
            // without a shading file gets neither.
            return FlatFieldCorrctionCanExecute(ch, setting) && setting.DoGeometricCorrection;
        }

        public static double GetDarkImageScale(Channel ch)
        {
            var scale = 1.0d;
            // For FixedCapture cameras the dark file is scaled down by the binning, e.g. binning 2
            // gives 0.5; other offset types load at scale 1.
            if (ch.CameraSetting.Camera.DarkOffsetType == DarkOffsetType.FixedCapture)
            {
                scale = 1d / ch.CameraSetting.Binning;
            }
            return scale;
        }
        #endregion

        #region "object menbers"

        public bool DoGeometricCorrection { get; private set; }

        public Correction.GeometryParameter GeometryParameter { get; private set; }

        public Correction.AffineParameter AffineParameter { get; private set; }
        /// <summary>
        /// Set only when geometric correction is requested; it is null when the affine parameter is
        /// missing or not marked for use.
        /// </summary>
        public List<double[,]> AffineMatrix { get; private set; }

        public Correction.ImageAffineConvertor.PixelInterpolationEnum PixelInterpolation { get; private set; }

        /// <summary>
        /// The shading image is loaded first and throws if its file is missing. The dark frame is
        /// loaded without throwing, so DarkImage can end up null, and GetFlatFieldCorrentionImage
        /// then refuses to run.
        /// </summary>
        public void UpdateFrame(Channel ch, ObjectiveLens lens, bool doGeometricCorrection, PixelInterpolationType pixelInterpolation, bool useCrop = false)
        {
            // Writes the field directly, so file names resolve in the calibration folder whatever
            // WorkDirectory was set to earlier; the folder is not created here.
            workDir = DefaultWorkDirectory;
            LightImage = UpdateLightImage(ch, lens, useCrop);
            UpdateDarkFrame(ch, useCrop);

            UpdateChannelInfo(ch);

            DoGeometricCorrection = doGeometricCorrection;
            if (doGeometricCorrection)
            {
                #region "chromatic-aberration parameter"
                // Read from disk once and then reused until ResetCache clears it.
                GeometryParameter = LoadGeometryParameter();

                AffineParameter = GeometryParameter.GetAffineParameter(1, GetLensName(lens), GetEmissionName(ch));
                // The matrix depends on binning, so it is rebuilt on each call from the current
                // channel's binning.
                AffineMatrix = AffineParameter != null && AffineParameter.Use ? AffineParameter.GetBinningMatrix(ch.CameraSetting.Binning) : null;
                #endregion
            }
            // Any interpolation type other than NearestNeighbor maps to Q1.
            PixelInterpolation = pixelInterpolation == PixelInterpolationType.NearestNeighbor ? Correction.ImageAffineConvertor.PixelInterpolationEnum.Q0 : Correction.ImageAffineConvertor.PixelInterpolationEnum.Q1;
        }


        public void UpdateDarkFrame(Channel ch, bool useCrop)
        {
            // Passing false means a missing dark file leaves DarkImage null instead of raising an
            // error.
            this.UpdateDarkImage(ch, false, useCrop);
        }

        private void UpdateChannelInfo(Channel ch)
        {
            var strb = new StringBuilder();
            strb.Append("No." + ch.Number);
            strb.Append(" ");
            strb.Append(ch.LightSource.Name);
            strb.Append(" ");
            strb.Append(ch.Emission.Name);
            CurrentChannelInfo = strb.ToString();
        }




        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:レビュー SQL クエリのセキュリティ脆弱性", Justification = "<保留中>")]
        public CorrectionModel UpdateLightImage(Channel ch, ObjectiveLens lens, bool useCrop = false)
        {
            var fileInfo = CreateLightImageFileInfo(ch, lens);
            // The cached image is reused only when it came from the same file, at the same binning
            // and with the same crop choice.
            var samelineInfo = (LightImage != null) && LightImage.Data.Description.FileNameFullPath == fileInfo.FullName
                   && LightImage.Data.Description.BinningNumber == ch.CameraSetting.Binning
                   && isLightImageCropped == useCrop;
            var desc = new ImageDescription();
            var sth = new StitchHelper { Stitcher = new Stitcher() };
            // Merge fills desc from the channel; its ROI flag and size then decide whether the
            // image is cropped and what size the cached copy must have.
            sth.Merge(desc, ch);

            var doCrop = desc.IsRoiEnabled && useCrop;
            if (doCrop)
            {
                // When cropping, the cached image must already have the ROI size, because the ROI
                // can change while the file name stays the same.
                samelineInfo = samelineInfo && LightImage != null && LightImage.Data.Width == desc.RoiRectWidth && LightImage.Data.Height == desc.RoiRectHeight;
            }

            if (samelineInfo)
                return LightImage;
            else if (fileInfo.Exists == false)
            {
                // Cleared so a later correction cannot run on a stale shading image.
                LightImage = null;
                // The message names this method and the missing path; the alarm's MsgArgs carry
                // the path as well.
                var ex = new System.IO.FileNotFoundException(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + fileInfo.FullName + " does not exist");
                var e = new RiseErrorException(AlarmDefines.TARGET_OBSERVING_FF_SC_FILE_NOT_FOUND, "", ex) { MsgArgs = new[] { fileInfo.FullName } };
                throw e;
            }
            else
            {
                YCVImage img = null;
                if (doCrop)
                {
                    // Loaded at 1/binning scale, then cut to the ROI by CreateStitchedImage.
                    img = LoadFromTiffFileScaled(fileInfo, ch);
                    img = sth.CreateStitchedImage(img, ch);
                    isLightImageCropped = true;
                }
                else
                {
                    img = LoadFromTiffFileScaled(fileInfo, ch);
                    isLightImageCropped = false;
                }
                // Wrapping computes the ratio for every pixel, which is the costly work the cache
                // check above avoids.
                return LightImage = new CorrectionModel(img);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:レビュー SQL クエリのセキュリティ脆弱性", Justification = "<保留中>")]
        public YCVImage UpdateDarkImage(Channel ch, bool isThrowingFileNotFoundException = true, bool useCrop = false)
        {
            // File name and expected binning come from the dark-acquisition copy of the channel,
            // because its exposure and gain differ from ch.
            var chameraSetting = CreateDarkFrameChannel(ch);

            var fileInfo = CreateDarkImageFileInfo(chameraSetting);

            // Same reuse rule as the shading image: same file, binning and crop choice, plus the
            // ROI size when cropping.
            var samelineInfo = (DarkImage != null) && DarkImage.Description.FileNameFullPath == fileInfo.FullName
                   && DarkImage.Description.BinningNumber == chameraSetting.CameraSetting.Binning && isDarkImageCropped == useCrop;
            var desc = new ImageDescription();
            var sth = new StitchHelper { Stitcher = new Stitcher() };
            sth.Merge(desc, chameraSetting);

            var doCrop = desc.IsRoiEnabled && useCrop;
            if (doCrop)
            {
                samelineInfo = samelineInfo && DarkImage != null && DarkImage.Width == desc.RoiRectWidth && DarkImage.Height == desc.RoiRectHeight;
            }

            if (!samelineInfo)
            {
                DarkImage = LoadDarkImage(chameraSetting, fileInfo, doCrop, sth, isThrowingFileNotFoundException);
            }

            return DarkImage;
        }

        /// <summary>
        /// ダーク画像のチャンネル: ch の複製で、露光時間とゲインをカメラのダーク取得用にしたもの。
        /// このチャンネルの CreateDarkImageFileInfo がダーク画像のファイル(撮る先、読む元)になる。
        /// </summary>
        public Channel CreateDarkFrameChannel(Channel ch)
        {
            // Cloned so that changing exposure and gain does not alter the caller's channel.
            var chameraSetting = (Channel)ch.Clone();
            chameraSetting.LightSource.Exposure = chameraSetting.CameraSetting.Camera.IProperty.ExposureTimeForDarkFrameAcquisition_ms;
            // Only CMOS gain is adjusted; other gain types keep the channel's value.
            if (chameraSetting.CameraSetting.Gain.Type == ECameraGainType.CMOS)
                //Gain値に基づいて、機種ごとのDark取得用Gain値に変更する
                chameraSetting.CameraSetting.Gain.Value = GetHalfAdjustedGain(chameraSetting);
            return chameraSetting;
        }

        private YCVImage LoadDarkImage(Channel srcCh, FileInfo fileInfo, bool doCropOK, StitchHelper sth, bool isThrowingFileNotFoundException)
        {
            // DarkImage is cleared before throwing or returning null, so no earlier dark frame
            // stays in use.
            if (!fileInfo.Exists)
            {
                DarkImage = null;
                if (isThrowingFileNotFoundException)
                {
                    var ex = new System.IO.FileNotFoundException(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + fileInfo.FullName + " does not exist");
                    var e = new RiseErrorException(AlarmDefines.TARGET_OBSERVING_FF_DC_FILE_NOT_FOUND, "", ex) { MsgArgs = new[] { fileInfo.FullName } };
                    throw e;
                }
                else
                {
                    return null;
                }
            }

            // The size check in the loader still expects sensor pixels divided by binning squared,
            // so at scale 1 the file itself must already hold the binned pixel count.
            var scale = FlatFieldCorrection.GetDarkImageScale(srcCh);
            var img = LoadFromTiffFileScaled(fileInfo, srcCh, scale);
            if (doCropOK)
            {
                img = sth.CreateStitchedImage(img, srcCh);
            }

            // Stored for the next cache check in UpdateDarkImage.
            isDarkImageCropped = doCropOK;
            return img;
        }

        private YCVImage LoadFromTiffFileScaled(FileInfo fInfo, Channel ch)
        {

            // On a format error the retry goes back through this overload, which recomputes
            // 1/binning; the scale argument is ignored.
            Func<FileInfo, Channel, double, YCVImage> funcAtError = (fileInfo, channel, scale) => LoadFromTiffFileScaled(fileInfo, channel);
            var binning = ch.CameraSetting.Binning;
            // E.g. binning 4 loads the file at scale 0.25.
            return LoadFromTiffFileScaled(fInfo, ch, 1 / (double)binning, funcAtError);
        }
        private YCVImage LoadFromTiffFileScaled(FileInfo fInfo, Channel ch, double scale)
        {
            // The retry reuses the same scale through the three-argument overload.
            return LoadFromTiffFileScaled(fInfo, ch, scale, LoadFromTiffFileScaled);
        }
        private YCVImage LoadFromTiffFileScaled(FileInfo fInfo, Channel ch, double scale, Func<FileInfo, Channel, double, YCVImage> reloadFuncAtError)
        {
            // Rewrites the file through the standard TIFF loader and ImageDatabase.SaveTiffImage,
            // using the compression option the loader reported, then loads it again through the
            // caller's reload function.
            Func<YCVImage> funcRetry = () =>
            {
                TiffCompressOption tiffCompExt;
                var img = YCVImageLoader.LoadFromStandardTiffFile(fInfo, out tiffCompExt);
                img.Description.Channel = ch;
                ImageDatabase.SaveTiffImage(img, tiffCompExt);
                GC.Collect();
                return reloadFuncAtError(fInfo, ch, scale);
            };

            YCVImage image = null;

            try
            {
                var loader = new YCVImageLoader();
                image = loader.LoadFromTiffFileScaled(fInfo.FullName, scale);
                var bin = ch.CameraSetting.Binning;
                var cam = ch.CameraSetting.Camera;
                // E.g. a 2048 x 2048 sensor at binning 2 must give 2048*2048/4 = 1048576 values;
                // any other length throws, and the catch blocks below do not handle this
                // exception.
                if (image.data.Length != cam.DeviceEffectiveHorizontalPixels_pixel * cam.DeviceEffectiveVerticalPixels_pixel / Math.Pow(bin, 2))
                {
                    throw new ArgumentOutOfRangeException(GetType() + Environment.NewLine + fInfo.FullName + Environment.NewLine +
                        "Loaded image size is miss match for the pixel size of the camera." + Environment.NewLine +
                        "Please assign a correct image.");
                }

                // Stamped so the cache checks in UpdateLightImage and UpdateDarkImage can compare
                // path and binning later.
                image.Description.FileNameRelativePath = fInfo.Name;
                image.Description.FileNameFullPath = fInfo.FullName;
                image.Description.BinningNumber = bin;
                return image;
            }
            catch (XmlException)
            {//For the Tiff file that remains TIff compression extension on the disk while the application runs
                return funcRetry();
            }
            catch (FileFormatException)
            {
                return funcRetry();
            }
        }

        /// <summary>
        /// BIAS補正画像の取得に指定するGain値を返す。Gain値を10の位で丸めた値が搭載カメラのサポート値にあればその値を、なければ先頭の値を返す。
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        private int GetHalfAdjustedGain(Channel ch)
        {
            var supportedValues = ch.CameraSetting.Camera.IProperty.GainForDarkFrameAcquisition_percent;
            // E.g. gain 37 rounds to 40; when 40 is not in the list, supportedValues[0] is
            // returned.
            int retVal = (int)ToHalfAdjust((ch.CameraSetting.Gain as GainValueParameter).Value, -1);
            var index = Array.IndexOf(supportedValues, retVal);
            if (index < 0)
            {
                index = 0;
            }
            return supportedValues[index];
        }

        private static double ToHalfAdjust(double dValue, int iDigits)
        {
            // Rounds half away from zero at 10^-iDigits. With iDigits -1 the coefficient is 0.1,
            // so 45 gives floor(4.5+0.5)=5 and then 50, while -37 gives ceiling(-3.7-0.5)=-4 and
            // then -40.
            double dCoef = System.Math.Pow(10, iDigits);

            return dValue > 0 ? System.Math.Floor(dValue * dCoef + 0.5) / dCoef :
                                System.Math.Ceiling(dValue * dCoef - 0.5) / dCoef;

        }
        #endregion

        #region "utility functions"
        public FileInfo CreateMipImageFileInfo(Channel ch, ObjectiveLens lens)
        {
            // Same pattern as the shading file name, with a MIP_ prefix.
            string fname = "MIP_" + GetLightSourceName(ch) + " " + GetCameraNameWithoutSerialNum(ch.CameraSetting.Key) + "_" + GetLensName(lens) + ".tif";
            return new FileInfo(Path.Combine(workDir.FullName, ValidFileName(fname)));
        }
        public FileInfo CreateLightImageFileInfo(Channel ch, ObjectiveLens lens)
        {
            // E.g. light source L, key fields X and Y and lens Z give "SC_L X_Z.tif"; the camera
            // part is only the first token of the camera name.
            string fname = "SC_" + GetLightSourceName(ch) + " " + GetCameraNameWithoutSerialNum(ch.CameraSetting.Key) + "_" + GetLensName(lens) + ".tif";
            return new FileInfo(Path.Combine(workDir.FullName, ValidFileName(fname)));
        }

        public FileInfo CreateDarkImageFileInfo(Channel ch)
        {
            string gaintxt = "";
            if (ch.CameraSetting.Camera.DarkOffsetType == DarkOffsetType.CYCLED404)
            {
                //CYCLED404 mode create multiple data depend on the Binning number.
                gaintxt = "_Bin" + ch.CameraSetting.Binning.ToString();
            }
            // Exposure and gain come from the dark-acquisition channel, so each dark setting has
            // its own file.
            string fname = "DC_" + GetCameraName(ch.CameraSetting.Key) + gaintxt + "_Exp " + ch.LightSource.Exposure.ToString() + "ms_Gain " + ch.CameraSetting.Gain.ToString() + ".tif";
            return new FileInfo(Path.Combine(workDir.FullName, ValidFileName(fname)));
        }

        public FileInfo CreateGeometryParameterFileInfo()
        {
            // Fixed name from GeometryParameter, not passed through ValidFileName.
            string fname = Correction.GeometryParameter.File_Name;
            return new FileInfo(Path.Combine(workDir.FullName, fname));
        }

        private static string GetLensName(ObjectiveLens lens)
        {
            return lens.ProductInformation.Name;
        }
        private static string GetLightSourceName(Channel ch)
        {
            return ch.LightSource.Name;
        }
        private static string GetEmissionName(Channel ch)
        {
            return ch.Emission.Name;
        }

        private static int GetCameraPortNum(string key)
        {
            string[] tlist = key.Split(',');
            if (tlist.Length != 0)
            {
                string serial = tlist[0];
                string portNum = "";
                if (serial.Length == 5)
                {
                    portNum = serial.Substring(4, 1);
                }
                int n;
                int.TryParse(portNum, out n);
                return n;
            }
            return 0;
        }

        private static string GetCameraName(string key)
        {
            // Joins fields 2 and 3 of the comma-separated key with a space; a key with fewer than
            // four fields gives an empty name.
            string[] tlist = key.Split(',');
            if (tlist.Length > 3)
            {
                return ValidFileName(tlist[2]) + " " + ValidFileName(tlist[3]);
            }
            return "";
        }

        private static string GetCameraNameWithoutSerialNum(string key)
        {
            // Keeps the first space-separated token, e.g. "X Y" gives "X"; a name without a space
            // splits into one element and yields an empty string.
            string[] names = GetCameraName(key).Split(' ');
            if (names.Length > 1)
            {
                return names[0];
            }
            return "";
        }

        public static string ValidFileName(string s)
        {
            string retval = s;
            // Every invalid file-name character, path separators included, becomes a space, so a
            // name cannot add subfolders.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                retval = retval.Replace(c, ' ');
            }
            return retval;
        }

        #endregion

        #region "correct image"
        public YCVImage GetFlatFieldCorrentionImage(YCVImage rowData)
        {
            // CalcFlatField writes into the source buffer and returns the same object, so the
            // caller's image is changed in place.
            YCVImage modifiedImage = rowData;
            // Both images are needed, plus the geometry parameter when geometric correction is on;
            // otherwise an alarm is raised before throwing.
            if (LightImage != null && DarkImage != null
                && (!DoGeometricCorrection || (DoGeometricCorrection && GeometryParameter != null)))
            {
                modifiedImage = CalcFlatField(rowData);
                modifiedImage.Description.IsFlatFieldCorrectedImage = true;
                modifiedImage.Description.IsGeometricCorrectedImage = DoGeometricCorrection;
            }
            else
            {
                Provider.Current.RaiseAlarm(AlarmDefines.CAMERA_INTERNAL_ERROR);
                throw new ArgumentOutOfRangeException(GetType().Name + " can not calculate flat-field.");
            }
            return modifiedImage;
        }

        public class CorrectionModel
        {
            private YCVImage data;
            /// <summary>
            /// One entry per pixel, each pixel value divided by the image's mean pixel value;
            /// CalcFlatField divides by it.
            /// </summary>
            public double[] Ratio;
            public CorrectionModel(YCVImage srcImg)
            {
                Data = srcImg;
            }
            public YCVImage Data
            {
                get
                {
                    return data;
                }
                set
                {
                    data = value;
                    unsafe
                    {
                        ushort ushortMax = 65535;
                        ushort ushortMin = 0;

                        // The divisor taken from CalcMinMaxAsParallel cancels out, because each
                        // pixel is divided by it and then by the mean of the divided values. So
                        // Ratio[i] = data[i] / mean(data); e.g. pixels 100, 200 and 300 give 0.5,
                        // 1 and 1.5.
                        ImageHistogramMaker.CalcMinMaxAsParallel(data.data, ref ushortMax, ref ushortMin);
                        var dmax = (double)ushortMin;
                        var length = data.data.Length;

                        //Normalized images
                        var cache = System.Runtime.InteropServices.Marshal.AllocHGlobal(length * sizeof(double));
                        var normalizedDataPointer = (double*)cache.ToPointer();

                        // Each partition adds one partial sum, so threads never write a shared
                        // total.
                        var sums = new ConcurrentBag<double>();
                        Parallel.ForEach(PartitionerUtil.CreateImagePartitioner(length), range =>
                        {
                            var sum = 0d;
                            for (int i = range.Item1; i < range.Item2; i++)
                            {
                                var nv = data.data[i] / dmax;
                                normalizedDataPointer[i] = nv;
                                sum += nv;
                            }
                            sums.Add(sum);
                        });
                        var average = sums.Sum() / length;

                        Ratio = new double[length];
                        Parallel.ForEach(PartitionerUtil.CreateImagePartitioner(length), range =>
                        {
                            for (int i = range.Item1; i < range.Item2; i++)
                            {
                                Ratio[i] = normalizedDataPointer[i] / average;
                            }

                        });
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(cache);
                    }
                }
            }
        }

        private unsafe YCVImage CalcFlatField(YCVImage srcImg)
        {
            // Checked before pinning, so nothing is allocated when it throws.
            if (DoGeometricCorrection && AffineParameter == null)
            {
                var strb = new StringBuilder();
                strb.AppendLine("This channel name is \"" + CurrentChannelInfo + "\"");
                strb.AppendLine("Chromatic-aberration parameter of this channel doesn't exists.");
                strb.AppendLine("If this channel must be used imaging, please uncheck the chromatic-aberration function in the image-collection menu.");
                throw new NullReferenceException(strb.ToString());
            }

            // Pinned so the raw pointer stays valid through the parallel loop and the affine copy.
            var gch = System.Runtime.InteropServices.GCHandle.Alloc(srcImg.Data, System.Runtime.InteropServices.GCHandleType.Pinned);
            IntPtr srcImgDataPtr = gch.AddrOfPinnedObject();
            bool hasGeometryMove = DoGeometricCorrection && AffineParameter.Use;
            //If flatfiled correction image has not moved, be written to the source image 
            IntPtr cache = hasGeometryMove ? System.Runtime.InteropServices.Marshal.AllocHGlobal(srcImg.data.Length * sizeof(ushort)) : srcImgDataPtr;
            var cachePointer = (ushort*)cache.ToPointer();

            // The dark mean is added back after the division, so output keeps the dark level
            // instead of starting at zero.
            double darkCharge_Mean = DarkImage.Mean;
            var ushortMax = ushort.MaxValue;
            var ushortMin = ushort.MinValue;
            // Partitions of 512*512 = 262144 pixels.
            Parallel.ForEach(Partitioner.Create(0, srcImg.data.Length, (int)Math.Pow(512, 2)), range =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // E.g. source 1200, dark 200 and ratio 0.8 give 1250, and a dark mean of 200
                    // makes 1450. A negative difference clamps to 0, leaving only the dark mean.
                    // Dark and ratio arrays are indexed like the source, so they must be at least
                    // as long.
                    var val = (double)(srcImg.data[i] - DarkImage.data[i]) / LightImage.Ratio[i];
                    if (val < ushortMin)
                    {
                        val = ushortMin;
                    }
                    else if (val > ushortMax)
                    {
                        val = ushortMax;
                    }

                    var sum = val + darkCharge_Mean;
                    if (sum > ushortMax)
                    {
                        sum = ushortMax;
                    }
                    // The cast drops the fraction, e.g. 1450.9 becomes 1450.
                    cachePointer[i] = (ushort)sum;
                }
            });

            if (hasGeometryMove)
            {
                ushort* srcImgDataPtr2 = (ushort*)(void*)srcImgDataPtr;
                // Image Moveing(AffineConvertor) & Cash Write 
                affineConvertor.Convert(cachePointer, srcImg.Width, srcImg.Height, AffineMatrix, 0, srcImgDataPtr2, PixelInterpolation);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(cache);
            }
            // Released only after the convertor has finished writing through the pointer.
            gch.Free();
            return srcImg;
        }
        #endregion

        #region "file utility functions"
        public static void CopyTo(DirectoryInfo srcDir, DirectoryInfo dstDir, string pattern)
        {
            // Copies only top-level files that match the pattern, overwriting files of the same
            // name in dstDir.
            foreach (var f in srcDir.GetFiles(pattern))
            {
                f.CopyTo(Path.Combine(dstDir.FullName, f.Name), true);
            }
        }
        #endregion

        /// <summary>
        /// use for generate medium data. 
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public double[,] ConvertToDoubleImgData(YCVImage img)
        {
            // Indexed [x, y] and flipped vertically: row y reads data line Height-1-y, e.g. with
            // Height 4, y = 0 reads the last line.
            var result = new double[img.Width, img.Height];
            for (int y = 0; y < img.Height; y++)
            {
                var dataLine = img.Width * (img.Height - 1 - y);
                for (int x = 0; x < img.Width; x++)
                {
                    result[x, y] = img.data[dataLine + x];
                }
            }
            return result;
        }

        /// <summary>
        /// use for generate medium data. 
        /// </summary>
        /// <param name="threshold"> This value must be imgData(offset value has already exclude)</param>
        /// <param name="img"></param>
        public static void GetAverageIntensity(double threshold, double[,] img, ref double averageHigher, ref double averageLower)
        {
            //y * x
            int width = img.GetLength(1);
            // Dimension 0 is treated as rows (y) and dimension 1 as columns (x).
            int height = img.GetLength(0);
            double avgHigher = 0;
            double avgLower = 0;
            int countHigher = 0;
            int countLower = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var val = img[y, x];
                    // Values equal to the threshold count as lower.
                    if (threshold < val)
                    {
                        avgHigher += val;
                        countHigher++;
                    }
                    else
                    {
                        avgLower += val;
                        countLower++;
                    }
                }
            }
            // An empty group averages to 0 instead of dividing by zero.
            averageHigher = (countHigher > 0 ? avgHigher / countHigher : 0);
            averageLower = (countLower > 0 ? avgLower / countLower : 0);
        }

        /// <summary>
        /// use for generate medium data. 
        /// </summary>
        public static YCVImage MaskByHighCutOffThreshold(string srcPath, string binalizedImagePath, string correctionImagePath, string darkImagePath, ushort filterVal, int ignoreThreshold, double sigmaLevel, ushort darkMean)
        {
            // The source image is the base of the mask; only pixels above the cut-off are replaced
            // with filterVal.
            var maskData = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(srcPath));
            var corrImg = GetFlatFieldCorrectedImage(srcPath, correctionImagePath, darkImagePath);
            //Sets a threshold value for the mask image
            var rs = Array.ConvertAll(GetFlatFieldCorrectedImage(binalizedImagePath, correctionImagePath).data, val =>
            {
                if (val > ignoreThreshold)
                {
                    return Convert.ToDouble(val + darkMean);
                }
                return (double?)null;
            });
            var SD = MathNet.Numerics.Statistics.Statistics.StandardDeviation(rs);
            // E.g. mean 1000, SD 50 and sigmaLevel 3 give 1150; Convert.ToInt32 rounds to the
            // nearest integer, with halves going to even.
            var mask_hcovals = Convert.ToInt32((MathNet.Numerics.Statistics.Statistics.Mean(rs) + SD * sigmaLevel));

            for (int i = 0; i < corrImg.data.Length; i++)
            {
                // Only values strictly above the cut-off are masked.
                if (mask_hcovals < corrImg.data[i])
                {
                    maskData.data[i] = filterVal;
                }
            }
            return maskData;
        }

        private static YCVImage GetFlatFieldCorrectedImage(string srcImagePath, string correctionDataPath, string darkImagePath = null)
        {
            var srcImg = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(srcImagePath));
            var corrImg = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(correctionDataPath));
            YCVImage dark = null;
            if (darkImagePath == null)
            {
                // Without a dark path, a new image of the correction image's size is used as the
                // dark frame.
                dark = new YCVImage(corrImg.Width, corrImg.Height);
            }
            else
            {
                dark = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(darkImagePath));
            }
            // The constructor of this throwaway instance also ensures the calibration folder
            // exists; DoGeometricCorrection stays false, so no affine step runs.
            var model = new FlatFieldCorrection() { LightImage = new CorrectionModel(corrImg), DarkImage = dark };
            return model.CalcFlatField(srcImg);
        }

        private Correction.GeometryParameter LoadGeometryParameter()
        {
            // Cached value is returned, so the file is read once until ResetCache clears it.
            if (GeometryParameter != null)
            {
                return GeometryParameter;
            }

            var path = CreateGeometryParameterFileInfo().FullName;
            if (!File.Exists(path))
            {
                var ex = new System.IO.FileNotFoundException(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + path + " does not exist");
                // A missing file raises the same alarm code as a missing shading file, with the
                // path in MsgArgs.
                RiseErrorException e = new RiseErrorException(AlarmDefines.TARGET_OBSERVING_FF_SC_FILE_NOT_FOUND, "", ex) { MsgArgs = new[] { path } };
                throw e;
            }

            try
            {
                return new Correction.GeometryParameter(path);
            }
            catch
            {
                // Any failure while parsing becomes a CAMERA_INTERNAL_ERROR alarm that carries the
                // path.
                var ex = new System.Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + path + " load error.");
                RiseErrorException e = new RiseErrorException(AlarmDefines.CAMERA_INTERNAL_ERROR, "", ex) { MsgArgs = new[] { path } };
                throw e;
            }
        }

        public void ResetCache()
        {
            // Forces the next UpdateFrame to reload everything from disk; AffineParameter and
            // AffineMatrix keep their values until then.
            DarkImage = null;
            LightImage = null;
            GeometryParameter = null;
        }
    }
}
