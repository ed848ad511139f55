/*
 * Holds the current correction collar position for one collar and announces each assignment
 * through an event.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class EachCorrectionCollarModel
    {
        /// <summary>
        /// The empty delegate means the event is never null, so the setter can raise it without a
        /// null check.
        /// </summary>
        public event EventHandler CurrentCorrectionCollarPositionChanged = delegate { };

        private CorrectionCollarPosition currentCorrectionCollarPosition;
        public CorrectionCollarPosition CurrentCorrectionCollarPosition
        {
            get => currentCorrectionCollarPosition;
            set
            {
                currentCorrectionCollarPosition = value;
                // Raised on every assignment, even when the same position or null is assigned
                // again.
                CurrentCorrectionCollarPositionChanged(this, EventArgs.Empty);
            }
        }


    }
}
