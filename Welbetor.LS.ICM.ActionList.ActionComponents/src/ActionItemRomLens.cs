/*
 * Reads each configured objective lens's stored values from the utility device by revolver
 * position and writes them onto the lens object. ObsPlus is converted from Z pulses to an absolute
 * mm origin, and offsets X and Y are converted from stage pulses to µm. Each lens has its own
 * error handling, so the loop continues after a failing lens. Device command errors raise
 * LENS_ROM_INITIALIZ_EERROR naming the lens ID and product name, and other errors are only logged.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// EEPROMから対物レンズの保存情報を読み込むアクション
    /// </summary>
    public class ActionItemRomLens : ActionItem
    {
        private EquipmentConfiguration equipmentConfiguration;
        private IUtility deviceUtility;

        /// <summary>
        /// 機器構成管理クラス
        /// </summary>
        public EquipmentConfiguration EquipmentConfiguration
        {
            get
            {
                return this.equipmentConfiguration;
            }
            set { this.equipmentConfiguration = value; }
        }

        /// <summary>
        /// ユーティリティデバイスクラス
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
        public ActionItemRomLens()
        {
        }

        /// <summary>
        /// アクションアイテム実行関数
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            try
            {
                // Declared outside the loop's try so the log message can name the position that
                // failed.
                int lensNum = 0;
                List<ObjectiveLens> lensError = new List<ObjectiveLens>();
                foreach (ObjectiveLens lens in this.equipmentConfiguration.ObjectiveLenses)
                {
                    // The revolver position, not the lens ID, selects the stored entry.
                    lensNum = lens.RevolverPosition.Value;
                    try
                    {
                        //観察光学系原点of対物レンズ
                        int readValue = this.DeviceUtility.GetObjLensObsPlus(lensNum);
                        // A negative value leaves ObserveOrignAbs_mm unchanged; if MicronParPulse
                        // were 0.1, a value of 2000 would give 200 µm, stored as 0.2 mm.
                        if (readValue >= 0)
                        {
                            lens.ObserveOrignAbs_mm = readValue * ZPositionMotorWrap.MicronParPulse / 1000.0M;
                        }

                        //水平方向X接眼補正値of対物レンズ
                        readValue = this.DeviceUtility.GetObjLensOffsetX(lensNum);
                        // Offsets are taken as read with no sign check, so negative pulses give
                        // negative µm.
                        lens.OffsetX_um = readValue * FieldStageWrap.MicronParPulse;

                        //水平方向Y接眼補正値of対物レンズ
                        readValue = this.DeviceUtility.GetObjLensOffsetY(lensNum);
                        lens.OffsetY_um = readValue * FieldStageWrap.MicronParPulse;
                    }
                    catch (RemoteDeviceBaseCommandException rdbce)
                    {
                        // Raises the lens ROM error with the lens ID and product name and the
                        // device message, then moves on to the next lens.
                        Provider.Current.RaiseError(
                            AlarmDefines.LENS_ROM_INITIALIZ_EERROR,
                            true, null, null, new string[] { "#" + lens.ID.ToString() + "  '" +
                                lens.ProductInformation.Name + "'" }, null, rdbce.Message);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with the revolver position and the loop goes
                        // on.
                        Provider.Current.WriteLog(new OperationLog()
                        {
                            Information = "Lens " + lensNum.ToString() + " EEPROM Read Error :" + ex.Message
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for errors outside the per-lens handling, for example while
                // enumerating ObjectiveLenses.
                throw ex;
            }

            return base.Exec();
        }
    }
}
