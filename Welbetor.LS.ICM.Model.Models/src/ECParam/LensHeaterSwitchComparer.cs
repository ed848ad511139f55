/*
 * Treats two lens heater switches as equal when both Ch and SubControlOn match, ignoring every
 * other member.
 */
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class LensHeaterSwitchComparer : IEqualityComparer<LensHeaterSwitch>
    {
        
        /// <summary>
        /// Both arguments are dereferenced, so neither may be null.
        /// </summary>
        public bool Equals(LensHeaterSwitch x, LensHeaterSwitch y)
        {
            if (x.Ch != y.Ch)
                return false;

            if (x.SubControlOn != y.SubControlOn)
                return false;

            return true;
        }
        
        public int GetHashCode(LensHeaterSwitch obj)
        {
            return GetHashCode();
        }
    }
}
