namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// The motor axis numbers IUtility's motor position commands take (the ROM save reads the
    /// mechanical origin from axes 1 and 2).
    /// </summary>
    public static class MotorAxis
    {
        /// <summary>ステージ X 軸</summary>
        public const int X = 1;

        /// <summary>ステージ Y 軸</summary>
        public const int Y = 2;
    }
}
