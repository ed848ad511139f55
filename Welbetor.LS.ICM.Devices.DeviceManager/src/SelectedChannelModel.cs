/*
 * Holds the selected channel, raises CurrentChannelChanged each time it is set, and hands that
 * channel out as the target object through ITargetObjectProvider<Channel>.
 */
using System;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class SelectedChannelModel:ITargetObjectProvider<Channel>
    {
        public event EventHandler CurrentChannelChanged = delegate { };
        private Channel currentChannel;
        public Channel CurrentChannel
        {
            get { return currentChannel; }
            set
            {
                currentChannel = value;
                CurrentChannelChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Ignores both arguments and returns CurrentChannel, which is null until a channel has
        /// been set.
        /// </summary>
        public Channel GetObject(Channel type, object indicator = null)
        {
            return CurrentChannel;
        }
    }
}
