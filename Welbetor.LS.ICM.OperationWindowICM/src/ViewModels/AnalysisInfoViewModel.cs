/*
 * Exposes the automatic-analysis settings of a measurement protocol for display. Initialize copies
 * four parts of the protocol into the backing fields: the analysis protocol, the post-process
 * list, and the first Cell Pathfinder and first CV+PP post-process. AnalysisType,
 * AnalysisProtocolName and the Has* flags are worked out again on every read from those fields.
 * Each setter re-announces the derived properties that read its field, so bound views refresh when
 * any input changes. Notifications raised on a background thread are posted to the UI dispatcher
 * instead of being raised inline.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 解析情報グループ内の表示エリアに表示する情報を表すビューモデルの機能を提供します。
    /// </summary>
    public class AnalysisInfoViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Fields

        /// <summary>
        /// All four sources stay null until Initialize or a setter assigns them. Every Has*
        /// property and both derived strings treat null as not configured.
        /// </summary>
        private AnalysisProtocol analysisProtocol = null;
        private PostProcessList postProcessList = null;
        private CellPathfinderPostProcess cpfPostProcess = null;
        private CVPPPostProcess cvPPPostProcess = null;
        private bool hasError = false;

        /// <summary>
        /// AnalysisType returns this when none of its branches match, and HasAnalysis treats
        /// exactly this value as no analysis.
        /// </summary>
        private const string no_analysis_str = "-";

        private string message = string.Empty;

        #endregion

        #region Properties

        /// <summary>
        /// 情報の取得先となる解析プロトコル情報を取得または設定します。
        /// </summary>
        public AnalysisProtocol AnalysisProtocol
        {
            get { return analysisProtocol; }
            set
            {
                // The derived properties are re-announced after the field changes so that bindings
                // re-read them against the new value.
                analysisProtocol = value;
                RaisePropertyChanged("AnalysisProtocol");
                RaisePropertyChanged("HasAnalysisProtocol");
                RaisePropertyChanged("DoOnTheFlyAnalyze");
                RaisePropertyChanged("AnalysisType");
                RaisePropertyChanged("AnalysisProtocolName");
            }
        }

        /// <summary>
        /// 解析プロトコル情報が設定してあるかどうかを示す値を取得します。
        /// </summary>
        public bool HasAnalysisProtocol { get { return analysisProtocol != null; } }

        /// <summary>
        /// オンザフライ形式の解析を行うかどうかを示す値を取得します。
        /// </summary>
        public bool DoOnTheFlyAnalyze { get { return analysisProtocol != null && analysisProtocol.DoAnalyze; } }

        /// <summary>
        /// 情報の取得先となる後処理プロトコル情報を取得または設定します。
        /// </summary>
        public PostProcessList PostProcessList
        {
            get { return postProcessList; }
            set
            {
                postProcessList = value;
                RaisePropertyChanged("PostProcessList");
                RaisePropertyChanged("HasPostProcessList");
            }
        }

        /// <summary>
        /// 後処理プロトコル情報が設定してあるかどうかを示す値を取得します。
        /// </summary>
        public bool HasPostProcessList { get { return postProcessList != null; } }

        /// <summary>
        /// 解析が実行設定になっているかどうかを示す値を取得します。
        /// </summary>
        public bool HasAnalysis { get { return AnalysisType != null && AnalysisType != no_analysis_str; } }

        /// <summary>
        /// 自動解析の解析種別を示す文字列を取得します。
        /// </summary>
        public string AnalysisType
        {
            get
            {
                // Branches are tried in priority order. Any Cell Pathfinder post-process wins. A
                // CV+PP post-process counts only if ToAnalysis is set and at least one protocol is
                // listed to send. Otherwise an on-the-fly analysis protocol is reported. For
                // example, with both a Cell Pathfinder post-process and an on-the-fly protocol
                // set, the first branch returns the COMMON_WORD_CQAnalysis label.
                string res = no_analysis_str;

                if (HasCPfPostProcess)
                {
                    res = Resources.COMMON_WORD_CQAnalysis;
                }
                else if (HasCVPPPostProcess && cvPPPostProcess.ToAnalysis && cvPPPostProcess.SendProtocolList.Count > 0)
                {
                    res = Resources.COMMON_WORD_CellPathfinder;
                }
                else if (DoOnTheFlyAnalyze)
                {
                    res = Resources.COMMON_WORD_OnTheFly;
                }

                return res;
            }
        }

        /// <summary>
        /// 登録されている自動解析プロトコル名を取得します。
        /// </summary>
        public string AnalysisProtocolName
        {
            get
            {
                // Uses the same first two conditions as AnalysisType, so the name always belongs
                // to the kind reported there. On-the-fly analysis and no analysis both give an
                // empty string.
                string res = string.Empty;

                if (HasCPfPostProcess)
                {
                    res = cpfPostProcess.ProtocolPath.Name;
                }
                else if (HasCVPPPostProcess && cvPPPostProcess.ToAnalysis && cvPPPostProcess.SendProtocolList.Count > 0)
                {
                    // Each send protocol goes on its own line. For example, a list of two entries
                    // gives two lines separated by Environment.NewLine.
                    res = string.Join(Environment.NewLine, cvPPPostProcess.SendProtocolList);
                }

                return res;
            }
        }

        /// <summary>
        /// 情報の取得先となるCell Pathfinder 解析機能付き後処理プロトコル情報を取得または設定します。
        /// </summary>
        public CellPathfinderPostProcess CPfPostProcess
        {
            get { return cpfPostProcess; }
            set
            {
                // Both derived strings check this field first, so they are re-announced whenever
                // it changes.
                cpfPostProcess = value;
                RaisePropertyChanged("CPfPostProcess");
                RaisePropertyChanged("HasCPfPostProcess");
                RaisePropertyChanged("AnalysisType");
                RaisePropertyChanged("AnalysisProtocolName");
            }
        }

        /// <summary>
        /// Cell Pathfinder 解析機能付き後処理プロトコル情報が設定してあるかどうかを示す値を取得します。
        /// </summary>
        public bool HasCPfPostProcess { get { return cpfPostProcess != null; } }

        /// <summary>
        /// 情報の取得先となるCV＋Pathfinder 後処理プロトコル情報を取得または設定します。
        /// </summary>
        public CVPPPostProcess CVPPPostProcess
        {
            get { return cvPPPostProcess; }
            set
            {
                // A change here can switch AnalysisType between the CV+PP branch and the
                // on-the-fly fallback, hence the extra notifications.
                cvPPPostProcess = value;
                RaisePropertyChanged("CVPPPostProcess");
                RaisePropertyChanged("HasCVPPPostProcess");
                RaisePropertyChanged("AnalysisType");
                RaisePropertyChanged("AnalysisProtocolName");
            }
        }

        /// <summary>
        /// CV＋Pathfinder 後処理プロトコル情報が設定してあるかどうかを示す値を取得します。
        /// </summary>
        public bool HasCVPPPostProcess { get { return cvPPPostProcess != null; } }

        /// <summary>
        /// エラーの有無（true:あり、false:なし）を取得および設定します。
        /// </summary>
        public bool HasError
        {
            get
            { return hasError; }
            set
            {
                hasError = value;
                RaisePropertyChanged("HasError");
            }
        }

        /// <summary>
        /// 表示文字列を取得または設定します。
        /// </summary>
        public string Message
        {
            get { return message; }
            set
            {
                // MessageVisibility derives from this text, so it is announced along with it.
                message = value;
                RaisePropertyChanged("Message");
                RaisePropertyChanged("MessageVisibility");
            }
        }

        /// <summary>
        /// メッセージの表示状態(表示可:true、非表示:false)を取得します。
        /// <para>表示可 - メッセージが非NULLまたは非空文字(True)</para>
        /// <para>非表示 - 上記以外</para>
        /// </summary>
        public bool MessageVisibility
        {
            get { return !string.IsNullOrEmpty(Message); }
        }

        #endregion

        #region Method

        /// <summary>
        /// 情報の初期化を行います。
        /// </summary>
        /// <param name="protocol">撮像プロトコル情報を取得または設定します</param>
        public void Initialize(MeasurementProtocol protocol)
        {
            // A null protocol makes every null-conditional read yield null, which clears all four
            // sources through their setters and raises all their notifications.
            AnalysisProtocol = protocol?.AnalysisProtocol;
            PostProcessList = protocol?.PostProcessList;

            // 自動解析設定の取得
            CPfPostProcess = protocol?.GetCellPathfinderAnalysisWithProcess().FirstOrDefault();
            // Only the first post-process of each kind is kept. If none is found, FirstOrDefault
            // yields null and the matching Has* flag becomes false.
            CVPPPostProcess = protocol?.GetCVPPPostProcess().FirstOrDefault();
        }

        /// <summary>
        /// AnalysisType reads its labels from Resources on every get, so re-announcing it makes
        /// bindings pick up the current language. AnalysisProtocolName comes from protocol data and
        /// is not re-raised.
        /// </summary>
        public void UpdateLanguage()
        {
            this.RaisePropertyChanged("AnalysisType");
        }
        #endregion

        /// <summary>
        /// On a background thread the notification is queued with BeginInvoke and the method
        /// returns at once, so listeners run later on the UI thread. With no running Application,
        /// or on a foreground thread, the notification is raised directly.
        /// </summary>
        public override void RaisePropertyChanged(string name)
        {
            // Background スレッドの場合はUIスレッドで処理する
            if (Application.Current != null &&
                Thread.CurrentThread.IsBackground)
            {
                Action action = delegate
                {
                    base.RaisePropertyChanged(name);
                };
                Application.Current.Dispatcher.BeginInvoke(action);
                return;
            }

            // これまで通りの処理
            base.RaisePropertyChanged(name);
        }

    }
}
