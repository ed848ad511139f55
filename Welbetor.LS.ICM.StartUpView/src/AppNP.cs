/*
 * Starts the main program. Main builds the App, hooks its startup, exit and unhandled exception
 * handlers, and runs it. Startup reads the arguments and initializes, and shuts down when the
 * arguments hold errors, when initialization does not succeed or when it throws. Exit finalizes
 * the logger. ShowLicenseAgreement shows the deployment's license text, taken first from an
 * embedded resource and then from a file beside the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.OperationWindowICM.Views.Dialog;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.StartUpView
{
    /// <summary>
    /// メインプログラムの起動クラス
    /// </summary>
    public static class AppNP
    {
        /// <summary>
        /// WPF needs the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            // Handlers are attached before Run, which raises Startup.
            app.Startup += new StartupEventHandler(AppNP_Startup);
            app.Exit += new ExitEventHandler(AppNP_Exit);
            app.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(AppNP_DispatcherUnhandledException);
            // Covers exceptions outside the dispatcher, which shut down without a message.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            app.Run();
        }

        /// <summary>
        /// 引数を読み、初期化する。引数に誤りがあれば、それを示して終わる。初期化がメインウィンドウを
        /// 表示しなかった時(シャットダウン、または Administration Tool で設定を作った時)も終わる。
        /// </summary>
        private static void AppNP_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                var argsModel = CQ1ArgumentsManagerCreator.Create().ReadArguments(e.Args);
                if (argsModel.ExceptionList.Count != 0)
                {
                    // All argument errors are shown together, one per line, and the program ends
                    // with exit code 1.
                    MessageBox.Show(string.Join(Environment.NewLine, argsModel.ExceptionList.Select(ex => ex.Message)), "Argument Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown(1);
                    return;
                }

                if (LoaderICM.InitializeICM(argsModel) != EInitializeICMStatus.InitalizeSuccess)
                {
                    // Shutdown without a code exits with 0, unlike the error paths that pass 1.
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Initialize Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown(1);
            }
        }

        private static void AppNP_Exit(object sender, ExitEventArgs e)
        {
            LoaderICM.FinalizeLogger();
        }

        private static void AppNP_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The full exception text is shown before shutting down.
            MessageBox.Show(e.Exception.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// デプロイ設定の RTF リソースが名指す使用許諾契約書を表示する(プログラムの埋め込みリソース、
        /// 無ければプログラムのフォルダのファイル。どちらも無ければ空)
        /// </summary>
        public static void ShowLicenseAgreement()
        {
            // With no deploy setting or resource set the default resources are used, and each
            // missing entry below falls back to its default name.
            var resources = MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting?.ResourceSet ?? Resource.GenDefault();
            string rtfName = resources.FirstOrDefault(r => r.Name == EResourceFeature.RTF.ToString())?.FileName ?? Resource.DefaultLicenseAgreementResourcePath;
            LicenseAgreementViewModel.IconName = resources.FirstOrDefault(r => r.Name == EResourceFeature.Icon.ToString())?.FileName ?? Resource.resource_FileName_Default_Icon;

            var window = new LicenseAgreementWindow()
            {
                DataContext = new LicenseAgreementViewModel() { IsViewMode = true },
                Owner = Application.Current.MainWindow,
            };
            var assembly = typeof(AppNP).Assembly;
            string rtfPath = Path.Combine(FolderUtil.GetAppStartupFolder(), rtfName);
            // The name must equal a manifest resource name exactly; if neither that resource nor
            // the file exists, the window opens with nothing loaded.
            if (assembly.GetManifestResourceNames().Contains(rtfName))
            {
                window.LoadLicenseRtfFromResource(assembly, rtfName);
            }
            else if (File.Exists(rtfPath))
            {
                window.LoadLicenseRtf(rtfPath);
            }
            window.ShowDialog();
        }
    }
}
