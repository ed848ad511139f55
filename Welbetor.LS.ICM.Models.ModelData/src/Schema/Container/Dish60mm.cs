/*
 * Defines the 60 mm glass-bottom dish type, giving its display name and container type, and builds
 * the shipped general 60 mm definition through the shared Dish factory.
 */
using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// φ60mm ガラスボトムディッシュ。
    /// </summary>
    [Serializable]
    public class Dish60mm : Dish
    {
        public override string ContainerTypeName { get { return "Dish 60mm"; } }

        public override ESampleContainerType ContainerType { get { return ESampleContainerType.Dish60mm; } }

        public static Dish60mm GenDefault_GeneralDish60mm() { return CreateDish<Dish60mm>("General", "General60mm", 60m, 30m, 0.17m, MaterialType.Glass); }
    }
}
