/*
 * Binds the Cell Pathfinder automatic-analysis settings, taken from a post-process settings
 * provider, to the view. The wrapper properties read and write straight through to Source and fall
 * back quietly when it is null. Initialize attaches the source and makes sure a protocol path
 * object exists. It then fires Initialized, either at once or, if the shared post-process provider
 * is not ready yet, when that provider's own Initialized event arrives. UpdateToAnalysis writes
 * the enabled flag and then raises UpdatedToAnalysis.
 */
using System;
using System.IO;
using System.Windows;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Converters;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Cell Pathfinderによる解析の自動化機能の設定を表現したビューモデルの機能を提供します。
    /// </summary>
    public class CPfAutoAnalysisSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Property

        /// <summary>
        /// Cell Pathfinderによる解析の自動化機能の設定管理インスタンスを取得します。
        /// </summary>
        public PostprocessProvider PostprocessProvider { get { return AppModel.CurrentInstance.PostprocessProvider; } }

        /// <summary>
        /// The wrapped settings object that the property setters below write into. Null means
        /// nothing is configured, and every wrapper then returns false or null.
        /// </summary>
        private CellPathfinderPostProcess source;

        /// <summary>
        /// 情報の取得先となるCell Pathfinderによる解析の自動化機能の設定を取得または設定します。
        /// </summary>
        public CellPathfinderPostProcess Source
        {
            get { return source; }
            set
            {
                source = value;
                this.RaisePropertyChanged("Source");

                // Every wrapper property reads through source, so all of them are re-announced
                // when it is replaced.
                this.RaisePropertyChanged("IsValid");
                this.RaisePropertyChanged("AnalysisProtocol");
                this.RaisePropertyChanged("IsSetAnalysisProtocol");
                this.RaisePropertyChanged("IsSynchronizationWaiting");
            }
        }

        /// <summary>
        /// CPF解析の有効状態を取得または設定します。
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (source == null) return false;
                return source.IsValid;
            }
            set
            {
                // With no source the value is dropped, but the change is still announced, so the
                // binding re-reads false.
                if (source != null) source.IsValid = value;
                this.RaisePropertyChanged("IsValid");
            }
        }

        /// <summary>
        /// CPF解析プロトコル情報を取得または設定します。
        /// </summary>
        public PathData AnalysisProtocol 
        {
            get
            {
                if (source == null) return null;
                return source.ProtocolPath;
            }
            set
            {
                // Without a source the path cannot be stored and the getter keeps returning null.
                // IsSetAnalysisProtocol is announced as well because it checks this path and
                // whether its file exists.
                if (source != null) source.ProtocolPath = value;

                this.RaisePropertyChanged("AnalysisProtocol");
                this.RaisePropertyChanged("IsSetAnalysisProtocol");
            }
        }

        /// <summary>
        /// CPF解析プロトコルが設定してあるかどうかを示す値を取得します。
        /// </summary>
        public bool IsSetAnalysisProtocol { get { return AnalysisProtocol != null && File.Exists(AnalysisProtocol.Value); } }

        /// <summary>
        /// 画像撮像と画像解析同期用ファイルが解析側に取り込まれるのを待つかどうかの値を取得します。
        /// </summary>
        public bool IsSynchronizationWaiting
        {
            get
            {
                if (source == null) return false;
                return source.IsSynchronizationWaiting;
            }
            set
            {
                if (source != null) source.IsSynchronizationWaiting = value;
                this.RaisePropertyChanged("IsSynchronizationWaiting");
            }
        }

        #endregion

        #region Event

        /// <summary>
        /// このビューモデルが初期化された時通知を受けるイベントです。
        /// </summary>
        public event Action Initialized = () => { };

        /// <summary>
        /// ビューモデルの情報を基に、Cell Pathfinderによる解析を自動化したときに変更されている値が存在したときに通知を受けるイベントです。
        /// </summary>
        public event Action UpdatedToAnalysis = () => { };

        #endregion

        #region Method

        /// <summary>
        /// 情報の初期化を行います。
        /// </summary>
        /// <param name="provider">Cell Pathfinderによる解析の自動化機能の設定を取得または設定します。</param>
        public void Initialize(PostProcessSettingProvider provider)
        {
            this.Source = provider.CellPathfinderPostProcess;
            // An empty PathData gives the view an object to edit. It goes through the setter, so
            // nothing is stored when the provider has no Cell Pathfinder settings.
            if (AnalysisProtocol == null) AnalysisProtocol = new PathData();

            // If the shared provider is already initialized, Initialized fires before this method
            // returns. Otherwise it fires later, from the handler.
            if (PostprocessProvider.IsInitialized)
            {
                Initialize_Main();
                return;
            }
            PostprocessProvider.Initialized += PostprocessProvider_Initialized;
        }

        void Initialize_Main()
        {
            // No null check is needed because the event starts out with an empty handler.
            Initialized.Invoke();
        }

        void PostprocessProvider_Initialized()
        {
            // The handler unsubscribes itself first, so it runs only once per subscription even if
            // the provider raises Initialized again.
            PostprocessProvider.Initialized -= PostprocessProvider_Initialized;

            Initialize_Main();
        }

        /// <summary>
        /// このビューモデルの情報を基に、Cell Pathfinderによる解析を自動化に適応させるよう通知します。
        /// </summary>
        /// <param name="setVal">Cell Pathfinderによる解析の自動化にこのビューモデル情報を適応適否を取得または設定します。</param>
        public void UpdateToAnalysis(bool setVal)
        {
            // The IsValid setter stores the flag only when a source is attached. It announces the
            // change before the UpdatedToAnalysis listeners run.
            this.IsValid = setVal;
            UpdatedToAnalysis.Invoke();
        }

        /// <summary>
        /// 解析条件を設定するための表示窓を表示を行います。
        /// </summary>
        public void ShowSelectProtocolWindow()
        {
        }

        #endregion
    }
}
