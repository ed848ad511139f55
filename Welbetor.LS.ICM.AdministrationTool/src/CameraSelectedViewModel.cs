/*
 * Drives a camera chooser. SetSource fills the list with one item per camera port given, then
 * picks the entry whose camera name, grabber name and image rotation match the source, falling
 * back to a shared Manual entry whose Camera is null. While SetSource runs, a flag keeps the
 * SelectedCamera setter from invoking UpdateCameraSettingAction, so only later selections reach
 * that callback. Maintenance mode keeps the Manual entry in the list; leaving it removes Manual
 * unless Manual is the current selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{

    public class CameraSelectorViewModel : ViewModelBase
    {
        ObservableCollection<CameraSelectorItemViewModel> cameraList = new ObservableCollection<CameraSelectorItemViewModel>();
        /// <summary>
        /// Set only while SetSource runs, so the selection made during loading is not reported to
        /// UpdateCameraSettingAction.
        /// </summary>
        bool susspendUpdateCameraSettingAction;

        bool isMaintenanceMode;
        public bool IsMaintenanceMode
        {
            get { return isMaintenanceMode; }
            set
            {
                isMaintenanceMode = value;
                RaisePropertyChanged("IsMaintenanceMode");
                if (isMaintenanceMode)
                {
                    AddManualMode();
                }
                else
                {
                    RemoveManualMode();
                }
            }
        }


        public ObservableCollection<CameraSelectorItemViewModel> CameraList
        {
            get { return cameraList; }
            set {
                cameraList = value;
                RaisePropertyChanged("CameraList");
            }
        }

        CameraSelectorItemViewModel selectedCamera;
        public CameraSelectorItemViewModel SelectedCamera
        {
            get { return selectedCamera; }
            set { 
                selectedCamera = value;
                RaisePropertyChanged("SelectedCamera");

                // Assignments from SetSource arrive with the flag set and skip the callback; any
                // other assignment, including null, runs it.
                if (!susspendUpdateCameraSettingAction)
                {
                    UpdateCameraSettingAction(selectedCamera);
                }
            }
        }

        public bool HasManualMode
        {
            get { return CameraList.Contains(CameraSelectorItemViewModel.manual_mode); }
        }

        /// <summary>
        /// Starts as a no-op, so the setter can invoke it before a caller supplies a real action.
        /// </summary>
        Action<CameraSelectorItemViewModel> updateCameraSettingAction = (selectedItem) => { };
        public Action<CameraSelectorItemViewModel> UpdateCameraSettingAction
        {
            get { return updateCameraSettingAction; }
            set { 
                updateCameraSettingAction = value;
                RaisePropertyChanged("UpdateCameraSettingAction");
            }
        }

        public void SetSource(CameraPortInformation source, List<CameraPortInformation> useCameraList)
        {
            susspendUpdateCameraSettingAction = true;

            // Existing items are cleared and rebuilt from useCameraList; a null list leaves the
            // list empty apart from any Manual entry added below.
            CameraList.Clear();
            if (useCameraList != null)
            {
                foreach (var camera in useCameraList)
                {
                    var item = new CameraSelectorItemViewModel { Camera = camera };
                    CameraList.Add(item);
                }
            }

            var selectedCameraView = GetSelectedCameraPortInformation(source);
            // No known camera matched or maintenance mode is on, so Manual is added before being
            // selected; otherwise the selection would not be in the list.
            if (selectedCameraView == CameraSelectorItemViewModel.manual_mode || isMaintenanceMode)
            {
                AddManualMode();
            }
            SelectedCamera = selectedCameraView;
            susspendUpdateCameraSettingAction = false;
        }

        private CameraSelectorItemViewModel GetSelectedCameraPortInformation(CameraPortInformation source)
        {
            var cameraSetting = CameraSelectorItemViewModel.manual_mode;
            foreach (var viewModel in CameraList)
            {
                // IsManual is checked first so that the Manual entry, whose Camera is null, is
                // skipped rather than dereferenced; the first item with equal camera name, grabber
                // name and image rotation wins.
                if (!viewModel.IsManual &&
                    source.CameraParameter.Camera.Name == viewModel.Camera.CameraParameter.Camera.Name &&
                    source.CameraParameter.Grabber.Name == viewModel.Camera.CameraParameter.Grabber.Name &&
                    source.CameraParameter.ImageRotation.Equals(viewModel.Camera.CameraParameter.ImageRotation))
                {
                    cameraSetting = viewModel;
                    break;
                }
            }
            return cameraSetting;
        }

        private void AddManualMode()
        {
            // The check keeps Manual from appearing twice when maintenance mode is switched on
            // while it is already listed.
            if (!CameraList.Contains(CameraSelectorItemViewModel.manual_mode))
            {
                CameraList.Add(CameraSelectorItemViewModel.manual_mode);
                RaisePropertyChanged("HasManualMode");
            }
        }

        private void RemoveManualMode()
        {
            // Manual stays while it is selected, since removing it would leave SelectedCamera
            // pointing at an item absent from the list.
            if (SelectedCamera != CameraSelectorItemViewModel.manual_mode)
            {
                CameraList.Remove(CameraSelectorItemViewModel.manual_mode);
                RaisePropertyChanged("HasManualMode");
            }        
        }
    }


    public class CameraSelectorItemViewModel : ViewModelBase
    {
        CameraPortInformation camera;
        public CameraPortInformation Camera
        {
            get { return camera; }
            set { 
                camera = value;
                RaisePropertyChanged("Camera");
                RaisePropertyChanged("Name");
                RaisePropertyChanged("IsManual");
            }
        }

        public string Name
        { 
            get {
                // A null camera marks the Manual entry, so it is named Manual instead of reading
                // camera parameters.
                if (camera == null)
                {
                    return "Manual";
                }
                return camera.CameraParameter.Camera.Name.ToString(); }
        }

        public bool IsManual
        {
            get { return camera == null; }
        }

        /// <summary>
        /// One shared instance stands for Manual everywhere; Contains, Remove and the equality
        /// tests above compare against this exact object.
        /// </summary>
        public static CameraSelectorItemViewModel manual_mode = new CameraSelectorItemViewModel();
    }
}
