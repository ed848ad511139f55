/*
 * Exposes one camera's controls, sensor size, cell size and attributes through ICameraAccessor.
 * CameraAccessor answers each read from the wrapped camera when there is one. Otherwise it uses a
 * stored specification and property, and after that the fields written by its setters or zero,
 * false and the enum default. Wrapping scales the capture pixel counts by the shared
 * CameraAperture ratios, while the device pixel counts and all other values pass through
 * unchanged.
 */
namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラ(操作・状態・仕様)
    /// </summary>
    public interface ICameraAccessor
    {
        /// <summary>操作</summary>
        ICameraFunction IFunction { get; }
        /// <summary>状態</summary>
        ICameraProperty IProperty { get; }
        /// <summary>連続撮影の前後に実行する処理</summary>
        ICameraSequenceProvider ISequenceProvider { get; }
        /// <summary>センサーの水平有効画素数</summary>
        int DeviceEffectiveHorizontalPixels_pixel { get; }
        /// <summary>センサーの垂直有効画素数</summary>
        int DeviceEffectiveVerticalPixels_pixel { get; }
        /// <summary>電子回路の水平有効画素数(<see cref="CameraAccessor"/> では開口の画素数)</summary>
        int EffectiveHorizontalPixels_pixel { get; }
        /// <summary>電子回路の垂直有効画素数(<see cref="CameraAccessor"/> では開口の画素数)</summary>
        int EffectiveVerticalPixels_pixel { get; }
        /// <summary>水平画素サイズ</summary>
        decimal HorizonalCellSize_um { get; }
        /// <summary>垂直画素サイズ</summary>
        decimal VerticalCellSize_um { get; }
        /// <summary>黒レベル</summary>
        int DarkCharge_ADU { get; }
        /// <summary>フレームレート指定が無効か</summary>
        bool IsFPSSettingDisabled { get; }
        /// <summary>タイムラプス中、間欠なしで切り替えるか</summary>
        bool IsFastTimelaps { get; }
        /// <summary>電源を切る前にセンサーとの接続を切るか</summary>
        bool IsDisconnectAtPowerOff { get; }
        /// <summary>暗画像オフセットの取り方</summary>
        DarkOffsetType DarkOffsetType { get; }
    }

    /// <summary>
    /// 上位に渡すカメラ。動いているカメラを包むか、カメラの仕様と属性(記録した測定のカメラ)から作る。
    /// EffectiveHorizontalPixels_pixel / EffectiveVerticalPixels_pixel は撮像する開口の画素数で、包んだカメラでは
    /// その有効画素数を開口率 <see cref="CameraAperture"/> で切り詰めたもの。センサー全体は DeviceEffective* が示す。
    /// </summary>
    public class CameraAccessor : ICameraAccessor
    {
        /// <summary>
        /// When set, this camera answers every read, and the setters' fields are ignored.
        /// </summary>
        private readonly ICameraAccessor camera;
        /// <summary>
        /// Used only when no camera is wrapped: the specification for device pixel counts, the
        /// property for black level, flags and dark offset type.
        /// </summary>
        private readonly CameraBaseSpecification specification;
        private readonly CameraBaseProperty property;

        /// <summary>カメラを包む</summary>
        public CameraAccessor(ICameraAccessor camera)
        {
            this.camera = camera;
        }

        /// <summary>値を後から設定するカメラ(動いているカメラは無い)</summary>
        public CameraAccessor()
        {
        }

        /// <summary>
        /// 仕様と属性から作るカメラ(動いているカメラは無い)。撮像画素数は開口の画素数。
        /// </summary>
        public CameraAccessor(CameraBaseSpecification specification, CameraBaseProperty property, int apertureHorizontalPixels, int apertureVerticalPixels)
        {
            this.specification = specification;
            this.property = property;
            // Aperture counts are stored as given, not scaled by CameraAperture, and the cell
            // sizes go into the setters' fields.
            this.EffectiveHorizontalPixels_pixel = apertureHorizontalPixels;
            this.EffectiveVerticalPixels_pixel = apertureVerticalPixels;
            this.HorizonalCellSize_um = specification.HorizonalCellSize_um;
            this.VerticalCellSize_um = specification.VerticalCellSize_um;
        }

        /// <summary>
        /// Backing values for the setters and the last fallback; with a wrapped camera they are
        /// written but never read.
        /// </summary>
        private int effectiveHorizontalPixels;
        private int effectiveVerticalPixels;
        private decimal horizonalCellSize;
        private decimal verticalCellSize;

#pragma warning disable 1591
        /// <summary>
        /// Null when no camera is wrapped, so callers of the specification or parameterless forms
        /// must check for it.
        /// </summary>
        public ICameraFunction IFunction => this.camera?.IFunction;
        public ICameraProperty IProperty => this.camera?.IProperty;
        public ICameraSequenceProvider ISequenceProvider => this.camera?.ISequenceProvider;
        /// <summary>
        /// Falls from camera to specification to the field, so the parameterless form returns
        /// whatever EffectiveHorizontalPixels_pixel was last set to.
        /// </summary>
        public int DeviceEffectiveHorizontalPixels_pixel => this.camera?.DeviceEffectiveHorizontalPixels_pixel ?? this.specification?.EffectiveHorizontalPixels_pixel ?? this.effectiveHorizontalPixels;
        public int DeviceEffectiveVerticalPixels_pixel => this.camera?.DeviceEffectiveVerticalPixels_pixel ?? this.specification?.EffectiveVerticalPixels_pixel ?? this.effectiveVerticalPixels;
        /// <summary>
        /// With a camera, 2048 pixels at a ratio of 0.9 gives 1843.2, truncated to 1843. The ratios
        /// are read on every call, so later changes apply at once.
        /// </summary>
        public int EffectiveHorizontalPixels_pixel { get => this.camera == null ? this.effectiveHorizontalPixels : (int)(this.camera.EffectiveHorizontalPixels_pixel * CameraAperture.HolizontalNA); set => this.effectiveHorizontalPixels = value; }
        public int EffectiveVerticalPixels_pixel { get => this.camera == null ? this.effectiveVerticalPixels : (int)(this.camera.EffectiveVerticalPixels_pixel * CameraAperture.VerticalNA); set => this.effectiveVerticalPixels = value; }
        public decimal HorizonalCellSize_um { get => this.camera?.HorizonalCellSize_um ?? this.horizonalCellSize; set => this.horizonalCellSize = value; }
        public decimal VerticalCellSize_um { get => this.camera?.VerticalCellSize_um ?? this.verticalCellSize; set => this.verticalCellSize = value; }
        /// <summary>
        /// Without a camera or property, these fall back to 0, false and FixedCapture.
        /// </summary>
        public int DarkCharge_ADU => this.camera?.DarkCharge_ADU ?? this.property?.DarkCharge_ADU ?? 0;
        public bool IsFPSSettingDisabled => this.camera?.IsFPSSettingDisabled ?? this.property?.IsFPSSettingDisabled ?? false;
        public bool IsFastTimelaps => this.camera?.IsFastTimelaps ?? this.property?.IsFastTimelaps ?? false;
        public bool IsDisconnectAtPowerOff => this.camera?.IsDisconnectAtPowerOff ?? this.property?.IsDisconnectAtPowerOff ?? false;
        public DarkOffsetType DarkOffsetType => this.camera?.DarkOffsetType ?? this.property?.DarkOffsetType ?? default(DarkOffsetType);
#pragma warning restore 1591
    }
}
