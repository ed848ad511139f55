namespace Welbetor.LS.CVPP.CVPPController
{
    /// <summary>
    /// <para>処理, コントローラー間の通信において補完解析機能    で使用される電文番号。</para>
    /// </summary>
    public class MessageNumber
    {
        #region 送信用電文番号

        /// <summary>
        /// <para>補完解析実施モードチェック。</para>
        /// </summary>
        public const int CheckAnalysisSoftMode = 2001;

        /// <summary>
        /// <para>補完解析実施モード変更。</para>
        /// </summary>
        public const int ChangeAnalysisSoftMode = 2003;

        /// <summary>
        /// <para>補完解析プロトコル情報取得。</para>
        /// </summary>
        public const int GetAnalysisProtocols = 3001;

        /// <summary>
        /// <para>補完解析キュー情報取得。</para>
        /// </summary>
        public const int GetQueueInformation = 3005;

        /// <summary>
        /// <para>補完解析実行。</para>
        /// </summary>
        public const int ExecuteAnalysis = 4001;

        #endregion

        #region 受信用電文番号

        #region 応答電文

        /// <summary>
        /// <para>補完解析実施モードチェック応答。</para>
        /// </summary>
        public const int Re_CheckAnalysisSoftMode = 2002;

        /// <summary>
        /// <para>補完解析実施モード変更応答。</para>
        /// </summary>
        public const int Re_ChangeAnalysisSoftMode = 2004;

        /// <summary>
        /// <para>補完解析プロトコル情報取得応答。</para>
        /// </summary>
        public const int Re_GetAnalysisProtocol = 3002;

        /// <summary>
        /// <para>補完解析キュー情報取得応答。</para>
        /// </summary>
        public const int Re_GetQueueInformation = 3006;

        /// <summary>
        /// <para>補完解析実行応答。</para>
        /// </summary>
        public const int Re_ExecuteAnalysis = 4002;

        #endregion

        #region 通知電文

        /// <summary>
        /// <para>補完解析実施モード通知。</para>
        /// </summary>
        public const int Notify_AnalysisSoftMode = 2006;

        /// <summary>
        /// <para>補完解析自動実施モード解除通知。</para>
        /// </summary>
        public const int Notify_ReleasedAutoAnalysisMode = 2008;

        /// <summary>
        /// <para>補完解析プロトコル情報通知。</para>
        /// </summary>
        public const int Notify_AnalysisProtocol = 3004;

        /// <summary>
        /// <para>補完解析キュー情報通知。</para>
        /// </summary>
        public const int Notify_QueueInformation = 3008;

        /// <summary>
        /// <para>補完解析ステータス通知。</para>
        /// </summary>
        public const int Notify_AnalysisStatus = 4004;

        /// <summary>
        /// <para>補完解析進捗通知。</para>
        /// </summary>
        public const int Notify_AnalysisProgress = 4006;

        #endregion

        #endregion
    }
}
