/*
 * Full equality comparer for EnvironmentControlParameter: the four header values must match
 * exactly, then only the selected tables are compared with EnvironmentTableComparer, leaving the
 * other tables in the lists out.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models.ECParam;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class EnvironmentControlParameterComparer : IEqualityComparer<EnvironmentControlParameter>
    {
        public bool Equals(EnvironmentControlParameter x, EnvironmentControlParameter y)
        {
            if(x.FormatType != y.FormatType)
            {
                return false;
            }
            if(x.CoverType != y.CoverType)
            {
                return false;
            }
            if(x.AttachmentType != y.AttachmentType)
            {
                return false;
            }
            if(x.EnvironmentControlTableType != y.EnvironmentControlTableType)
            {
                return false;
            }
            // The cheap scalar checks run first, so the table comparison is reached only when all
            // four header values agree.
            var comparer = new EnvironmentTableComparer();
            if(!comparer.Equals(x.SelectedTemperatureTable, y.SelectedTemperatureTable))
            { 
                return false;
            }
            return true;
        }

        public int GetHashCode(EnvironmentControlParameter obj)
        {
            return this.GetHashCode();
        }
    }
}
