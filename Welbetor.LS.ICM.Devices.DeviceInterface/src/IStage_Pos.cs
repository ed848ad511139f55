namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// XY ステージのティーチング位置。値がコマンドの位置番号になる
    /// (試料扉を開いた状態はローダー位置 Loader1 として読まれる)。
    /// </summary>
    public enum IStage_Pos
    {
        /// <summary>原点</summary>
        Origin = 0,
        /// <summary>給水位置</summary>
        Watering = 1,
        /// <summary>ローダー(試料交換)位置</summary>
        Loader1 = 2,
        /// <summary>対物レンズ交換位置</summary>
        ObjectiveLensChange = 3,
        /// <summary>対物レンズ交換位置(旧名)</summary>
        LENS_EXCHANGE_POSITION = ObjectiveLensChange,
        /// <summary>接眼レンズ交換位置</summary>
        EYEPIECE_CHANGE_POSITION = 4,
        /// <summary>測定位置</summary>
        Measurement = 5,
        /// <summary>作業位置</summary>
        Work = 6,
        /// <summary>退避(下)位置</summary>
        DownPosition = 7,
        /// <summary>機械的な最大位置</summary>
        MECHA_MAX = 8,
    }
}
