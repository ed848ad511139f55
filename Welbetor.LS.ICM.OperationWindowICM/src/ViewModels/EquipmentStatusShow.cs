namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Which status panels the equipment status shows (each also needs its unit mounted).
    /// </summary>
    public class EquipmentStatusShow
    {
        public bool IsTemperatureControl { get; set; } = true;
        public bool IsCO2Control { get; set; } = true;
        public bool IsHumidityControl { get; set; } = true;
        public bool IsWaterImmersion { get; set; } = true;
    }
}
