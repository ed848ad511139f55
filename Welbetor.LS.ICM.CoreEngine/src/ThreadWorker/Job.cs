using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// タイムラプスの 1 回分(1 時点)の測定。手順を 1 つずつ実行する。
    /// </summary>
    public class Job
    {
        /// <summary>
        /// 次に実行する手順の位置
        /// </summary>
        private int actIndex;

        /// <summary>
        /// ジョブ名(ログと進捗表示に使う)
        /// </summary>
        public string JobName { get; set; }

        /// <summary>
        /// 手順。ExecNext が 1 回に 1 つずつ実行する。
        /// </summary>
        public List<Action> Acts { get; set; } = new List<Action>();

        /// <summary>
        /// 手順の数
        /// </summary>
        public int ActCount
        {
            get { return this.Acts.Count; }
        }

        /// <summary>
        /// ジョブの最初に一度だけ実行する処理
        /// </summary>
        public List<Action> OnJobBegin { get; set; } = new List<Action>();

        /// <summary>
        /// 手順をすべて実行した後(中断した場合も)に実行する処理
        /// </summary>
        public List<Action<Job>> AfterActs { get; set; } = new List<Action<Job>>();

        /// <summary>
        /// 開始時刻
        /// </summary>
        public DateTime Begin { get; set; }

        /// <summary>
        /// 終了時刻
        /// </summary>
        public DateTime End { get; set; }

        /// <summary>
        /// 次のジョブの開始予定時刻
        /// </summary>
        public DateTime NextBeginTime { get; set; }

        /// <summary>
        /// 実行の前処理。手順を最初から実行し直せるようにする。
        /// </summary>
        public void Preprocess()
        {
            this.actIndex = 0;
        }

        /// <summary>
        /// 次の手順を実行する。実行する手順が残っていなければ何もせずに false を返す。
        /// </summary>
        public bool ExecNext()
        {
            if (this.actIndex >= this.Acts.Count)
            {
                return false;
            }
            this.Acts[this.actIndex++]();
            return true;
        }
    }
}
