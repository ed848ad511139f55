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
        /// <summary>電子回路の水平有効画素数(センサーの有効画素を開口率 <see cref="CameraAperture"/> で切り詰めたもの)</summary>
        int EffectiveHorizontalPixels_pixel { get; }
        /// <summary>電子回路の垂直有効画素数</summary>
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
    /// 上位に渡すカメラ
    /// </summary>
    public class CameraAccessor : ICameraAccessor
    {
        private readonly ICameraAccessor camera;

        /// <summary>カメラを包む</summary>
        public CameraAccessor(ICameraAccessor camera)
        {
            this.camera = camera;
        }

#pragma warning disable 1591
        public ICameraFunction IFunction => this.camera.IFunction;
        public ICameraProperty IProperty => this.camera.IProperty;
        public ICameraSequenceProvider ISequenceProvider => this.camera.ISequenceProvider;
        public int DeviceEffectiveHorizontalPixels_pixel => this.camera.DeviceEffectiveHorizontalPixels_pixel;
        public int DeviceEffectiveVerticalPixels_pixel => this.camera.DeviceEffectiveVerticalPixels_pixel;
        public int EffectiveHorizontalPixels_pixel => this.camera.EffectiveHorizontalPixels_pixel;
        public int EffectiveVerticalPixels_pixel => this.camera.EffectiveVerticalPixels_pixel;
        public decimal HorizonalCellSize_um => this.camera.HorizonalCellSize_um;
        public decimal VerticalCellSize_um => this.camera.VerticalCellSize_um;
        public int DarkCharge_ADU => this.camera.DarkCharge_ADU;
        public bool IsFPSSettingDisabled => this.camera.IsFPSSettingDisabled;
        public bool IsFastTimelaps => this.camera.IsFastTimelaps;
        public bool IsDisconnectAtPowerOff => this.camera.IsDisconnectAtPowerOff;
        public DarkOffsetType DarkOffsetType => this.camera.DarkOffsetType;
#pragma warning restore 1591
    }
}
