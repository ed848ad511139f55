/*
 * Wraps an EnumeratValue of EFolderDividingMethod so that equality and hashing depend only on
 * Value. ToString shows the attribute's caption, which suits the wrapper to value lists and
 * lookups where a display text is needed.
 */
using System;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    public class EnumeratValueOfEFolderDividingMethod : EnumeratValue<EFolderDividingMethod>
    {
        /// <summary>
        /// Takes Value and Attribute from the source, so source must not be null.
        /// </summary>
        public EnumeratValueOfEFolderDividingMethod(EnumeratValue<EFolderDividingMethod> source)
        {
            this.Value = source.Value;
            this.Attribute = source.Attribute;
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Any object of another type compares unequal, including a plain EnumeratValue with
            // the same Value.
            if (!(obj is EnumeratValueOfEFolderDividingMethod)) return false;
            var other = (EnumeratValueOfEFolderDividingMethod)obj;
            return this.Value.Equals(other.Value);
        }

        public override string ToString()
        {
            return this.Attribute.Caption;
        }
    }

}
