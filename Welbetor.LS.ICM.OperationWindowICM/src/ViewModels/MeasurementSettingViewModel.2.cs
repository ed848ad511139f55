/*
 * Declares the measurement-setting view-model as a ViewModelBase subclass that holds no fields,
 * properties or behavior beyond a parameterless constructor.
 */
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageProcessingLib;
using Welbetor.LS.ICM.Model.Comparers;
using Welbetor.LS.ICM.Builders;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.View.DrawProcessing;
using Welbetor.LS.ICM.View.Service.Messages;
using Welbetor.LS.ICM.View;
using Welbetor.LS.ICM.Service.Utilities;
using Welbetor.LS.ICM.Service;
using System.Runtime.CompilerServices;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Models.ModelData.Comparers;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Common;
using Welbetor.LS.ICM.DBManager.ProductRecord;
using Welbetor.LS.ICM.DBManager.SettingProfile;
using Welbetor.LS.ICM.DBManager.SettingProfileAssignment;
using Welbetor.LS.ICM.DBManager.MeasurementRecord;
using Welbetor.LS.ICM.OperationWindowICM.Base;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Config;
using Welbetor.LS.ICM.View.Process;
using Microsoft.Win32;
using Welbetor.LS.ICM.Devices.DevicesCommunication.Message.Class;
using System.ComponentModel.DataAnnotations;
using Welbetor.LS.ICM.Service.DataBaseHelperService;
using Welbetor.LS.ICM.Service.OperationWindowHelperService;
using Welbetor.LS.ICM.ImagingWorksLib.Measurement;
using Welbetor.LS.ICM.ImagingWorksLib.Measurement.Progress;
using Welbetor.LS.ICM.ImagingWorksLib.Measurement.BandCamera;
using Welbetor.LS.ICM.View.Component;
using System.Windows.Threading;
using Welbetor.LS.ICM.View.Process.FrameGrouping;
using Common.Utility;
using Welbetor.LS.ICM.View.Process.SaveImage;
using CE.ViewModels.FrameViewModels;
using Welbetor.LS.ICM.ViewModels.FrameViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Inherits property-change notification from ViewModelBase, so any bound properties added here
    /// can raise RaisePropertyChanged for views without further plumbing.
    /// </summary>
    public class MeasurementSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// The constructor body is empty, so all setup is left to the ViewModelBase base
        /// constructor and creating an instance touches no devices, settings or messages.
        /// </summary>
        public MeasurementSettingViewModel()
        {
        }

    }
}
