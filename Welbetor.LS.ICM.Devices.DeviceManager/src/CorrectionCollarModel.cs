/*
 * Holds one EachCorrectionCollarModel per int key, with no behaviour of its own.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class CorrectionCollarModel
    {
        public Dictionary<int, EachCorrectionCollarModel> CorrectionCollars { get; set; }
    }
}
