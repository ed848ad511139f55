namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Algorithm of the affine parameter calculation (AffineCalculateParameter.Algorithm holds its
    /// name).
    /// </summary>
    public enum AffineAlgorithm
    {
        Ver2,
        RemoveOutlier,
    }

    /// <summary>
    /// How the bead image is binarized in the affine parameter calculation
    /// (AffineCalculateParameter.ThresholdMode holds its name; "Ogma" is the default).
    /// </summary>
    public enum ThresholdMode
    {
        Ogma,
        Mean,
        ShapeModeAndConnectionMode,
    }
}
