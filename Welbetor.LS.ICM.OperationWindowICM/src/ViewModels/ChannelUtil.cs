using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Channel helpers of the channel settings and presets: the equipment's emission filters for a
    /// channel (the calibration updater's channel helpers), and renumbering and checking a channel
    /// list against the equipment.
    /// </summary>
    public class ChannelUtil : Welbetor.LS.ICM.CalibrationProtocolUpdater.ChannelUtil
    {
        public ChannelUtil(EquipmentConfiguration config) : base(config)
        {
        }

        /// <summary> Numbers the channels 1, 2, ... in list order and renames them after it. </summary>
        public static void UpdateChannelsNumber(ChannelList channels)
        {
            ChannelSettingViewModel.UpdateChannelNumberAndName(channels);
        }

        /// <summary>
        /// The channels this equipment can acquire with the current objective lens, numbered
        /// again; the list's laser enhancement and shutter management are kept.
        /// </summary>
        public static ChannelList CheckAndUpdateChannels(ChannelList channels, EquipmentProvider equipment, UserSetting setting)
        {
            var filtered = MainViewModel.Current.ChannelAcquisitionSettingViewModel.GetFilteredChannels(channels.ToList(), equipment, setting);
            var result = new ChannelList { DoLaserEnhancement = channels.DoLaserEnhancement, DoShutterManagement = channels.DoShutterManagement };
            result.AddRange(filtered);
            return result;
        }
    }
}
