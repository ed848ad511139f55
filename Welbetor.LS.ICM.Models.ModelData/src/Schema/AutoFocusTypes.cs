namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Where the laser AF takes its focus: at the current position, from the well's center, from
    /// the neighbouring field, on a virtual well grid (plates of 96 wells or more), or predicted
    /// from the focus already measured.
    /// </summary>
    public enum LaserAFType
    {
        CurrentPosition,
        UseCenter,
        UseNeighbor,
        WellVirtual,
        Prediction,
    }

    /// <summary>
    /// Where the image AF (software focus) takes its focus: at the current position, from three
    /// points of the well, or from the neighbouring field.
    /// </summary>
    public enum ImageAFType
    {
        CurrentPosition,
        use3point,
        useneighbor,
    }
}
