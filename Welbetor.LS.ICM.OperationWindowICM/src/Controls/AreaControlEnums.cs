/*
 * Declares the enums for the area and map controls: the area mode, the map interaction mode, the
 * map control mode and the scale step.
 */
using System.Windows.Controls;
using System.Windows;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public enum AreaMode
    {
        MapView,
        PastMapViewer,
    }

    public enum MapMode
    {
        OneClick,
        Map,
        RecSet,
    }

    /// <summary>
    /// MapControlMode repeats MapView and PastMapViewer from AreaMode and adds FieldOverView; they
    /// are separate types, so the values do not convert by name.
    /// </summary>
    public enum MapControlMode
    {
        FieldOverView,
        MapView,
        PastMapViewer,
    }

    public enum EScaleStep
    {
        /// <summary>
        /// 1倍
        /// </summary>
        S1,

        /// <summary>
        /// 5倍
        /// </summary>
        S5,

        /// <summary>
        /// 10倍
        /// </summary>
        S10,
    }
}
