/*
 * Defines chamber sample containers by overriding the display name, container type and
 * observation-origin offset of their bases. SlideChamber_R104 inherits everything else from
 * CoverGlassChamber_R104. SlideWelledChamber builds on CoverGlassChamber instead, yet reports the
 * same name and type as SlideChamber_R104.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Schema = Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public class CoverGlassChamber_R104 : PreparedSlide, ICloneable
    {
        public override string ContainerTypeName { get { return "Cover Glass Chamber"; } }
        public override Schema.ESampleContainerType ContainerType { get { return ESampleContainerType.CoverGlassChamber; } }
        
        /// <summary>
        /// Default offset position of Sample's observing origin.
        /// </summary>
        public override decimal OffsetFromObservOrigin_mm 
        { 
            get
            {
                // For example, a general dish bottom offset of 1.2 mm with a sample thickness of
                // 0.17 mm gives -1.03 mm.
                return -Dish.GeneralDishesBottomOffset_mm + SampleThickness_mm;
            } 
        }

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy, so reference-typed members are shared with the
            // original.
            return (Schema.CoverGlassChamber)MemberwiseClone();
        }
        public override string ToString()
        {
            // Produces text such as "Cover Glass Chamber#2, M, P Slide W:76, D:26" from the
            // current field values.
            return ContainerTypeName + "#" + ID_Number + ", " + Manufacturer + ", " + ProductID + " Slide W:" + Width_mm.ToString() + ", D:" + Depth_mm.ToString();
        }

        /// <summary>
        /// Always true for this type and its subclasses. XmlIgnore keeps it out of XML
        /// serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public override bool IsAF2ndPeekDetectable
        {
            get { return true; }
        }
    }
    
    /// <summary>
    /// Changes only the name and container type, and keeps the R104 offset, Clone and ToString.
    /// </summary>
    public class SlideChamber_R104 : CoverGlassChamber_R104
    {
        public override string ContainerTypeName { get { return "Slide Chamber"; } }
        public override Schema.ESampleContainerType ContainerType { get { return ESampleContainerType.SlideChamber; } }
    }
    
    public class SlideWelledChamber : CoverGlassChamber
    {
        public override string ContainerTypeName { get { return "Slide Chamber"; } }
        public override Schema.ESampleContainerType ContainerType { get { return ESampleContainerType.SlideChamber; } }
    }
}
