using System.Diagnostics;
using System.Xml.Serialization;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// Cover types handled by the image analyzer.
    /// </summary>
    public enum ECoverType{
        White,
        BlueWhite,
        CQ1,
    }

    public enum EFormatType {
        Release,
        SpecialRelease,
        Debug,
    }

    /// <summary>
    /// Device types that take the PID temperature control output.
    /// </summary>
    public enum EPIDControlDeviceType{
        DA,
        SSR,
    }
}
