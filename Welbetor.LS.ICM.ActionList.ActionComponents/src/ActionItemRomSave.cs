/*
 * Persists the utility device's memory by calling SaveMemory in Exec. DeviceUtility must be set
 * beforehand. Exceptions are rethrown, and base.Exec() is returned on success.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// パラメータ保存アクションアイテム 
    /// </summary>
    public class ActionItemRomSave : ActionItem
    {
        /// <summary>
        /// ユーティリティデバイス 
        /// </summary>
        private IUtility deviceUtility;

        /// <summary>
        /// ユーティリティデバイス 
        /// </summary>
        public IUtility DeviceUtility
        {
            get
            {
                return this.deviceUtility;
            }
            set { this.deviceUtility = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemRomSave()
        {

        }

        /// <summary>
        /// アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            try
            {
                // The index is not used; only the save is performed.
                this.DeviceUtility.SaveMemory();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return base.Exec();
        }
    }
}
