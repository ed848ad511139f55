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
            Manual,
            CMOS,
            QE,
            HighDynamicRange,
            SingleGainWithPublicGainCoeffcient,
            // Other names of PhysicalValue (a gain set by value) and Index (a gain chosen by index)
            Analog = PhysicalValue,
            Digital = Index,
#pragma warning restore 1591
        }
    }
}
