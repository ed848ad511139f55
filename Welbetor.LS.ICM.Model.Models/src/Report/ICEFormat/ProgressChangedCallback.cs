/*
 * Callback signature that receives an ICEXProgress value and returns nothing.
 */
namespace Welbetor.LS.ICM.Model.Models.Report.ICEFormat {
    public delegate void ProgressChangedCallback(ICEXProgress progress);
}
