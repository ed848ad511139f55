namespace Welbetor.LS.ICM.Devices.DeviceInterface.SS2K
{
    // The SS2000 handling unit's channels and states, with the names the program uses (NotConnected:
    // the stand-in's answer for a unit that is not mounted).

    /// <summary>ガスミキサーのコントローラー</summary>
    public enum GasMixerControllerCh { Ch1, Ch2, Ch3 }

    /// <summary>ガスミキサーの流量チャンネル</summary>
    public enum GasMixerFlowCh { Ch1, T_CONT }

    /// <summary>電磁弁</summary>
    public enum SolenoidValveCh { Container1 }

    /// <summary>デジタルセンサー</summary>
    public enum DigitalSensorID { DS6, DS7, DS11, DS15 }

    /// <summary>アナログセンサー</summary>
    public enum AnalogSensorID { AS1 }

    /// <summary>冷却ファン</summary>
    public enum CoolingFanCh { Ch5, Ch6 }

    /// <summary>サンプルラックの位置の種類</summary>
    public enum SampleRackType { FBPosition, BlockSpace, NormalSpace, MicroSpace }

    /// <summary>ペルチェの状態</summary>
    public enum PeltierStatus { HeatSinkOverheating, NotConnected }

    /// <summary>冷却ファンの状態</summary>
    public enum CoolingFanStatus { AbnormalEnd, NotConnected }

    /// <summary>ディスペンサーの X 位置</summary>
    public enum DispenserXPosition { FilterReplace }

    /// <summary>ディスペンサーの Y 位置</summary>
    public enum DispenserYPosition { FilterReplace }
}
