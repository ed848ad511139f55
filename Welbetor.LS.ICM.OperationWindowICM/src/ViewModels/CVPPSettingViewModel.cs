/*
 * Binds the CVPP post-process settings to the UI. Each property reads from and writes to the held
 * CVPPPostProcess source, returns a default when no source is set, and raises change notices for
 * itself and the properties that depend on it. Initialize attaches the source, then runs the main
 * initialization at once or waits for the shared PostprocessProvider's Initialized event; that
 * step turns off sending to analysis when no protocol is set or CVPP is not installed, then raises
 * this model's Initialized event. Once the provider is initialized, changes to the move action,
 * the send flag or the protocol list recompute IsValid. ShowSelectProtocolWindow first checks that
 * the remote analysis software answers, then stores the protocol names checked in a dialog.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// CVPP設定に対するビューモデル
    /// </summary>
    public class CVPPSettingViewModel : ViewModelBase
    {
        /// <summary>cvppのポスト処理プロバイダ</summary>
        public PostprocessProvider PostprocessProvider { get => Model.Models.AppModel.CurrentInstance.PostprocessProvider; }

        /// <summary>操作している元データ</summary>
        private CVPPPostProcess source = null;

        /// <summary>最初の初期化が終わったときのイベント</summary>
        public event Action Initialized = () => { };

        /// <summary>解析先へ送信するを更新したときのイベント</summary>
        public event Action UpdatedToAnalysis = () => { };

        /// <summary>操作している元データ</summary>
        public CVPPPostProcess Source
        {
            get { return this.source; }
            set
            {
                // Replacing the source changes what every wrapper property returns, so each bound
                // property is re-announced; IsCVPPInstalled is left out because it does not read
                // the source.
                this.source = value;

                this.RaisePropertyChanged(() => Source);
                this.RaisePropertyChanged(() => IsValid);
                this.RaisePropertyChanged(() => FileMoveAction);
                this.RaisePropertyChanged(() => DestFolder);
                this.RaisePropertyChanged(() => IsSynchronizationWaiting);
                this.RaisePropertyChanged(() => ToAnalysis);
                this.RaisePropertyChanged(() => SendProtocolList);
                this.RaisePropertyChanged(() => IsSetAnalysisProtocol);
                this.RaisePropertyChanged(() => IsEnableDestFolder);
            }
        }

        /// <summary>有効化フラグ</summary>
        public bool IsValid
        {
            get { return this.source?.IsValid ?? false; }
            set
            {
                // With no source the value is dropped, but the notice is still raised, so a bound
                // control falls back to the getter's default of false.
                if (this.source != null)
                {
                    this.source.IsValid = value;
                }

                this.RaisePropertyChanged(() => IsValid);
            }
        }

        /// <summary>ファイル移動設定</summary>
        public CVPPFileMoveAction FileMoveAction
        {
            get { return this.source?.FileMoveAction ?? CVPPFileMoveAction.Nothing; }
            set
            {
                if(this.source!=null)
                {
                    this.source.FileMoveAction = value;
                }

                // Called before the notices are raised; a changed move action can make IsValid
                // true, because any action other than Nothing counts as something to do.
                this.UpdateIsValid();

                this.RaisePropertyChanged(() => FileMoveAction);
                this.RaisePropertyChanged(() => IsEnableDestFolder);
                this.RaisePropertyChanged(() => IsSynchronizationWaiting);
            }
        }

        /// <summary>ファイル移動設定先を変更できます</summary>
        public bool IsEnableDestFolder { get => FileMoveAction != CVPPFileMoveAction.Nothing; }

        /// <summary>移動先ファイル・フォルダ</summary>
        public string DestFolder
        {
            get { return this.source?.DestFolder ?? ""; }
            set
            {
                if(this.source!=null)
                {
                    this.source.DestFolder = value;
                }

                this.RaisePropertyChanged(() => DestFolder);
            }
        }

        /// <summary>同期的待機するかどうか</summary>
        public bool IsSynchronizationWaiting
        {
            get => this.source?.IsSynchronizationWaiting ?? false;
            set
            {
                if (this.source != null)
                {
                    this.source.IsSynchronizationWaiting = value; 
                }
                this.RaisePropertyChanged(() => IsSynchronizationWaiting);
            }
        }

        /// <summary>解析先へ送信する</summary>
        public bool ToAnalysis
        {
            get { return this.source?.ToAnalysis ?? false; }
            set
            {
                if(this.source!=null)
                {
                    this.source.ToAnalysis = value;
                }

                this.UpdateIsValid();

                this.RaisePropertyChanged(() => ToAnalysis);
            }
        }

        /// <summary>送信先プロトコルリスト</summary>
        public List<string> SendProtocolList
        {
            // Without a source a new empty list is returned on each read, so items added to it are
            // not kept anywhere.
            get { return this.source?.SendProtocolList ?? new List<string>(); }
            set
            {
                if (this.source != null)
                {
                    this.source.SendProtocolList = value;
                }

                // Clearing or filling the list can flip IsValid when sending to analysis is on, so
                // validity is recomputed before the notices.
                this.UpdateIsValid();

                this.RaisePropertyChanged(() => SendProtocolList);
                this.RaisePropertyChanged(() => IsSetAnalysisProtocol);
                
            }
        }

        /// <summary>解析プロトコルが設定されているか</summary>
        public bool IsSetAnalysisProtocol { get => SendProtocolList != null && SendProtocolList.Count > 0; }

        /// <summary>CVPPがインストールされている</summary>
        public bool IsCVPPInstalled { get => this.PostprocessProvider?.IsInstalledePostprocess ?? false; }

        /// <summary>
        /// 初期化します
        /// </summary>
        /// <param name="provider">後処理設定のプロバイダ</param>
        public void Initialize(PostProcessSettingProvider provider)
        {
            // Assigning through the property raises every notice. A source whose list is null then
            // gets an empty list, so the Count and Contains calls in UpdateIsValid and
            // ShowSelectProtocolWindow do not meet null.
            Source = provider.CVPPPostProcess;
            if(SendProtocolList==null)
            {
                SendProtocolList = new List<string>();
            }
            // Initialize_Main needs to know whether CVPP is installed, which is only known after
            // the provider finishes initializing. The handler removes itself, so the deferred path
            // runs once.
            if (this.PostprocessProvider.IsInitialized)
            {
                Initialize_Main();
            }
            else
            {
                this.PostprocessProvider.Initialized += new System.Action(PostprocessProvider_Initialized);
            }
        }

        /// <summary>
        /// 初期化のメイン部分
        /// </summary>
        private void Initialize_Main()
        {
            // Example: CVPP is installed but the protocol list is empty, so
            // UpdateToAnalysis(false) clears ToAnalysis, and UpdateIsValid then leaves IsValid
            // true only if a file move action is set.
            if (!IsSetAnalysisProtocol || !IsCVPPInstalled)
            {
                this.UpdateToAnalysis(false);
            }
            this.Initialized();
        }

        /// <summary>PostprocessProviderの初期化イベント</summary> 
        private void PostprocessProvider_Initialized()
        {
            // Unsubscribing first keeps a later Initialized raise from running the main
            // initialization a second time.
            this.PostprocessProvider.Initialized -= PostprocessProvider_Initialized;
            // The installed state is only reliable now, so the binding is refreshed before
            // Initialize_Main reads it.
            this.RaisePropertyChanged(() => IsCVPPInstalled);
            Initialize_Main();
        }

        /// <summary>
        /// 解析先へ送信するを設定する
        /// </summary>
        /// <param name="setVal"></param>
        public void UpdateToAnalysis(bool setVal)
        {
            // Before the provider is initialized the call does nothing, and UpdatedToAnalysis is
            // not raised either.
            if (!this.PostprocessProvider.IsInitialized)
            {
                return;
            }
            this.ToAnalysis = setVal;
            this.UpdatedToAnalysis();
        }

        /// <summary>
        /// 有効化フラグを更新する
        /// </summary>
        public void UpdateIsValid()
        {
            // Before the provider is initialized IsValid is left as stored, because the installed
            // state is not yet known.
            if (!this.PostprocessProvider.IsInitialized)
            {
                return;
            }
            if (this.IsCVPPInstalled)
            {
                // Example: move action Nothing, ToAnalysis true and list ["A"] gives true; the
                // same with an empty list gives false.
                this.IsValid = (FileMoveAction != CVPPFileMoveAction.Nothing) || (ToAnalysis && SendProtocolList.Count > 0);
            }
            else
            {
                this.IsValid = false;
            }
           
        }

        /// <summary>
        /// 接続先であるリモート解析ソフトウェア(C.P.)が起動しているか確認する
        /// </summary>
        /// <param name="message">エラー時メッセージ</param>
        /// <returns>起動している, true</returns>
        public bool CheckRunningRemoteAnalysisSoft(out string message)
        {
            // Returns an empty message on success; otherwise two resource lines joined with a line
            // break, for the caller to show.
            var ret = this.PostprocessProvider.ExistsAnalysisDevices();
            message = ret ? "" : Resources.MSG_CVPP_cannnotAccessWithCPMSG1 + Environment.NewLine + Resources.MSG_CVPP_cannnotAccessWithCPMSG2;
            return ret;
        }

        /// <summary>
        /// プロトコル表示ウィンドウを表示する
        /// </summary>
        public void ShowSelectProtocolWindow()
        {
            // The dialog only opens when the analysis devices answer; otherwise a modal error box
            // owned by the main window is shown and nothing changes.
            if (!CheckRunningRemoteAnalysisSoft(out var message))
            {
                MessageBox.Show(Application.Current.MainWindow,
                     message,
                    VersionInfoCollecter.AssemblyProductRaw,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            var model = new CheckListViewModel();
            model.AtionText = Resources.MSG_SelectAnalysisProtocolMSG;

            // A null protocol list still opens the dialog, just with no items. Protocols already
            // in SendProtocolList start out checked.
            var protocolList = this.PostprocessProvider.GetAnalysisProtocol();
            if (protocolList != null)
            {
                foreach (var item in protocolList)
                {
                    model.AddItem(item.Name, SendProtocolList.Contains(item.Name));
                }
            }

            var view = new CheckListWindow();
            view.Owner = Application.Current.MainWindow;
            view.DataContext = model;
            view.Title = Resources.MSG_SelectAnalysisProtocol;
            var ret = view.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true applies the selection;
            // cancelling or closing leaves the list as it was.
            if (ret.HasValue && ret.Value)
            {
                // Checked is nullable, so only items checked as true are kept. Assigning through
                // SendProtocolList recomputes IsValid and raises the notices.
                var checkedItems = model.SelectableItems.Where(item => item.Checked.HasValue && item.Checked.Value).Select(item => item.Item);
                this.SendProtocolList = checkedItems.ToList();
            }
        }
    }
}
