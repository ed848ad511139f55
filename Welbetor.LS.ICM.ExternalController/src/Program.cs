/*
 * Starts a window-less WPF application that links the internal device to the outside world until
 * its parent process ends. Startup expects exactly five arguments, builds a ConnectionManager,
 * publishes it through ConnectionManagerHolder, opens the connections and then waits
 * asynchronously for the parent to exit. When Reset or RestartSoftware has replaced the parent
 * during that wait, IsResumeMode is set and the loop waits on the relaunched process instead.
 * Every exit path, including unhandled exceptions, ends in Application.Current.Shutdown.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Util.IPC;
using Welbetor.LS.ICM.Util.Service;

namespace Welbetor.LS.ICM.ExternalController
{
    internal class Program
    {
        /// <summary>
        /// Its Serial is set from the fourth argument before any connection is made.
        /// </summary>
        private static ConfirmCertificatePolicy policy = new ConfirmCertificatePolicy();
        private const string PROGRAM_NAME = "ExternalController";
        private const int ARGUMENT_COUNT = 5;

        [STAThread]
        private static void Main()
        {

            // OnExplicitShutdown keeps the process alive with no window open; only the Shutdown
            // calls in the handlers end it.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Startup += new StartupEventHandler(AppNP_Startup);
            app.Exit += new ExitEventHandler(AppNP_Exit);
            app.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(AppNP_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            app.Run();
        }

        /// <summary>
        /// async void lets Startup return to the dispatcher while the waits run; any exception is
        /// caught here and shown.
        /// </summary>
        private static async void AppNP_Startup(object o, StartupEventArgs e)
        {
            try
            {
                if (e.Args.Count() != ARGUMENT_COUNT)
                {
                    var builder = new StringBuilder();
                    foreach (var arg in e.Args) { builder.AppendLine(arg); }
                    // The message lists every argument received, one per line, to show what was
                    // passed.
                    throw new ArgumentException(PROGRAM_NAME + ", Argument error: " + builder.ToString());
                }
                using (var mgr = new ConnectionManager())
                {
                    ConnectionManagerHolder.Instance = mgr;
                    Action<string> showMsgBox = val =>
                    {
                        // Invoke marshals the message box onto the UI thread, since error actions
                        // may fire on other threads.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            return MessageBox.Show(val);
                        });
                    };
                    Action<Exception> showException = ex =>
                    {
                        showMsgBox(ex.Message);
                    };
                    // Argument order: internal pipe address, outside host address, resume
                    // executable path, certificate serial, version string.
                    var internalAddr = e.Args[0];
                    var externalEventHostAddr = e.Args[1];
                    var resumeExeFilePath = e.Args[2];
                    policy.Serial = e.Args[3];
                    mgr.Version = e.Args[4];
                    // Connections are opened only on the first pass; later passes keep them and
                    // only swap the process waited on.
                    var isInit = true;

                    do
                    {
                        mgr.IsResumeMode = false;
                        var parentProcessWaiter = new ParentProcessWaiter();
                        if (isInit)
                        {
                            mgr.ConnectToInternalDeviceControl(internalAddr, showException);
                            mgr.RunExternalDeviceControlHost(externalEventHostAddr, showException);
                            // Version was set above, so the outside host is built in the right V1
                            // or V2 form.
                            mgr.RunInternalEventReceiverHost(showException);
                            mgr.ResumeFilePath = resumeExeFilePath;
                            isInit = false;
                            await parentProcessWaiter.WaitForParentExitAsync();
                        }
                        else
                        {
                            // Reached when a restart set IsResumeMode; waits on the process
                            // launched by that restart.
                            await parentProcessWaiter.WaitForProcess(ConnectionManagerHolder.Instance.ResumedProcess);
                        }
                    } while (mgr.IsResumeMode);

                    // Proxies are aborted and the holder cleared before the using block disposes
                    // the manager.
                    mgr.Abort();
                    ConnectionManagerHolder.Instance = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the application ends even when startup
                // throws.
                Application.Current.Shutdown();
            }
        }

        private static void AppNP_Exit(object sender, ExitEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private static void AppNP_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
