/*
 * Captures the current device settings, reloads the device memory, writes a chosen subset of the
 * captured values back, saves, and then restores the rest. When TemperatureControlMounted is true
 * it records each SSR channel's on state and target temperature. In every case it records the
 * stage speed, the laser thresholds, the mechanical origin pulses and the per-lens offsets, all
 * before LoadMemory is called. Mode picks which snapshot is written between LoadMemory and
 * SaveMemory. After the save, the SSR settings and stage speed are restored, and both the laser
 * and origin/lens snapshots are written once more.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// 拡張系カメラ用パラメータ保存アクションアイテム
    /// </summary>
    public class ActionItemICMRomSave : ActionItem
    {
        /// <summary>
        /// サーモコントロール対象数
        /// </summary>
        public int PidCountrolerCount { get; set; } = 6;

        /// <summary>
        /// レーザ数
        /// </summary>
        public int LaserChannelCount { get; set; } = 4;

        /// <summary>
        /// 計測位置数
        /// </summary>
        public int LensPosCount { get; set; } = 6;

        /// <summary>
        /// モードの設定
        /// </summary>
        public ESaveMemoryMode Mode { get; set; } = ESaveMemoryMode.Lens;

        /// <summary>
        /// 温調ユニット搭載ユニットかどうか
        /// </summary>
        public bool TemperatureControlMounted { get; set; } = false;

        /// <summary>
        /// ユーティリティデバイス
        /// </summary>
        public IUtility DeviceUtility { get; set; }

        /// <summary>
        /// 温度デバイス
        /// </summary>
        public ITemperature2 DeviceTemperature { get; set; }

        /// <summary>
        /// ステージデバイス
        /// </summary>
        public IStage DeviceStage { get; set; }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemICMRomSave()
        {

        }

        /// <summary>
        /// アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            // Every device read happens before LoadMemory, so the snapshots hold the values
            // present before the load.
            try
            {
                // Stays empty when no temperature control unit is mounted, so the restore loop
                // after the save then does nothing.
                List<PIDController> pidControllers = new List<PIDController>();
                if (this.TemperatureControlMounted)
                {
                    // Channels are 1-based: with the default count of 6, channels 1 to 6 are read,
                    // and a count of 0 or less reads none.
                    for (int i = 1; i <= PidCountrolerCount; i++)
                    {
                        // The float target from the device is held as a decimal and converted back
                        // to float when it is restored.
                        var pidController = new PIDController()
                        {
                            DeviceType = EPIDControlDeviceType.SSR,
                            Ch = i,
                            ControlOn = this.DeviceTemperature.GetSSRControlOn(i),
                            TargetTemperature_degree = (decimal)DeviceTemperature.GetSSRTargetTemperature(i),
                        };
                        pidControllers.Add(pidController);
                    }
                }
                // The speed read with argument 0 is held so the same speed can be set again at the
                // end.
                int beforeSpeed = this.DeviceStage.GetSpeed(0);

                // Each tuple is (channel, low threshold, high threshold); with the default count
                // of 4 it holds channels 1 to 4.
                List<Tuple<int, int, int>> laserList = new List<Tuple<int, int, int>>();
                for (int i = 1; i <= this.LaserChannelCount; ++i)
                {
                    var item = new Tuple<int, int, int>(i, this.DeviceUtility.GetLaserThreshL(i)
                    , this.DeviceUtility.GetLaserThreshH(i));
                    laserList.Add(item);
                }

                //メカニカル原点位置
                int originX = this.DeviceUtility.GetMotorPosPulse(1, 1);
                // Motors 1 and 2, each read with second argument 1, give the X and Y origin pulses
                // that saveMechOrigin writes back.
                int originY = this.DeviceUtility.GetMotorPosPulse(2, 1);

                // レンズまるごと位置情報取得
                List<Tuple<int, int, int, int>> teachPosList = new List<Tuple<int, int, int, int>>();
                // Each tuple is (lens position, offset X, offset Y, ObsPlus) for positions 1 to
                // LensPosCount.
                for (int i = 1; i <= this.LensPosCount; ++i)
                {
                    var item = new Tuple<int, int, int, int>(i, this.DeviceUtility.GetObjLensOffsetX(i)
                    , this.DeviceUtility.GetObjLensOffsetY(i), this.DeviceUtility.GetObjLensObsPlus(i));
                    teachPosList.Add(item);
                }

                // Runs only after all snapshots are taken and before any write-back.
                DeviceUtility.LoadMemory();

                // レーザ設定の保存
                Action saveLaser = () =>
                {
                    // Low and high thresholds are written per channel in the order they were read.
                    foreach (var item in laserList)
                    {
                        this.DeviceUtility.SetLaserThreshL(item.Item1, item.Item2);
                        this.DeviceUtility.SetLaserThreshH(item.Item1, item.Item3);
                    }
                };

                // Writes back the origin pulses, then every lens position's offsets and ObsPlus
                // value.
                Action saveMechOrigin = () =>
                {
                    this.DeviceUtility.SetMotorPosPulse(1, 1, originX);
                    this.DeviceUtility.SetMotorPosPulse(2, 1, originY);

                    // レンズまるごと位置情報書き戻し
                    foreach (var item in teachPosList)
                    {
                        this.DeviceUtility.SetObjLensOffsetX(item.Item1, item.Item2);
                        this.DeviceUtility.SetObjLensOffsetY(item.Item1, item.Item3);
                        this.DeviceUtility.SetObjLensObsPlus(item.Item1, item.Item4);
                    }
                };

                // Lens mode writes the laser thresholds, not the lens positions; any Mode other
                // than these two writes nothing before SaveMemory.
                switch (this.Mode)
                {
                    case ESaveMemoryMode.MechanicalOrigin:
                        saveMechOrigin();
                        break;
                    case ESaveMemoryMode.Lens:
                        saveLaser();
                        break;
                }

                // Persists whatever was written after LoadMemory.
                this.DeviceUtility.SaveMemory();


                if (this.TemperatureControlMounted)
                {
                    //ステージヒーターのスタート（外部から）
                    foreach (PIDController controller in pidControllers)
                    {
                        // Control is switched off (0) before the target is changed, then set back
                        // to the captured on state.
                        DeviceTemperature.SetSSRControlOn(controller.Ch, 0);
                        DeviceTemperature.SetSSRTargetTemperature(controller.Ch, (float)controller.TargetTemperature_degree);
                        DeviceTemperature.SetSSRControlOn(controller.Ch, controller.ControlOn);
                    }
                }
                // Puts back the speed captured at the start.
                DeviceStage.SetSpeed(0, beforeSpeed);

                // Both snapshots are written again whatever Mode was, after SaveMemory has already
                // run.
                saveLaser();
                saveMechOrigin();
            }
            catch (Exception ex)
            {
                // Any failure ends the action with the exception; nothing captured is restored on
                // that path.
                throw ex;
            }
            // The index argument is not used; the result comes from base.Exec().
            return base.Exec();

        }
    }

}
