using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary> The incubation unit attached to the instrument, if any (flags: several units at once) </summary>
    [Flags]
    public enum IncubationUnit
    {
        None = 0,
        SS2000 = 1,
        SS300 = 2,
    }

    public static class IncubationUnitExtensions
    {
        /// <summary> The units together as one set of flags </summary>
        public static IncubationUnit ToFlags(this IEnumerable<IncubationUnit> units)
        {
            return units.Aggregate(IncubationUnit.None, (all, unit) => all | unit);
        }
    }

    /// <summary> Readiness level of a unit (Level3: ready) </summary>
    public enum LevelDefine
    {
        Level1,
        Level2,
        Level3,
    }

    /// <summary> The cover doors of the instrument </summary>
    public enum CoverDoorCh
    {
        Door1,
    }

    /// <summary> Where a cover door stands </summary>
    public enum CoverDoorPosition
    {
        CLOSE_Position,
        OPEN_Position,
    }

    /// <summary> What a cover door went through since it was last read (None: nothing) </summary>
    public enum DoorHistory
    {
        None,
        Opened,
        Closed,
    }

    /// <summary> The instrument firmware's state </summary>
    public enum SystemState
    {
        Unknown,
        NotInitialized,
        Idle,
        Busy,
    }
}
