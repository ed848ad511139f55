/*
 * Decides whether the activation flow may run, then runs it. CanExecute always allows the initial
 * call; later calls are allowed only when the measurement status is Idle or Preview. Execute
 * builds and initializes an ActivationSettingViewModel and shows ActivationDialog only when the
 * view model asks for it. It then turns the outcome into an activation code and a close flag,
 * which it passes to ActivationCompleted. The view model is disposed when Execute returns.
 */
using System;
using System.Windows;
using Welbetor.LS.ICM.ActivationView;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class ActivationSettingCommandModel
    {
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }
        /// <summary>
        /// Defaults to a no-op so Execute can invoke it without a null check; the bool argument is
        /// the close flag computed in Execute.
        /// </summary>
        public Action<CQ1ActivationCode, bool> ActivationCompleted = (code, isforceShutDown) => { };
        public bool CanExecute(bool isinitial)
        {
            bool enabled = false;
            if (!isinitial)
            {
                // A null view model leaves the command disabled.
                if (MeasurementContextViewModel != null) enabled = (MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                                            || MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Preview);
            }
            else
            {
                enabled = true;
            }
            return enabled;
        }

        public void Execute(bool isinitial)
        {
            using (var activation = new ActivationSettingViewModel()
            {
                IsForceShowDialog = !isinitial,
                Version = VersionInfoCollecter.AssemblyFileVersion,
                InfoFolderPath = FolderUtil.GetActivationFolder(),
                LICENSE_FORMAT = CV1000DateFormat.FileNameFormat
            })
            {
                try
                {
                    // A failure here is shown in a message box and not rethrown, so the flow goes
                    // on using whatever IsShowDialog and ActivatedResult hold afterwards.
                    activation.Initialize();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());
                }

                CQ1ActivationCode code = null;
                bool isclose = false;
                if (activation.IsShowDialog)
                {
                    // show activation view if empty and forcing
                    ActivationDialog view = new ActivationDialog();
                    // On the initial run the dialog has no owner; on later runs the application's
                    // main window owns it.
                    view.Owner = (isinitial == true) ? null : Application.Current.MainWindow;
                    view.DataContext = activation;
                    view.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    var result = view.ShowDialog();
                    // Outcomes: OK with a code gives that code and no close; OK without one
                    // closes; Cancel closes only on the initial run, so a later cancel passes null
                    // and false; a null result closes.
                    if (result.HasValue && result.Value == true)
                    {
                        if (activation.ActivatedResult != null && activation.ActivatedResult is CQ1ActivationCode)
                        {
                            code = activation.ActivatedResult as CQ1ActivationCode;
                        }
                        else
                        {
                            isclose = true;
                        }
                    }
                    else if (result.HasValue && result.Value == false)
                    {
                        if (isinitial)
                        {
                            isclose = true;
                        }
                    }
                    else
                    {
                        isclose = true;
                    }
                }
                else
                {
                    // With no dialog shown, the result comes from Initialize alone.
                    if (activation.ActivatedResult != null && activation.ActivatedResult is CQ1ActivationCode)
                    {
                        code = activation.ActivatedResult as CQ1ActivationCode;
                    }
                    else
                    {
                        isclose = true;
                    }
                }
                // Runs once per Execute, before the view model is disposed.
                ActivationCompleted(code, isclose);
            }
        }
    }
}
