/*
 * Declares three enumerations for the viewer: ViewerIndex, ViewerMode and ViewerTabSelection. Each
 * member is given an explicit integer, so a value that is stored or compared keeps its number even
 * if members are reordered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using Microsoft.Practices.ServiceLocation;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Util;
using Welbetor.LS.ICM.Jobs.UnitTask;
using Welbetor.LS.ICM.OperationWindowICM.Messenger.Result;
using Welbetor.LS.ICM.OperationWindowICM.Controls.UIElement.DialogCalibration;
using Welbetor.LS.ICM.OperationWindowICM.Messenger;
using Welbetor.LS.ICM.OperationWindowICM.ActionListMakers;
using DeviceController = Welbetor.LS.ICM.Infra.DevicesCommunication.DeviceController;
using CaptureDeviceModels = Welbetor.LS.ICM.Models.CaptureDevice;
using CaptureDeviceInterface = Welbetor.LS.ICM.Infra.DeviceInterface.CaptureDevice;
using PositioningDeviceInterface = Welbetor.LS.ICM.Infra.DeviceInterface.PositioningDevice;

namespace Welbetor.LS.ICM.OperationWindowICM
{
    public enum ViewerIndex
    {
        T = 0,
        W = 1,
        A = 2,
        F = 3,
        Z = 4,
    }

    /// <summary>
    /// Preview is 0, so a ViewerMode field that was never set reads as Preview.
    /// </summary>
    public enum ViewerMode
    {
        Preview = 0,
        MeasurementResult = 1,
        MeasurementResultOffline = 2,
    }

    /// <summary>
    /// Values run from 0 through 8 with no gaps, so a plain int in that range casts directly to a
    /// named member.
    /// </summary>
    public enum ViewerTabSelection
    {
        ImageView = 0,
        ZStack = 1,
        Channel = 2,
        Area = 3,
        WellPlate = 4,
        ThreeD = 5,
        Thumbnail = 6,
        PastMap = 7,
        Measurement = 8,
    }
}
