using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Sets the excitation intensity of the channel's light source without switching it (laser:
    /// the beam combiner's intensity, kept in the beam model; lamp: the bright field intensity,
    /// rounded half up as ActionItemCH does).
    /// </summary>
    public class ActionItemExciterIntensity : ActionItem
    {
        private Channel changeChannel;

        public AliasObject<Channel> CurrentChannelAlias { get; set; }

        /// <summary>A set alias wins over the directly assigned channel.</summary>
        public Channel ChangeChannel
        {
            get { return CurrentChannelAlias == null ? this.changeChannel : CurrentChannelAlias.Target; }
            set { this.changeChannel = value; }
        }

        public BeamModel BeamModel { get; set; }

        public IBeam DeviceBeamCombiner { get; set; }

        public IBrightField DeviceBF { get; set; }

        public override ExecResult Exec(int index)
        {
            Channel channel = this.ChangeChannel;
            if (channel.LightSource.Type == LightSourceType.Laser)
            {
                int lightSourceIndex = channel.LightSource.LightSourceIndex;
                this.DeviceBeamCombiner.SetIntensity(lightSourceIndex, (float)channel.LightSource.Power);
                this.BeamModel.Beams[lightSourceIndex].Power = channel.LightSource.Power;
            }
            else if (channel.LightSource.Type == LightSourceType.Lamp)
            {
                this.DeviceBF.SetIntensity((int)(channel.LightSource.Power + 0.5m));
            }
            return base.Exec();
        }
    }
}
