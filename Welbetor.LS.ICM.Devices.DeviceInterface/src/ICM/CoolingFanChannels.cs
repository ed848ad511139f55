namespace Welbetor.LS.ICM.Devices.DeviceInterface.ICM
{
    /// <summary>温調(TC)側の冷却ファン</summary>
    public enum ETCCoolingFanChNum { ETCCoolingFan1, ETCCoolingFan2, ETCCoolingFan3, InnerFan, SampleBox, TotalBox }

    /// <summary>ユーティリティボックス(UB)側の冷却ファン</summary>
    public enum EUBCoolingFanChNum { UBCoolingFan1, UBCoolingFan2, DoorFan, InnerFlowFan }
}
