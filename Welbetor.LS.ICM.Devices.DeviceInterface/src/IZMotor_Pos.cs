namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// Z モーターのティーチング位置。値がコマンドの位置番号になる。
    /// </summary>
    public enum IZMotor_Pos
    {
        /// <summary>上限(初期)位置</summary>
        UP = 1,
        /// <summary>最初の測定位置</summary>
        FIRST_POS = 2,
        /// <summary>オイル塗布位置</summary>
        Oil = 3,
        /// <summary>給水位置</summary>
        WATER_IN = 4,
        /// <summary>挿入位置</summary>
        IN = 5,
        /// <summary>ドグ上(原点センサー)位置</summary>
        DogUp = 6,
        /// <summary>CW 側限界位置</summary>
        ZCwPos = 7,
        /// <summary>中央位置</summary>
        ZCenter = 8,
        /// <summary>最初の位置(別名)</summary>
        ZFirst = FIRST_POS,
        /// <summary>上方退避位置</summary>
        Upward = 9,
        /// <summary>自動制御オフ位置</summary>
        ZAUTO_OFF = 10,
        /// <summary>対物レンズがカバーガラス面にある位置</summary>
        ObjLensCoverGlassSurface = 11,
        /// <summary>全対物レンズ共通のソフトウェア上限</summary>
        SoftwareUpperLimitAllObjective = 12,
        /// <summary>上側の機械端</summary>
        TopMechanicalEnd = 13,
    }
}
