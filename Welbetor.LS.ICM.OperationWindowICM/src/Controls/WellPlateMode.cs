/*
 * Declares the three modes a well plate control can run in.
 */
using System.Windows.Controls;
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public enum WellPlateMode
    {
        ControlPannel,
        Viewer,
        PreAF,
    }
}
