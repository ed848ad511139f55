namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// The cleaning of an incubator (the stage's, or the collection side's sample rack) that holds
    /// the cleaning attachment. A device that can clean its incubator offers it (the handling
    /// unit's incubators).
    /// </summary>
    public interface IIncubatorFunction
    {
        void Clean();
    }
}
