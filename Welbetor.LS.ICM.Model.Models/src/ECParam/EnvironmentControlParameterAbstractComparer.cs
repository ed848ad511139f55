/*
 * Two equality comparers for EnvironmentControlParameter that look only at header values, ignoring
 * FormatType and all tables. The first compares CoverType and AttachmentType; the second also
 * compares EnvironmentControlTableType but lets 0 and 1 match.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// オーソドックス/非オーソドックスを無視した比較
    /// </summary>
    public class EnvironmentControlParameterAbstractComparer1 : IEqualityComparer<EnvironmentControlParameter>
    {
        public bool Equals(EnvironmentControlParameter x, EnvironmentControlParameter y)
        {
            if(x.CoverType != y.CoverType)
            {
                return false;
            }
            if(x.AttachmentType != y.AttachmentType)
            {
                return false;
            }
            return true;
        }

        public int GetHashCode(EnvironmentControlParameter obj)
        {
            // Returns the comparer's own hash, independent of obj, so every parameter gets one
            // code and hash-based collections decide equality through Equals alone.
            return this.GetHashCode();
        }
    }
    /// <summary>
    /// オーソドックス/非オーソドックス、スタンダードを無視した比較
    /// </summary>
    public class EnvironmentControlParameterAbstractComparer2 : IEqualityComparer<EnvironmentControlParameter>
    {
        public bool Equals(EnvironmentControlParameter x, EnvironmentControlParameter y)
        {
            if(x.CoverType != y.CoverType)
            {
                return false;
            }
            if(x.AttachmentType != y.AttachmentType)
            {
                return false;
            }
            // Types 0 and 1 match each other in either order; any other pair must be equal.
            // Example: 0 and 1 match, 0 and 2 do not.
            if(x.EnvironmentControlTableType == 0 && y.EnvironmentControlTableType == 1)
            {

            }
            else if(x.EnvironmentControlTableType == 1 && y.EnvironmentControlTableType == 0)
            {

            }
            else if(x.EnvironmentControlTableType != y.EnvironmentControlTableType)
            { return false; }
            return true;
        }

        public int GetHashCode(EnvironmentControlParameter obj)
        {
            return this.GetHashCode();
        }
    }

}
