using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// How the objective lens may move under the attachment.
    /// </summary>
    public enum ELensMoveingMode
    {
        /// <summary>The lens stays below the attachment's underside or fits its window.</summary>
        Normal,
        /// <summary>The lens would hit the attachment's window, so it is moved down.</summary>
        CauseErrorMovingDown,
    }

    /// <summary>
    /// Z positions of the objective lens against the attachment and the sample container.
    /// Positions are Z motor positions [mm], larger is higher (nearer the sample). Heights [mm]
    /// are taken from the lens's observation origin: at ObserveOrignAbs_mm the lens focuses
    /// there, its tip the working distance below. As in SampleContainer.OffsetFromObservOrigin_mm,
    /// the attachment's holding surface is GeneralDishesBottomOffset_mm below the origin and a
    /// container's observed bottom face BottomHeight_mm + SampleThickness_mm above that surface.
    /// </summary>
    public class LensMovingRangeCalculator
    {
        /// <summary>Clearance kept between the lens tip and the attachment or container underside.</summary>
        public Position AttachmentBottomZLensClearance { get; } = new Position(0.5M);

        /// <summary>Clearance kept sideways between the lens body and the attachment.</summary>
        public Position StageXYLensClearance { get; } = new Position(0.5M);

        /// <summary>
        /// The position at which the lens tip reaches the given height.
        /// </summary>
        private static Position TipReaches(ObjectiveLens lens, decimal height_mm)
        {
            return new Position(lens.ObserveOrignAbs_mm + lens.WorkingDistance + height_mm);
        }

        /// <summary>
        /// The position at which the lens tip touches the attachment's underside.
        /// </summary>
        public Position GetAttachmentBasalBottomLensTopHitPosMOrg(ObjectiveLens lens, AttachmentProvider attachment)
        {
            return TipReaches(lens, -Dish.GeneralDishesBottomOffset_mm - attachment.SampleHoldingSurfaceFromBottom_mm);
        }

        /// <summary>
        /// The position at which the lens tip touches the container's underside. zTumblerLim is
        /// the travel from focusing the container's observed bottom face up to that position,
        /// zBottomLim the part of it the lens may use (the bottom clearance kept, never below 0).
        /// Without a container the observation origin stands for the bottom face.
        /// </summary>
        public Position GetAFTopLimMOrg(ObjectiveLens lens, AttachmentProvider attachment, SampleContainer container, out Position zTumblerLim, out Position zBottomLim)
        {
            var face = container?.OffsetFromObservOrigin_mm ?? 0M;
            var hit = TipReaches(lens, face - (container?.SampleThickness_mm ?? 0M));
            zTumblerLim = hit - new Position(lens.ObserveOrignAbs_mm + face);
            zBottomLim = zTumblerLim - this.AttachmentBottomZLensClearance;
            if (zBottomLim.Milli < 0M)
            {
                zBottomLim = new Position(0M);
            }
            return hit;
        }

        /// <summary>
        /// CauseErrorMovingDown when the lens, at the highest position it may take under the
        /// container (the bottom clearance kept), rises into the attachment's window with a body
        /// wider there than the window's narrower side (the XY clearance kept on both sides);
        /// Normal otherwise, and for a lens without outline data.
        /// </summary>
        public ELensMoveingMode GetLensMoveingMode(ObjectiveLens lens, AttachmentProvider attachment, SampleContainer container)
        {
            Position tumbler, bottom;
            var top = this.GetAFTopLimMOrg(lens, attachment, container, out tumbler, out bottom) - this.AttachmentBottomZLensClearance;
            var entered = top.Milli - this.GetAttachmentBasalBottomLensTopHitPosMOrg(lens, attachment).Milli;
            var window = attachment.HolderInfoList?.FirstOrDefault()?.LensAccessWindowSize;
            if (entered <= 0M || window == null || lens.ObjectiveLensShapeInfoList.Count == 0)
            {
                return ELensMoveingMode.Normal;
            }
            var radius = GetLensRadius(lens, entered) + this.StageXYLensClearance.Milli;
            return radius * 2 > Math.Min(window.X, window.Y) ? ELensMoveingMode.CauseErrorMovingDown : ELensMoveingMode.Normal;
        }

        /// <summary>
        /// The lens radius [mm] at a height above its tip, along its outline (straight between the
        /// outline points, the first point's radius below it, the last one's above it).
        /// </summary>
        private static decimal GetLensRadius(ObjectiveLens lens, decimal height_mm)
        {
            var shape = lens.ObjectiveLensShapeInfoList.OrderBy(item => item.Height).ToList();
            var upper = shape.FirstOrDefault(item => item.Height >= height_mm);
            if (upper == null)
            {
                return shape.Last().Diameter / 2;
            }
            var lower = shape.LastOrDefault(item => item.Height < height_mm);
            if (lower == null)
            {
                return upper.Diameter / 2;
            }
            return (lower.Diameter + (upper.Diameter - lower.Diameter) * (height_mm - lower.Height) / (upper.Height - lower.Height)) / 2;
        }

        /// <summary>
        /// How far the lens may rise above its observation origin: up to the container's underside
        /// less the bottom clearance, and no further than its working distance; with isUnlimited
        /// the whole working distance. Never below 0.
        /// </summary>
        public Position GetRange(ObjectiveLens lens, AttachmentProvider attachment, SampleContainer container, bool isUnlimited)
        {
            decimal range_mm = lens.WorkingDistance;
            if (!isUnlimited)
            {
                Position tumbler, bottom;
                var top = this.GetAFTopLimMOrg(lens, attachment, container, out tumbler, out bottom) - this.AttachmentBottomZLensClearance;
                range_mm = Math.Min(range_mm, top.Milli - lens.ObserveOrignAbs_mm);
            }
            return new Position(Math.Max(0M, range_mm));
        }
    }

    /// <summary>
    /// Insets [mm] from the four edges of a lens access window that the lens axis must keep,
    /// and the Z limits [mm] they were worked out for.
    /// </summary>
    [Serializable]
    public class RestrictRange : ICloneable
    {
        public decimal Left { get; set; }

        public decimal Top { get; set; }

        public decimal Right { get; set; }

        public decimal Bottom { get; set; }

        /// <summary>The highest lens position above the lens's observation origin.</summary>
        public decimal LensObservationZLimit { get; set; }

        /// <summary>The highest lens position above the stage bottom.</summary>
        public decimal ObservationZLimit { get; set; }

        public void SetAll(decimal value)
        {
            this.Left = this.Top = this.Right = this.Bottom = value;
        }

        /// <summary>
        /// Each edge takes the deeper of its inset and the obstacles' insets on it.
        /// </summary>
        public void CheckObstacle(List<RestrictRange> obstacleList)
        {
            foreach (var obstacle in obstacleList)
            {
                this.Left = Math.Max(this.Left, obstacle.Left);
                this.Top = Math.Max(this.Top, obstacle.Top);
                this.Right = Math.Max(this.Right, obstacle.Right);
                this.Bottom = Math.Max(this.Bottom, obstacle.Bottom);
            }
        }

        /// <summary>
        /// True when every inset is less than the value.
        /// </summary>
        public bool IsAllBelowValue(decimal value)
        {
            return this.Left < value && this.Top < value && this.Right < value && this.Bottom < value;
        }

        /// <summary>
        /// Adds the value to every inset, or with isAdd false raises every inset to at least the value.
        /// </summary>
        public void UpdateValue(decimal value, bool isAdd)
        {
            if (isAdd)
            {
                this.Left += value;
                this.Top += value;
                this.Right += value;
                this.Bottom += value;
            }
            else
            {
                this.Left = Math.Max(this.Left, value);
                this.Top = Math.Max(this.Top, value);
                this.Right = Math.Max(this.Right, value);
                this.Bottom = Math.Max(this.Bottom, value);
            }
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
