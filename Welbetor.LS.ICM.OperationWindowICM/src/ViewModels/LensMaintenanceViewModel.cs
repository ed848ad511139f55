/*
 * Holds the bindable state of a lens maintenance screen: a lens name, a message, a to-do text and
 * a mode. Every setter stores its value and raises a change notification under the property's own
 * name, even when the value has not changed.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.VisualBasic.Devices;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using System.IO.Ports;


using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.CoreEngine;

using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class LensMaintenanceViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private string lensName;
        public string LensName
        {
            get
            {
                return lensName;
            }
            set
            {
                lensName = value;
                base.RaisePropertyChanged("LensName");
            }
        }

        private string message;
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                base.RaisePropertyChanged("Message");
            }
        }

        private string toDo;
        public string ToDo
        {
            get
            {
                return toDo;
            }
            set
            {
                toDo = value;
                base.RaisePropertyChanged("ToDo");
            }
        }

        /// <summary>
        /// The mode starts as Maintenance until a caller assigns another ELensMainteMode value.
        /// </summary>
        private ELensMainteMode lensMainteMode = ELensMainteMode.Maintenance;
        public ELensMainteMode LensMainteMode
        {
            get
            {
                return lensMainteMode;
            }
            set
            {
                lensMainteMode = value;
                base.RaisePropertyChanged("LensMainteMode");
            }
        }

        public LensMaintenanceViewModel()
        {
        }
    }
}
