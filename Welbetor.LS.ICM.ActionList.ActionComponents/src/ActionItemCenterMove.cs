using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Moves the stage to a point that is not one of the measured fields (the centre of an area
    /// or of a well), for the focus that is taken there; the stage model keeps it as the current
    /// field.
    /// </summary>
    public abstract class ActionItemCenterMoveBase : ActionItem
    {
        public StageModel StageModel { get; set; }

        public IStage DeviceStage { get; set; }

        protected void MoveTo(Field field)
        {
            int x = FieldStageWrap.GetStageX_pulse(field);
            int y = FieldStageWrap.GetStageY_pulse(field);
            this.StageModel.OldX_Pulse = this.StageModel.CurrentX_Pulse;
            this.StageModel.OldY_Pulse = this.StageModel.CurrentY_Pulse;
            this.StageModel.CurrentX_Pulse = x;
            this.StageModel.CurrentY_Pulse = y;
            this.DeviceStage.SetMove(0, x, y);
            this.StageModel.CurrentField = field;
        }
    }

    /// <summary>
    /// Moves to the centre of the current area (the mean of its fields around the centre).
    /// </summary>
    public class ActionItemCenterAreaMove : ActionItemCenterMoveBase
    {
        public WAFSiManage WAFSiManage { get; set; }

        public Func<WAFSi> GetCenterFieldWAFSi { get; set; }

        public FootPrintCursor FootPrintCursor { get; set; }

        public override ExecResult Exec(int index)
        {
            WAFSi center = this.GetCenterFieldWAFSi();
            MoveTo(center.Field);
            ZPositionMotorWrap.CurrentFieldsZBottomOffset_um = center.Field.BottomOffset.Value_um;
            this.FootPrintCursor.CurrentField = center.Field;
            if (this.FootPrintCursor.CurrentArea != center.Area) this.FootPrintCursor.CurrentArea = center.Area;
            // The image AF's images are described by the cursor's place, as ActionItemFields sets it; its well
            // is the one giving the settings.
            this.FootPrintCursor.A = center.AreaIndex;
            this.FootPrintCursor.W = center.WellIndex;
            this.FootPrintCursor.Row = center.Well.Row;
            this.FootPrintCursor.Col = center.Well.Column;
            this.FootPrintCursor.CurrentWell = center.UsesSameSettingParWell ? center.SameSettingUsingWell : center.Well;
            return base.Exec();
        }
    }

    /// <summary>
    /// Moves to the centre of the current well.
    /// </summary>
    public class ActionItemCenterWellMove : ActionItemCenterMoveBase
    {
        public override ExecResult Exec(int index)
        {
            MoveTo(new Field());
            return base.Exec();
        }
    }
}
