namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// The cleaning of an incubator (the stage's, or the collection side's sample rack) that holds
    /// the cleaning attachment. A device that can clean its incubator offers it; no device of this
    /// program has such a command, so none implements it.
    /// </summary>
    public interface IIncubatorFunction
    {
        void Clean();
    }
}
