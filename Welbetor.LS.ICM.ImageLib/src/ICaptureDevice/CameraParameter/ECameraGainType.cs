namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    public partial class CameraParameter
    {
        /// <summary>
        /// カメラのゲインタイプ
        /// </summary>
        public enum ECameraGainType
        {
#pragma warning disable 1591
            GainIndex,
            GainSelect,
            GainNumber,
            Index,
            Value,
            Select,
            List,
            Detail,
            PhysicalValue,
            PercentGain,
            InvolatileString,
            Absolute,
            Relative,
            Analog,
            Digital,
            Manual,
            CMOS,
            QE,
            HighDynamicRange,
            SingleGainWithPublicGainCoeffcient,
#pragma warning restore 1591
        }
    }
}
