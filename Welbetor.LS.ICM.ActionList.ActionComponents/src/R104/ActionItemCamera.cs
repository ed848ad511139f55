using System;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models.R104;

namespace Welbetor.LS.ICM.ActionList.ActionComponents.R104
{
    /// <summary>
    /// The camera steps of one image of the selected channel, on the acquisition that ActionItemCH
    /// has prepared (BeginSetCameraParameter).
    /// </summary>
    public abstract class ActionItemCameraBase : ActionItem
    {
        public SelectedChannelModel ChannelModel { get; set; }

        public ImageAcquisition ImageAquisition { get; set; }
    }

    /// <summary>
    /// Waits until the camera parameters of the channel are set.
    /// </summary>
    public class ActionItemCameraParamChecker : ActionItemCameraBase
    {
        public override ExecResult Exec(int index)
        {
            this.ImageAquisition.EndSetCameraParameter(this.ChannelModel.CurrentChannel);
            return base.Exec();
        }
    }

    /// <summary>
    /// Exposes one image (it is transferred by ActionItemImageTransfer).
    /// </summary>
    public class ActionItemCameraExposure : ActionItemCameraBase
    {
        public override ExecResult Exec(int index)
        {
            this.ImageAquisition.ExposureStart(this.ChannelModel.CurrentChannel);
            return base.Exec();
        }
    }

    /// <summary>
    /// Sets the channel's live parameters at once and hands on the highest frame rate the camera
    /// can then deliver: one frame per exposure or per transfer, whichever is longer.
    /// </summary>
    public class ActionItemCameraMaxFPSGetter : ActionItemCameraBase
    {
        public Action<double> FPSObtained { get; set; }

        public override ExecResult Exec(int index)
        {
            var channel = this.ChannelModel.CurrentChannel;
            this.ImageAquisition.BeginSetCameraParameter(channel, true);
            var property = channel.CameraSetting.Camera.IProperty;
            double frameTime_us = Math.Max((double)property.ExposureTime_us, property.FrameTranceferTime_us);
            this.FPSObtained(frameTime_us > 0 ? 1e6 / frameTime_us : 0);
            return base.Exec();
        }
    }
}
