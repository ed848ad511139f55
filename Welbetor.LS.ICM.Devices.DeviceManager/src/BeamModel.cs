/*
 * Tracks per-beam emission and power state. EachBeamModel raises an event on every UnderEmission
 * or Power assignment, and BeamModel.RecordEmissionTime hooks the emission event of each beam in
 * Beams. Each hook adds elapsed emission time into the shared
 * Provider.Current.LaserTotalEmissionTimeDic, under the same int key as Beams, so Beams must be
 * assigned before RecordEmissionTime runs.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class BeamModel
    {
        public Dictionary<int, EachBeamModel> Beams { get; set; }

        /// <summary>
        /// Adds each beam's emission time [ms], from UnderEmission true until it is set again, to
        /// Provider.Current.LaserTotalEmissionTimeDic under its light source index (0 until then).
        /// </summary>
        public void RecordEmissionTime()
        {
            var totals = Welbetor.LS.ICM.FrameWorkService.Provider.Current.LaserTotalEmissionTimeDic;
            foreach (var beam in Beams)
            {
                // Declared inside the loop, so each beam's handler captures its own start time.
                DateTime? since = null;
                if (!totals.ContainsKey(beam.Key)) { totals[beam.Key] = 0; }
                beam.Value.UnderEmissionStateChanged += (sender, arg) =>
                {
                    var now = DateTime.Now;
                    // Example: set true at t and false at t + 1.5 s adds 1500; the cast drops any
                    // fractional millisecond.
                    if (since.HasValue) { totals[beam.Key] += (long)(now - since.Value).TotalMilliseconds; }
                    // Setting true while already true banks the elapsed time and restarts the
                    // count; false or null stops counting.
                    since = beam.Value.UnderEmission == true ? now : (DateTime?)null;
                };
            }
        }
    }

    public class EachBeamModel
    {
        /// <summary>
        /// Raised on every assignment, even of an unchanged value; the no-op initial handler keeps
        /// the invoke from being null.
        /// </summary>
        public event EventHandler UnderEmissionStateChanged = ((sender, arg) => { });
        public event EventHandler PowerChanged = ((sender, arg) => { });
        private bool? underEmission;
        private decimal? power;
        private int laserType;

        public bool? UnderEmission
        {
            get
            {
                return underEmission;
            }
            set
            {
                this.underEmission = value;
                UnderEmissionStateChanged(this, EventArgs.Empty);
            }
        }
        public decimal? Power
        {
            get
            {
                return power;
            }
            set
            {
                this.power = value;
                PowerChanged(this, EventArgs.Empty);
            }
        }

        public int LaserType
        {
            get
            {
                return laserType;
            }
            set
            {
                this.laserType = value;
            }
        }
    }
}
