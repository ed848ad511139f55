/*
 * Hosts one frame-grabber service so that a parent process can reach it over IPC, and keeps it
 * running only as long as that parent lives. Command-line arguments select the grabber and the
 * listen address. A factory from the dictionary builds the matching service host manager, which
 * runs until the parent exits. After that the WPF application is shut down explicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.NativeDLLWrapper;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Util.IPC;
using Welbetor.LS.ICM.Util.Service;
using static Welbetor.LS.ICM.Util.Service.BindingCreator;

namespace Welbetor.LS.ICM.ImageLib.FrameGrabber
{
    class Program
    {
        // Key:GrabberName, Value:IServiceHostManager
        static readonly Dictionary<string, Func<IServiceHostManager>> createServiceHostManagerDic = new Dictionary<string, Func<IServiceHostManager>>()
        {
            { GrabberName.Andor.ToString(),     () => new ServiceHostManager<AtCoreService,IAtCoreService>() },
            { GrabberName.Hamamatsu.ToString(), () => new ServiceHostManager<DcamAPIService,IDcamAPIService>() },
        };

        [STAThread]
        static void Main()
        {
            var app = new Application();
            // No window is ever opened, so the process lifetime is governed only by the explicit
            // Shutdown calls in these handlers.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.Startup += new StartupEventHandler(AppNP_Startup);
            app.Exit += new ExitEventHandler(AppNP_Exit);
            app.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(AppNP_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            app.Run();
        }

        /// <summary>
        /// Must be async void as an event handler; awaiting here keeps the dispatcher loop alive
        /// while the host serves.
        /// </summary>
        static async void AppNP_Startup(object o, StartupEventArgs e)
        {
            try
            {
                // Args ["addr", "Hamamatsu"] pick the Dcam host; with one argument Andor is used;
                // an unknown name throws KeyNotFoundException, shown by the catch.
                var grabberName = e.Args.Count() > 1 ? e.Args[1] : GrabberName.Andor.ToString();
                using (var mgr = createServiceHostManagerDic[grabberName]())
                {
                    mgr.Address = e.Args.FirstOrDefault();
                    mgr.BindingMode = BindingMode.Async;
                    // With no address nothing is hosted, and the app shuts down at once.
                    if (!String.IsNullOrEmpty(mgr.Address))
                    {
                        mgr.Run();
                        // When the parent exits, the using block disposes the manager before
                        // shutdown.
                        await new ParentProcessWaiter().WaitForParentExitAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Application.Current.Shutdown();
            }
        }

        static void AppNP_Exit(object sender, ExitEventArgs e)
        {
            Application.Current.Shutdown();
        }

        static void AppNP_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Exceptions from any thread also end the process.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
