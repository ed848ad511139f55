/*
 * Exposes a camera's sensor specification and user properties, read from a CameraParameter,
 * through the ICameraAccessor members. The constructor builds one CameraProperty from the
 * parameter and the supplied function and property interfaces, then gives that same instance to a
 * new CameraFunction. Pixel counts and cell sizes come from the parameter's Spec section, and the
 * flags and dark settings come from its Property section.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera
{
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

    /// <summary>Class for camera management</summary>
    public class Camera : ICameraAccessor
    {
        /// <summary>cameraParameter</summary>
        private CameraParameter camParam;

        /// <summary>cameraの連続撮影に関するインターフェース</summary>
        public ICameraSequenceProvider ISequenceProvider { get; private set; } = new CameraSequencePrivider();

        /// <summary>Constructor</summary>
        /// <param name="param">classCamera</param>
        /// <param name="iF">IFunction</param>
        /// <param name="iP">IProperty</param>
        public Camera(CameraParameter param, IFunction iF, IProperty iP)
        {
            // Every getter below reads through this stored parameter on each call rather than
            // copying values at construction.
            this.camParam = param;

            // This single instance is both published as IProperty and passed to CameraFunction, so
            // the two interfaces share one property object.
            CameraProperty cameraProperty = new CameraProperty(param, iF, iP);

            this.IProperty = cameraProperty;
            // CameraFunction is created only after the property object exists, because it takes
            // that object as its only argument.
            this.IFunction = new CameraFunction(cameraProperty);
        }

        /// <summary>カメラ属性</summary>
        public ICameraFunction IFunction { get; private set; }
        /// <summary>ユーザー属性</summary>
        public ICameraProperty IProperty { get; private set; }
        /// <summary>電子回路の水平有効画素数</summary>
        public int EffectiveHorizontalPixels_pixel
        {
            // The Device pixel properties below return these same Spec values, so sensor and
            // circuit counts are always equal here.
            get { return this.camParam.Camera.Spec.EffectiveHorizontalPixels_pixel; }
        }
        /// <summary>電子回路の垂直有効画素数</summary>
        public int EffectiveVerticalPixels_pixel
        {
            get { return this.camParam.Camera.Spec.EffectiveVerticalPixels_pixel; }
        }
        /// <summary>センサーの水平有効画素数(カメラ自身は電子回路の有効画素数と同じ)</summary>
        public int DeviceEffectiveHorizontalPixels_pixel => this.EffectiveHorizontalPixels_pixel;
        /// <summary>センサーの垂直有効画素数</summary>
        public int DeviceEffectiveVerticalPixels_pixel => this.EffectiveVerticalPixels_pixel;
        /// <summary>対物レンズ 1倍時または同等の状態 での水平画素サイズ</summary>
        public decimal HorizonalCellSize_um
        {
            // The cell size is divided by the optical zoom, so a zoom of 0 throws
            // DivideByZeroException. For example, 6.45 µm at 10× gives 0.645 µm.
            get { return this.camParam.Camera.Spec.HorizonalCellSize_um / this.camParam.Camera.Property.OpticalZooms; }
        }
        /// <summary>対物レンズ 1倍時または同等の状態 での垂直画素サイズ</summary>
        public decimal VerticalCellSize_um
        {
            // The same zoom division applies to the vertical cell size.
            get { return this.camParam.Camera.Spec.VerticalCellSize_um / this.camParam.Camera.Property.OpticalZooms; }
        }
        /// <summary>黒レベル設定値(進化版ARC以降のカメラではADU固定)</summary>
        public int DarkCharge_ADU
        {
            // The dark level and the following flags come from the Property section, not from
            // Spec.
            get { return this.camParam.Camera.Property.DarkCharge_ADU; }
        }
        /// <summary>CCDカメラのフレームレート指定の有効無効</summary>
        public bool IsFPSSettingDisabled
        {
            get { return this.camParam.Camera.Property.IsFPSSettingDisabled; }
        }
        /// <summary>タイムラプス中、間欠なしで設定した露出や増幅に一定時間で切り替えの有無</summary>
        public bool IsFastTimelaps
        {
            get { return this.camParam.Camera.Property.IsFastTimelaps; }
        }
        /// <summary>電源を切る前にセンサーとの接続を切る必要があるか</summary>
        public bool IsDisconnectAtPowerOff
        {
            get { return this.camParam.Camera.Property.IsDisconnectAtPowerOff; }
        }

        public DarkOffsetType DarkOffsetType
        {
            // Read from the same Property section as the flags above.
            get { return this.camParam.Camera.Property.DarkOffsetType; }
        }
    }
}
