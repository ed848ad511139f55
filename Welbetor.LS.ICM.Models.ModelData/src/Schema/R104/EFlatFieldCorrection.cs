/*
 * Selects how flat-field correction is obtained: normal (0) or calibration (1).
 */
namespace Welbetor.LS.ICM.Models.ModelData.Schema.R104
{
    /// <summary>
    /// フラットフィールド補正の取得方法指定
    /// </summary>
    public enum EFlatFieldCorrection
    {
        Normal = 0,
        Calibration = 1,
    }
}
