/*
 * Declares AFExecMode, the execution modes for the panel's commands, numbered 0 through 6.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using Microsoft.Practices.ServiceLocation;
using Welbetor.LS.ICM.CoreEngine;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.CoreEngine.Function;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Actions.AcquireAction;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Util;
using Welbetor.LS.ICM.Jobs.UnitTask;
using Welbetor.LS.ICM.Jobs.UnitTask.Global;
using Welbetor.LS.ICM.OperationWindowICM.Messenger.Result;
using Welbetor.LS.ICM.OperationWindowICM.Controls.UIElement.DialogCalibration;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.OperationWindowICM.Messenger;
using Welbetor.LS.ICM.OperationWindowICM.ActionListMakers;
using System.Timers;
using Utility;
using System.Windows.Threading;

using ActionListMaker = Welbetor.LS.ICM.Actions.ActionListMaker;
using MovementAction = Welbetor.LS.ICM.Actions.MovementAction;
using DeviceController = Welbetor.LS.ICM.Infra.DevicesCommunication.DeviceController;
using PositioningDeviceModels = Welbetor.LS.ICM.Models.PositioningDevice;
using PositioningDeviceInterface = Welbetor.LS.ICM.Infra.DeviceInterface.PositioningDevice;
using Action = System.Action;
using Welbetor.LS.ICM.ActionList;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Values are explicit and contiguous from 0 to 6. Code that switches on them, or stores them
    /// as integers, sees the same numbers whatever the member order.
    /// </summary>
    public enum AFExecMode
    {
        /// <summary>
        /// SendParams is 0, so a default-initialized AFExecMode field holds SendParams rather than
        /// any field, area or well target.
        /// </summary>
        SendParams = 0,
        CurrentField = 1,
        CurrentArea = 2,
        CurrentWell = 3,
        AFZero = 4,
        WellCenter = 5,
        CheckSampleHolder = 6,
    }
}
