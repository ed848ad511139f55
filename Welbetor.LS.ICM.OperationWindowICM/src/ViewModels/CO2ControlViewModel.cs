/*
 * Declares the state enums for CO2, temperature and humidity control, two three-level stability
 * grades, and the water pump check setting.
 */
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public enum CO2Stability
    {
        Uncontrolled,
        Unstable,
        Stable,
        Boost,
        Error,
    }

    public enum TemperatureControlStability
    {
        Uncontrolled,
        Unstable,
        Stable,
        Error,
    }

    public enum CO2StabilityNumValue
    {
        High,
        Middle,
        Low
    }

    public enum TemperatureStability
    {
        High,
        Middle,
        Low
    }

    public enum HumidityControlStability
    {
        Suspended,
        Uncontrolled,
        AirBubbleCheck,
        Stable,
        Error,
    }

    /// <summary>
    /// Only this enum in the file gives explicit values, so ProtocolLoad stays 0 and ON stays 1
    /// even if the members are reordered.
    /// </summary>
    public enum WaterPumpCheck
    {
        ProtocolLoad = 0,
        ON = 1
    }
}
