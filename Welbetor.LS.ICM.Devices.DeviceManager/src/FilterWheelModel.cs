/*
 * Holds the current emission filter and raises CurrentEmissionFilterChanged each time it is set.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class FilterWheelModel
    {
        public event EventHandler CurrentEmissionFilterChanged = delegate {  };
        private EmissionFilter currentEmissionFilter;
        public EmissionFilter CurrentEmissionFilter
        {
            get { return currentEmissionFilter; }
            // The event fires on every set, even when the value is unchanged or null; the empty
            // initial delegate keeps the call from needing a null check.
            set { currentEmissionFilter = value; CurrentEmissionFilterChanged(this,EventArgs.Empty); }
        }

    }
}
