/*
 * Switches laser enhancement on the beam device according to DoLaserEnhancement, then returns the
 * base class result; the index is not used.
 */
using System;

using Welbetor.LS.ICM.Models.ModelData;

using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;








namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    public class ActionItemICMLaserEnhancement : ActionItem
    {
        /// <summary>
        /// レーザー強調モード
        /// </summary>
        public bool DoLaserEnhancement { get; set; }

        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        IBeam deviceBeam = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IBeam DeviceBeam
        {
            get { return deviceBeam; }
            set { deviceBeam = value; }
        }

        public ActionItemICMLaserEnhancement()
            : base()
        {
        }

        public override ExecResult Exec(int index)
        {
            try
            {
                // True is sent as 1 and false as 0, and any exception from the device is rethrown.
                DeviceBeam.SetLaserEnhancement(((DoLaserEnhancement == true) ? (int)1 : 0));
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return base.Exec();
        }
    }
}
