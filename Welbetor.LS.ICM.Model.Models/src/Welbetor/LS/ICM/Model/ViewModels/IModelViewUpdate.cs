/*
 * Internal contract for view-model-layer objects that expose one parameterless Update call.
 * Callers can trigger a refresh without knowing the concrete type, and nothing is returned.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Welbetor.LS.ICM.Models.ModelData;

using Welbetor.LS.ICM.Model.Models;
using System.Windows;


using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.ViewModels;

using Welbetor.LS.ICM.Utility;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Devices.DeviceInterface;


namespace Welbetor.LS.ICM.Model.ViewModels
{
    internal interface IModelViewUpdate
    {
        void Update();
    }
}
