/*
 * Enumerates tube pump types; Atto_Perista is zero, so it is the default.
 */
using System.Xml.Serialization;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    public enum ETubePumpType
    {
        Atto_Perista,
        Welbetor
    }
}
