/*
 * Backs the CVPP post-process settings panel. Every bindable property reads and writes through the
 * CVPPPostProcess held in Source; while Source is null they fall back to false, the zero enum
 * value, an empty string or a new empty list. Initialize takes that object from a post-process
 * setting provider. If the application-wide PostprocessProvider has not finished initializing, it
 * waits for it, then forces ToAnalysis off when no protocol is chosen or CVPP is not installed.
 * Changes to the move action, the direct-to-analysis flag or the protocol list call UpdateIsValid,
 * which derives IsValid from them. ShowSelectProtocolWindow lets the user replace the protocol
 * list with protocols from the analysis software, chosen in a check-list dialog.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 軸補正後処理クラスのViewModel
    /// </summary>
    public class CVPPSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// CVPP後処理情報
        /// </summary>
        private CVPPPostProcess source;
        /// <summary>
        /// 後処理制御処情報
        /// </summary>
        public PostprocessProvider PostprocessProvider
        {
            // Read from the application model's current instance on each access rather than stored
            // in this object.
            get { return AppModel.CurrentInstance.PostprocessProvider; }
        }

        /// <summary>
        /// 初期化済み通知
        /// </summary>
        public event Action Initialized = () => { };

        /// <summary>
        /// CVPP後処理情報
        /// </summary>
        public CVPPPostProcess Source
        {
            get { return source; }
            set
            {
                // Every bindable property below reads through source, directly or indirectly, so
                // replacing it must notify all of them; IsCVPPInstalled is not listed because it
                // depends only on PostprocessProvider.
                source = value;
                this.RaisePropertyChanged("Source");
                this.RaisePropertyChanged("IsValid");
                this.RaisePropertyChanged("FileMoveAction");
                this.RaisePropertyChanged("DestFolder");
                this.RaisePropertyChanged("IsSynchronizationWaiting");
                this.RaisePropertyChanged("ToAnalysis");
                this.RaisePropertyChanged("SendProtocolList");
                this.RaisePropertyChanged("IsSetAnalysisProtocol");
                this.RaisePropertyChanged("IsEnableDestFolder");
            }
        }

        /// <summary>
        /// 有効状態
        /// </summary>
        public bool IsValid
        {
            get { return (source == null) ? false : source.IsValid; }
            set
            {
                // With no source the value is dropped, but the notification still fires so the
                // binding re-reads false.
                if(source != null)
                {
                    source.IsValid = value;
                }
                this.RaisePropertyChanged("IsValid");
            }
        }

        /// <summary>
        /// ファイル移動設定
        /// </summary>
        public CVPPFileMoveAction FileMoveAction
        {
            // Without a source this yields the enum member whose value is 0.
            get { return ((source == null) ? (CVPPFileMoveAction)0 : source.FileMoveAction); }
            set
            {
                if(source != null)
                {
                    source.FileMoveAction = value;
                 }
                // IsValid depends on the move action, so it is recomputed before the change is
                // announced; IsEnableDestFolder is derived from this value and
                // IsSynchronizationWaiting is notified together with it.
                UpdateIsValid();
                this.RaisePropertyChanged("FileMoveAction");
                this.RaisePropertyChanged("IsEnableDestFolder");
                this.RaisePropertyChanged("IsSynchronizationWaiting");
            }
        }

        /// <summary>
        /// 移動設定入力可否
        /// </summary>
        public bool IsEnableDestFolder
        {
            // Enabled for every move action except NonMove; it reads through FileMoveAction, so it
            // follows the same null-source fallback.
            get { return FileMoveAction != CVPPFileMoveAction.NonMove; }
        }

        /// <summary>
        /// ファイル移動先フォルダ
        /// </summary>
        public string DestFolder
        {
            get { return ((source == null) ? "" : source.DestFolder); }
            set
            {
                if (source != null)
                {
                    source.DestFolder = value;
                }
                this.RaisePropertyChanged("DestFolder");
            }
        }

        /// <summary>
        /// 実行終了を待機有効フラグ
        /// </summary>
        public bool IsSynchronizationWaiting
        {
            get { return (source == null) ? false : source.IsSynchronizationWaiting; }
            set
            {
                if (source != null)
                {
                    source.IsSynchronizationWaiting = value;
                }
                this.RaisePropertyChanged("IsSynchronizationWaiting");
            }
        }

        /// <summary>
        /// 解析へダイレクトにリンク有効フラグ
        /// </summary>
        public bool ToAnalysis
        {
            get { return (source == null) ? false : source.ToAnalysis; }
            set
            {
                if (source != null)
                {
                    source.ToAnalysis = value;
                }


                // ToAnalysis is one of the inputs of the IsValid rule, so changing it recomputes
                // IsValid.
                UpdateIsValid();
                this.RaisePropertyChanged("ToAnalysis");
            }
        }

        /// <summary>
        /// 解析プロトコルリスト
        /// </summary>
        public List<string> SendProtocolList
        {
            // A null source yields a fresh empty list on every read, so items added to it are not
            // kept anywhere.
            get { return (source == null)? new List<string>():source.SendProtocolList; }
            set
            {
                if (source != null)
                {
                    source.SendProtocolList = value;
                }
                
                // The protocol count feeds both the IsValid rule and IsSetAnalysisProtocol, so
                // both are refreshed here.
                UpdateIsValid();
                this.RaisePropertyChanged("SendProtocolList");
                this.RaisePropertyChanged("IsSetAnalysisProtocol");
            }
        }

        /// <summary>
        /// 解析プロトコルの設定状態
        /// </summary>
        public bool IsSetAnalysisProtocol
        {
            get
            {
                // True only for a non-null list holding at least one protocol name.
                return (SendProtocolList != null) && (SendProtocolList.Count > 0);
            }
        }

        /// <summary>
        /// CVPPインストール状態
        /// </summary>
        public bool IsCVPPInstalled
        {
            get
            {
                // Reports false when there is no provider; the value is announced again once the
                // provider signals initialization.
                return (PostprocessProvider == null) ? false : PostprocessProvider.IsInstalledePostprocess;
            }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="provider"></param>
        public void Initialize(PostProcessSettingProvider provider)
        {
            // Assigning through Source raises notifications for all dependent properties at once.
            Source = provider.CVPPPostProcess;
            // Guarantees a non-null list on the source; with a null source the getter already
            // returns an empty list, so nothing is assigned. The assignment goes through the
            // setter, so it also runs UpdateIsValid.
            if (SendProtocolList == null)
            {
                SendProtocolList = new List<string>();
            }

            // Main initialization needs the provider's installation state, so it runs now if the
            // provider is ready and is otherwise deferred to the provider's Initialized event.
            if (PostprocessProvider.IsInitialized)
            {
                Initialize_Main();
            }
            else
            {
                PostprocessProvider.Initialized += PostprocessProvider_Initialized;
            }
        }

        /// <summary>
        /// 初期化主体
        /// </summary>
        private void Initialize_Main()
        {
            //サーバー可否、プロトコル設定状態で解析へダイレクトにリンク可否更新
            if (!IsSetAnalysisProtocol || !IsCVPPInstalled)
            {
                // Direct linking to analysis cannot stay on without a chosen protocol and an
                // installed CVPP, so it is forced off here, which also recomputes IsValid and
                // raises UpdatedToAnalysis.
                UpdateToAnalysis(false);
            }
            // The event starts with an empty handler, so raising it with no subscribers does not
            // throw.
            Initialized();
        }

        /// <summary>
        /// 後処理制御初期化イベント
        /// </summary>
        void PostprocessProvider_Initialized()
        {
            // Unsubscribing first makes this a one-shot handler, so later Initialized raises do
            // not repeat the main initialization.
            PostprocessProvider.Initialized -= PostprocessProvider_Initialized;
            // IsCVPPInstalled has a meaningful value only now, so views bound to it must re-read
            // it.
            this.RaisePropertyChanged("IsCVPPInstalled");
            Initialize_Main();
        }

        /// <summary>
        /// 解析へダイレクトにリンクを強制設定
        /// </summary>
        /// <param name="setVal"></param>
        public void UpdateToAnalysis(bool setVal)
        {
            // Before the provider is initialized the call does nothing, so neither ToAnalysis nor
            // the UpdatedToAnalysis event changes.
            if (!PostprocessProvider.IsInitialized) { return; }
            ToAnalysis = setVal;
            // Raised after the ToAnalysis setter has already recomputed IsValid, so listeners see
            // the final state.
            UpdatedToAnalysis();
        }

        /// <summary>
        /// 有効状態更新
        /// </summary>
        public void UpdateIsValid()
        {
            // Until the provider is initialized, IsValid keeps whatever the source holds.
            if (!PostprocessProvider.IsInitialized ) { return; }
            // When CVPP is installed, the settings are valid if files are moved anywhere, or if
            // direct analysis is on with at least one protocol. NonMove with ToAnalysis true and
            // two protocols gives true; NonMove with ToAnalysis true and no protocols gives false.
            // Without CVPP installed the settings are always invalid.
            if (IsCVPPInstalled)
            {
                //CVPPインストール済み

                IsValid = (FileMoveAction != CVPPFileMoveAction.NonMove) || (ToAnalysis && (SendProtocolList.Count > 0));
            }
            else
            {
                IsValid = false;
            }
            
        }

        /// <summary>
        /// 解析へダイレクトにリンク状態更新通知
        /// </summary>
        public event Action UpdatedToAnalysis = () => { };

        #region 解析アプリ

        /// <summary>
        /// 解析ソフトの通信状態チェック
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool CheckRunningRemoteAnalysisSoft(out string message)
        {
            // The message is empty when analysis devices are found and holds a user-facing error
            // text otherwise, for the caller to show.
            bool result = PostprocessProvider.ExistsAnalysisDevices();
            message = result ? "" : "Can not access with CellPathfinder." + Environment.NewLine + "Start CellPathfinder or check the post-processor communication settings.";
            return result ;
        }

        /// <summary>
        /// プロトコル選択DLGの表示
        /// </summary>
        public void ShowSelectProtocolWindow()
        {
            string message = String.Empty;
            // Without a reachable analysis application there is nothing to choose from, so an
            // error box is shown and the current selection is left unchanged.
            if(!CheckRunningRemoteAnalysisSoft(out message))
            {
                MessageBox.Show(Application.Current.MainWindow,message , VersionInfoCollecter.AssemblyProductRaw, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var viewModel = new CheckListViewModel() { AtionText = "Perform auto analysis with the selected protocol:" };
            var protocolList = PostprocessProvider.GetAnalysisProtocol();
            // Each offered protocol appears in the dialog, pre-checked when its name is already in
            // SendProtocolList; a null protocol list shows an empty dialog.
            if (protocolList != null)
            {
                foreach (AnalysisProtocolInfo file in protocolList)
                {
                    viewModel.AddItem(file.Name, SendProtocolList.Contains(file.Name));
                }
            }

            var dlg = new CheckListWindow()
            {
                Owner = Application.Current.MainWindow,
                DataContext = viewModel,
                Title = "Select Analysis Protocol",
            };
            var ret = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true counts as confirmation, so
            // closing or cancelling keeps the previous list.
            if (ret.HasValue && ret.Value)
            {
                // Only items whose nullable Checked is true are kept, in dialog order, so
                // previously chosen names no longer offered by the software are dropped. The
                // assignment goes through the setter, so IsValid and IsSetAnalysisProtocol update.
                IEnumerable<string> list = viewModel.SelectableItems.Where(item => item.Checked.HasValue && item.Checked.Value).Select(item => item.Item);
                SendProtocolList = list.ToList();
            }
        }

        #endregion
    }
}
