using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents.R104
{
    /// <summary>
    /// The channel loop of a field. With several colours the loop runs over the enabled channels
    /// of the field's sub item when it has one (as ActionItemCH picks them), else IndexCount times.
    /// </summary>
    public class ActionCompositeCHSupressBasic : ActionComposite
    {
        public FootPrintCursor FootPrintCursor { get; set; }

        public bool IsMutiColor { get; set; }

        protected override int GetIndexCount()
        {
            var subItem = FootPrintCursor.CurrentMeasurementSettingSubItem;
            return IsMutiColor && subItem != null ? subItem.Channels.Count(c => c.IsEnabled) : base.GetIndexCount();
        }
    }

    /// <summary>
    /// The Z loop of one channel: a Z move (ActionItemZRel) and the acquisition for each slice.
    /// The loop runs over the slices of the field's sub item (outside soft focus, as ActionItemZRel
    /// counts them), else IndexCount times. The Z move runs at every slice; the acquisition only at
    /// the slices the channel's Z stack mode selects.
    /// </summary>
    public class ActionCompositeZSupressBasic : ActionComposite
    {
        public FootPrintCursor FootPrintCursor { get; set; }

        /// <summary>The channel being imaged.</summary>
        protected virtual Channel CurrentChannel
        {
            get { return FootPrintCursor.CurrentChannel; }
        }

        protected override int GetIndexCount()
        {
            return GetSlices(FootPrintCursor, base.GetIndexCount());
        }

        protected override ExecResult ExecOneIndex(int index)
        {
            bool isSelected = IsSliceSelected(CurrentChannel, GetIndexCount(), index + 1);
            foreach (ActionComponent action in Actions)
            {
                if (!isSelected && !(action is ActionItemZRel))
                {
                    continue;
                }
                ExecResult result = ExecAction(action, index);
                if (result.Result != EResult.OK)
                {
                    return result;
                }
            }
            return ExecResult.OK;
        }

        /// <summary>
        /// The slice count of the field: its sub item's outside soft focus, else the given one.
        /// </summary>
        internal static int GetSlices(FootPrintCursor cursor, int slices)
        {
            var subItem = cursor.CurrentMeasurementSettingSubItem;
            return subItem != null && !cursor.IsSoftFocus ? subItem.ZSetting.Slices : slices;
        }

        /// <summary>
        /// Whether the channel takes slice z (from 1) of a stack of the given slice count.
        /// </summary>
        internal static bool IsSliceSelected(Channel channel, int slices, int z)
        {
            var indexes = ImagingProtocolProvider.GetChannelZIndexesDic[channel.ZParameter.ZStackMode](channel, new ZSetting { Slices = slices });
            return indexes.Contains(z);
        }
    }

    /// <summary>
    /// The Z loop of the several-colour, Z-first sequence: the channel is the one ActionItemCH has
    /// just selected in the channel model.
    /// </summary>
    public class ActionCompositeZSupressForZPriority : ActionCompositeZSupressBasic
    {
        public SelectedChannelModel ChannelModel { get; set; }

        protected override Channel CurrentChannel
        {
            get { return ChannelModel.CurrentChannel; }
        }
    }

    /// <summary>
    /// The channel loop inside one slice of the channel-first sequence: for each enabled channel
    /// (the field's sub item's, or EnabledChannels), the actions run only when the channel takes
    /// the current slice (FootPrintCursor.Z, set by the Z move before).
    /// </summary>
    public class ActionCompositeZSupressForChFirstThenZ : ActionComposite
    {
        public FootPrintCursor FootPrintCursor { get; set; }

        public List<Channel> EnabledChannels { get; set; }

        public int NumberOfSlices { get; set; }

        private List<Channel> Channels
        {
            get
            {
                var subItem = FootPrintCursor.CurrentMeasurementSettingSubItem;
                return subItem != null ? subItem.Channels.Where(c => c.IsEnabled).ToList() : EnabledChannels;
            }
        }

        protected override int GetIndexCount()
        {
            return Channels.Count;
        }

        protected override ExecResult ExecOneIndex(int index)
        {
            int slices = ActionCompositeZSupressBasic.GetSlices(FootPrintCursor, NumberOfSlices);
            if (!ActionCompositeZSupressBasic.IsSliceSelected(Channels[index], slices, FootPrintCursor.Z))
            {
                return ExecResult.OK;
            }
            return base.ExecOneIndex(index);
        }
    }
}
