/*
 * Starts the tool by parsing the command line into a static AdministrationModel and initializing
 * it for the named machine type. It then either runs the main view model's OK command without a
 * window and exits, or shows the main window, whose closing disposes the model. Startup errors go
 * to ShowError, which shows them and writes them to the log.
 */
using System;

namespace Welbetor.LS.ICM.AdministrationTool
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// 起動引数で指定する装置種別 (ICM)
        /// </summary>
        private const string ARGUMENT_MACHINE_ICM = "ICM";

        /// <summary>
        /// 起動引数で指定する装置種別 (CV1000)
        /// </summary>
        private const string ARGUMENT_MACHINE_CV1000 = "CV1000";

        /// <summary>
        /// Administration Tools のシーケンスモデル
        /// </summary>
        private static AdministrationModel administrationToolModel;

        /// <summary>
        /// Administration Tools のシーケンスモデルを取得及び設定する
        /// </summary>
        public static AdministrationModel AdministrationToolModel
        {
            get { return administrationToolModel; }
            set { administrationToolModel = value; }
        }

        /// <summary>
        /// アプリケーションの起動ポイントです。
        /// </summary>
        /// <param name="sender">発生イベントのオブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            // Theme errors are swallowed so that a styling problem cannot stop startup.
            try
            {
                Util.WPFStyleUtil.SetDefaultCQ1Themes();
            }
            catch { }

            //メインウィンドウが閉じられたらシャットダウンする
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;

            try
            {
                // If another instance is already running, it is brought forward and this process
                // ends with exit code 0 before any model is created.
                if (Util.PrevProcessInstance.Exists())
                {
                    Util.PrevProcessInstance.ActivatePrevious(1);
                    Environment.Exit(0);
                    return;
                }

                //メインコンポーネントのAssemblyをロードしておく
                Util.VersionInfoCollecter.MainAssembly = System.Reflection.Assembly.LoadFrom("CQ1Software.exe");

                // Turns the raw startup arguments into flags for silent mode, the 8dot3 setting
                // and the machine type.
                Views.AdministrationTool.Model.AdminArgumentModel argModel = Views.AdministrationTool.Model.AdminArgumentsManagerCreator
                    .Create().ReadArguments(e.Args);

                AdministrationToolModel = new AdministrationModel()
                {
                    IsSilentMode = argModel.Silent,
                };

                // Setting8dot3Value is copied only when the 8dot3 option was given; otherwise the
                // model's value is left untouched.
                if( argModel.Setting8dot3 )
                {
                    //8dot3形式の指定
                    AdministrationToolModel.Setting8dot3Value = (int)argModel.Setting8dot3Value;
                }

                // The match is exact and case-sensitive: "icm", any other value or a missing
                // argument falls through to the parameterless Initialize.
                if (argModel.MacineType == ARGUMENT_MACHINE_ICM)
                {
                    AdministrationToolModel.Initialize(Models.ModelData.Schema.EMachineType.ICM);
                }
                else if (argModel.MacineType == ARGUMENT_MACHINE_CV1000)
                {
                    AdministrationToolModel.Initialize(Models.ModelData.Schema.EMachineType.CV1000);
                }
                else
                {
                    AdministrationToolModel.Initialize();
                }

                // Silent mode builds the view model without a window. OKCommand runs only if it
                // can execute, and the process exits with code 2 in either case.
                if (argModel.Silent)
                {
                    AdministrationToolMainViewModel vm = new AdministrationToolMainViewModel()
                    {
                        Source = AdministrationToolModel
                    };

                    if (vm.OKCommand.CanExecute(null))
                    {
                        vm.OKCommand.Execute(null);
                    }

                    Environment.Exit(2);
                }
                else
                {
                    AdministrationToolMainWindow mainWindow = new AdministrationToolMainWindow();

                    // CloseAction points at the window's OnClose so that the view model can close
                    // its own window.
                    mainWindow.DataContext = new AdministrationToolMainViewModel()
                    {
                        Source = AdministrationToolModel,
                        CloseAction = mainWindow.OnClose
                    };

                    // Closed is hooked before Show so that the shared model is disposed whenever
                    // the window closes.
                    mainWindow.Closed += new System.EventHandler(this.mainWindow_Closed);
                    mainWindow.Show();
                }
            }
            catch (Exception ex)
            {
                // Shutdown(1) reports a failed start as exit code 1 once the error has been shown.
                ShowError("Initialize Error", ex);
                System.Windows.Application.Current.Shutdown( 1 );
            }
        }

        private void mainWindow_Closed(object sender, System.EventArgs e)
        {
            // The handler unsubscribes with a new delegate instance, which still removes the
            // original because delegates compare equal by target and method.
            if (administrationToolModel != null)
            {
                administrationToolModel.Dispose();
            }
            ((System.Windows.Window)sender).Closed -= new System.EventHandler(this.mainWindow_Closed);
        }

        /// <summary>
        /// アプリケーションの終了ポイントです。
        /// </summary>
        private void Application_Exit()
        {
        }

        /// <summary>
        /// エラーを画面に通知並びにログに出力します。
        /// </summary>
        /// <param name="info">エラー情報</param>
        /// <param name="ex">送出された例外</param>
        public static void ShowError(string info, Exception ex)
        {
            string caption = "CQ1 Administration Tool";
            // The caption switches only when the product name matches this string exactly. The
            // null checks let this run even when startup failed before the model was built.
            if (AdministrationToolModel != null
                && AdministrationToolModel.CurrentDeploySetting != null
                && AdministrationToolModel.CurrentDeploySetting.ProductName == "S1-ACQ Software")
            {
                caption = "S1-ACQ Administration Tool";
            }
            // A null exception shows only the info text. The message box blocks until it is
            // dismissed, so the log entry is written afterwards.
            System.Windows.MessageBox.Show(info + (ex != null ? " : " + ex.Message : String.Empty), caption);
            FrameWorkService.Provider.Current.WriteLog(new FrameWorkService.HandledException()
            {
                Information = info,
                InnerException = ex
            });
        }
    }
}
