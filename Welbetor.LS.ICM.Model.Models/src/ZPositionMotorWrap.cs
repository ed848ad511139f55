/*
 * Converts Z positions to Z motor pulses using static state that callers must set beforehand. That
 * state covers the pulse size, the objective lens, the container and attachment offsets, and the
 * per-field and per-channel offsets. The origin comes from the autofocus zero position when
 * CurrentFieldsAFZeroPosition_mm is set. Otherwise it comes from the lens's absolute observation
 * origin plus the container offsets. Field and channel offsets are then added before the result is
 * converted to pulses.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Schema = Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public static class ZPositionMotorWrap
    {
        
        public static decimal MicronParPulse { get; set; }

        
        public static Schema.ObjectiveLens CurrentObjectiveLensDevice { get; set; }

        
        public static decimal SampleContainerOffsetFromGeneral_mm { get; set; }

        
        public static decimal CurrentFieldsZBottomOffset_um { get; set; }

        
        public static decimal? CurrentFieldsAFZeroPosition_mm { get; set; }

        public static decimal CurrentChannelZOffset_um { get; set; }

        public static decimal AttachmentBottomDifferenceFrom1Dish_mm { get { return chamberBottomDifferenceFrom1Dish_mm; } set { chamberBottomDifferenceFrom1Dish_mm = value; } }

        static decimal chamberBottomDifferenceFrom1Dish_mm = 0;


        public static int GetValueCurrentField_pulse(this ZPosition source)
        {
            // GetMotorOrgValue always returns a new Position, so adding offsets here does not
            // change any shared state.
            Position bottomBase = GetMotorOrgValue(source);
            bottomBase.Micron += CurrentFieldsZBottomOffset_um;
            bottomBase.Micron += CurrentChannelZOffset_um;
            return bottomBase.GetPulse(MicronParPulse);
        }

        
        public static Position GetMotorOrgValue(this ZPosition source)
        {
            // A non-null AF zero position takes precedence over the lens and container offsets.
            if (CurrentFieldsAFZeroPosition_mm != null)
                return GetMotorOrgValue_AFMounted(source);
            else
                return GetMotorOrgValue_AFUnMounted(source);
        }

        
        public static Position GetMotorOrgValue_AFMounted(this ZPosition source)
        {
            // For example, an AF zero of 2.5 mm and a Z value of 40 um give 2540 um.
            decimal observeOrigin_um = CurrentFieldsAFZeroPosition_mm.Value * 1000.0M;
            var pos = new Position { Micron = source.Value_um + observeOrigin_um };
            return pos;
        }

        
        public static Position GetMotorOrgValue_AFUnMounted(this ZPosition source)
        {
            return GetMotorOrgValue_AFUnMounted(source, CurrentObjectiveLensDevice);
        }

        public static Position GetMotorOrgValue_AFUnMounted(this ZPosition source, Schema.ObjectiveLens lens)
        {
            // For example, a lens origin of 3.0 mm, a container offset of 0.2 mm, an attachment
            // difference of 0.1 mm and a Z value of 10 um give 3310 um. The lens must not be null.
            decimal observeOrigin_um = lens.ObserveOrignAbs_mm * 1000.0M;
            var pos = new Position { Micron = source.Value_um + observeOrigin_um + (SampleContainerOffsetFromGeneral_mm + AttachmentBottomDifferenceFrom1Dish_mm) * 1000.0M };
            return pos;
        }

        
        public static int GetStepHeight_pulse(this Schema.ZSetting source)
        {
            int slices = source.Slices;
            decimal range = source.Range;
            // The range is split into slices - 1 gaps, and one slice or fewer gives 0. For
            // example, a range of 10 over 6 slices gives 2 um, which at 0.1 um per pulse is 20
            // pulses. decimal.Round rounds halves to even, and MicronParPulse must be non-zero.
            decimal negativeHeight_um = (slices > 1) ? range / (slices - 1) : 0;
            return (int)decimal.Round(negativeHeight_um / MicronParPulse);
        }
    }
}
