/*
 * Exposes absolute differences between pairs of refractive indexes as float fields, computed once
 * when each instance is created.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    using System;
    using Welbetor.LS.ICM.Models.ModelData;

    /// <summary>
    /// 屈折率情報。
    /// </summary>
    public class RefractiveRetio
    {
        public readonly float Air_Glass = (float)Math.Abs(RefractiveIndexes.Air - RefractiveIndexes.Glass);
        public readonly float Water_Air = (float)Math.Abs(RefractiveIndexes.Glass - RefractiveIndexes.Water);
        public readonly float Silicone_Glass = (float)Math.Abs(RefractiveIndexes.SiliconeOil - RefractiveIndexes.Glass);
    }
} // end Welbetor.LS.ICM.Model.Models
