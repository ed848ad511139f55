/*
 * CheckMotors moves the XY stage by CheckXYPulse on each axis and Z by CheckZPulse, reads the
 * positions back, and records one MotorCheckItem per axis. It then returns each axis to where it
 * started. Results is replaced as a new list only after all three axes are checked.
 * MoveZToAfSearchTopLimit moves Z to the pulse value from MotorSetting.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.View;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// モーターの確認の項目: XY ステージと Z モーターを動かして、読み返した位置が動かした位置と合うか
    /// を見る。層合わせの AF サーチ上限(モーター設定)へ Z を動かす。
    /// </summary>
    public class MotorViewModel : ViewModelBase
    {
        private readonly IDeviceManageable deviceManager;
        private List<MotorCheckItem> results = new List<MotorCheckItem>();

        public MotorViewModel(EquipmentProvider equipmentProvider, EquipmentConfiguration config, MotorSetting setting, IDeviceManageable deviceManager)
        {
            this.EquipmentProvider = equipmentProvider;
            this.Specification = config.MotorsSpecification;
            this.Setting = setting;
            this.deviceManager = deviceManager;
        }

        public EquipmentProvider EquipmentProvider { get; }

        /// <summary>モーターの分解能</summary>
        public MotorsSpecification Specification { get; }

        public MotorSetting Setting { get; }

        /// <summary>確認に使う XY の移動量[pulse]</summary>
        public int CheckXYPulse { get; set; } = 10000;

        /// <summary>確認に使う Z の移動量[pulse]</summary>
        public int CheckZPulse { get; set; } = 10000;

        /// <summary>最後の確認の結果</summary>
        public List<MotorCheckItem> Results
        {
            get { return results; }
            private set
            {
                results = value;
                RaisePropertyChanged("Results");
            }
        }

        /// <summary>
        /// 今の位置から X, Y, Z を動かして読み返し、元の位置に戻す
        /// </summary>
        public void CheckMotors()
        {
            var stage = this.deviceManager.DeviceStage;
            var z = this.deviceManager.DeviceZMotor;
            var list = new List<MotorCheckItem>();
            // Stage 0's position is read as an array, with element 0 used as X and element 1 as Y.
            var start = stage.GetMove(0);
            // Both axes move in one call. For example, a start of (5000, -2000) with 10000 pulses
            // targets (15000, 8000).
            stage.SetMove(0, start[0] + this.CheckXYPulse, start[1] + this.CheckXYPulse);
            var moved = stage.GetMove(0);
            list.Add(new MotorCheckItem("X", start[0] + this.CheckXYPulse, moved[0]));
            list.Add(new MotorCheckItem("Y", start[1] + this.CheckXYPulse, moved[1]));
            // The stage returns to its start before Z is checked.
            stage.SetMove(0, start[0], start[1]);

            int startZ = z.GetMove();
            z.SetMove(startZ + this.CheckZPulse);
            // The target is compared with the read-back Z, and Z is then returned to its start.
            list.Add(new MotorCheckItem("Z", startZ + this.CheckZPulse, z.GetMove()));
            z.SetMove(startZ);
            // A new list is assigned so that change notification fires and the view rebinds.
            this.Results = list;
        }

        /// <summary>Z を層合わせの AF サーチ上限へ動かす</summary>
        public void MoveZToAfSearchTopLimit()
        {
            this.deviceManager.DeviceZMotor.SetMove(this.Setting.AfSearchTopLimit_pulse);
        }

        private RelayCommand checkMotorsCommand;
        public ICommand CheckMotorsCommand
        {
            get { return checkMotorsCommand ?? (checkMotorsCommand = new RelayCommand(CheckMotors)); }
        }

        private RelayCommand moveZToAfSearchTopLimitCommand;
        public ICommand MoveZToAfSearchTopLimitCommand
        {
            get { return moveZToAfSearchTopLimitCommand ?? (moveZToAfSearchTopLimitCommand = new RelayCommand(MoveZToAfSearchTopLimit)); }
        }
    }

    /// <summary>
    /// モーター1軸の確認の結果
    /// </summary>
    public class MotorCheckItem
    {
        public MotorCheckItem(string name, int target_pulse, int actual_pulse)
        {
            Name = name;
            Target_pulse = target_pulse;
            Actual_pulse = actual_pulse;
            // The result is fixed at construction and needs an exact match, so being one pulse off
            // gives NG.
            Result = target_pulse == actual_pulse ? MotorResult.OK : MotorResult.NG;
        }

        public string Name { get; }

        public int Target_pulse { get; }

        public int Actual_pulse { get; }

        public MotorResult Result { get; }
    }
}
