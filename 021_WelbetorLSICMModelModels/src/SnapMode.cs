namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Position in Z used for a single snap.
    /// </summary>
    public enum SnapMode
    {
        Center,
        Top,
        Bottom,
    }
}
