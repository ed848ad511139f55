/*
 * Declares an MVVM view model for measurement settings that has only an empty constructor, so it
 * carries no state or behaviour of its own.
 */
using System.Windows;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Analysis;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.ViewModels;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Devices.DeviceManager;
using System.IO.Compression;
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MeasurementSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public MeasurementSettingViewModel()
        {
        }
    }
}
