/*
 * Declares the mode enums for the map and well-plate controls and a three-step scale choice. Every
 * member has an explicit value starting at 0.
 */
#region namespace

using System.Windows;
using System.Windows.Controls;

using Microsoft.Practices.ServiceLocation;

using Welbetor.LS.ICM.CoreEngine;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Messenger;
using Welbetor.LS.ICM.Util;

#endregion

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public enum AreaMode
    {
        MapView = 0,
        PastMapViewer = 1,
    }

    /// <summary>
    /// The member names S1, S5 and S10 are not their values. The stored values are 0, 1 and 2.
    /// </summary>
    public enum EScaleStep
    {
        S1 = 0,
        S5 = 1,
        S10 = 2,
    }

    public enum MapControlMode
    {
        FieldOverView = 0,
        MapView = 1,
        PastMapViewer = 2,
    }

    public enum MapMode
    {
        OneClick = 0,
        Map = 1,
        RecSet = 2,
    }

    public enum WellPlateMode
    {
        ControlPannel = 0,
        Viewer = 1,
    }
}
