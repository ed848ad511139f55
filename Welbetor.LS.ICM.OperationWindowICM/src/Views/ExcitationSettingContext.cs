namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Why the excitation command is run from a view. The value is handed to
    /// MainCommands.StartExcitation as its int parameter; it is no light-source index, so the
    /// command starts no light source for it.
    /// </summary>
    public enum ExcitationSettingContext
    {
        /// <summary>Closing a setting window: only the light source is closed.</summary>
        CloseOnlyLightSource = -1,
    }
}
