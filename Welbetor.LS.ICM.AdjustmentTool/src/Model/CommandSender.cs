/*
 * Sends a block of text one line at a time through a caller-supplied delegate on a
 * BackgroundWorker, and can repeat the whole list. Start splits the text into JobList and launches
 * a pass. bw_DoWork sends every line and reports true only when repetition was requested and no
 * stop occurred. bw_RunWorkerCompleted counts passes and then either starts another pass or raises
 * JobDone. Stop only sets a flag that the worker checks before each line, so the line in progress
 * still finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    public class CommandSender
    {
        public List<string> JobList { get; set; }
        private Func<string, string> SendCommand;
        /// <summary>
        /// Only CRLF counts as a line break, so lines ending in a bare LF stay joined to the next
        /// line.
        /// </summary>
        private string[] separator = new[] { "\r\n" };
        private BackgroundWorker bw;
        private int count;

        public int Count
        {
            get
            {
                return count;
            }
        }

        private int maxCount;
        private int sleep_time;
        private bool isContinue;
        private bool isStop;

        public bool IsStop
        {
            get
            {
                return isStop;
            }

            set
            {
                isStop = value;
            }
        }

        /// <summary>
        /// Starts with an empty handler, so the event can be raised without a null check even when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler JobDone = (sender, arg) => { };

        public CommandSender(Func<string, string> act)
        {
            this.bw = new BackgroundWorker();
            this.bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            this.bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            this.JobList = new List<string>();
            this.SendCommand = act;
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Checked before the loop as well as before each line, so a Stop that arrives between
            // passes ends the run without sending anything.
            if (this.IsStop)
            {
                e.Result = false;
                return;
            }

            foreach (var job in this.JobList)
            {
                if (this.IsStop)
                {
                    e.Result = false;
                    return;
                }

                // The delegate's return value is ignored. An exception thrown here ends DoWork and
                // resurfaces in the completed handler.
                this.SendCommand.Invoke(job);
            }

            // A one-shot run always reports false, which ends the run after this pass.
            if (this.isContinue)
            {
                e.Result = true;
                return;
            }

            e.Result = false;
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Counts every finished pass, including one cut short by Stop or by an error.
            this.count = this.count + 1;
            try
            {
                // Repeats while the last pass asked for it and fewer than maxCount passes are
                // done. For example, maxCount 3 gives passes 1, 2 and 3, then JobDone. A maxCount
                // of 0 or 1 still allows the first pass. Reading e.Result rethrows an exception
                // raised in DoWork, which lands in the catch below.
                if (e.Result != null && (bool)e.Result && this.count < this.maxCount)
                {
                    this.bw.RunWorkerAsync();
                }
                else
                {
                    this.JobDone(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported only when no stop was requested. JobDone is raised in both
                // cases, so listeners always learn that the run ended.
                if (!this.isStop)
                {
                    var er = new ErrorReporterForTool();
                    er.MaxMessageLength = 100;
                    er.ShowAndSaveMessageExeption(ex, "CommandSender", "AdjustmentTool");
                }
                this.JobDone(this, EventArgs.Empty);
            }
        }

        public void Start(string text, bool isContinuous, int maxCount, int sleep_Millisecond)
        {
            // Resets the flag and the pass count for a new run. Calling Start while a pass is
            // still running makes RunWorkerAsync throw, because the worker is busy.
            this.IsStop = false;
            this.count = 0;
            if (MakeComand(text))
            {
                this.isContinue = isContinuous;
                this.maxCount = maxCount;
                this.bw.RunWorkerAsync();
            }
            else
            {
                System.Windows.MessageBox.Show("Please Find your Command");
            }

        }

        public void Stop()
        {
            this.IsStop = true;
        }

        private bool MakeComand(string text)
        {
            this.JobList.Clear();
            // Empty entries are dropped, so blank lines and a trailing CRLF send nothing.
            List<string> comandList = text.Split(this.separator, StringSplitOptions.RemoveEmptyEntries).ToList();

            for (int i = 0; i < comandList.Count; i++)
            {
                this.JobList.Add(comandList[i]);
            }

            return true;
        }
    }
}
