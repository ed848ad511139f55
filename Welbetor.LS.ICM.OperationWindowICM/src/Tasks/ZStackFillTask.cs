/*
 * Runs z-slice filling for a list of measurements on a background worker, one measurement at a
 * time, and reports a status string when done. The worker is created with its handlers on first
 * use. FillAllZSliceAsync starts it, CancelExport asks it to stop, and progress events are
 * forwarded to ReportProgress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
  public class ZStackFillTask
  {
    /// <summary>
    /// A busy worker throws on a second RunWorkerAsync, so callers check this before
    /// FillAllZSliceAsync.
    /// </summary>
    public bool IsProcessing { get { return Bw.IsBusy; } }

    private BackgroundWorker Bw
    {
      get
      {
        // Created on first access so the three handlers are attached only once.
        if (bw == null)
        {
          bw = new BackgroundWorker();
          bw.WorkerSupportsCancellation = true;
          bw.WorkerReportsProgress = true;
          bw.DoWork += new DoWorkEventHandler(bw_DoWork);
          bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
          bw.ProgressChanged += (sender, arg) => ReportProgress(arg);
        }
        return bw;
      }
    }
    private BackgroundWorker bw;

    public string ExperimentSource { get; set; }

    public Action<string> Completed
    {
      get
      {
        return completed;
      }
      set
      {
        completed = value;
      }
    }
    /// <summary>
    /// Starts as a no-op, so a run can finish when no callback was assigned.
    /// </summary>
    private Action<string> completed = s => { };

    public Action<System.ComponentModel.ProgressChangedEventArgs> ReportProgress
    {
      get
      {
        return reportProgress;
      }
      set
      {
        reportProgress = value;
      }
    }
    private Action<System.ComponentModel.ProgressChangedEventArgs> reportProgress = p => { };

    public void FillAllZSliceAsync(List<Measurement> measurements)
    {
      // ExperimentSource is read on the worker thread for each measurement, so set it before this
      // call.
      Bw.RunWorkerAsync(measurements);
    }

    public void CancelExport()
    {
      Bw.CancelAsync();
    }

    private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      Application.Current.MainWindow.Cursor = Cursors.Arrow;
      // An exception thrown by the filler ends DoWork and arrives here as Error. It is reported as
      // "Failed: " plus its message, before Cancelled is looked at.
      if (e.Error != null)
      {
        Provider.Current.WriteLog(new OperationLog() { Information = "FillAllZStack failed: " + e.Error });
        Completed("Failed: " + e.Error.Message);
        return;
      }
      Completed(e.Cancelled ? "Cancelled" : "Completed");
    }

    private void bw_DoWork(object sender, DoWorkEventArgs e)
    {
      // A thread-pool thread can be named only once, and setting Name again throws, so it is named
      // only while still unnamed.
      if (Thread.CurrentThread.Name == null)
        Thread.CurrentThread.Name = "FillZStackAllSlicesTask";

      var measurements = e.Argument as List<Measurement>;
      // The delegate is passed on to the filler as well as checked between measurements.
      Func<bool> CancellationPending = () => Bw.CancellationPending;
      int count = 0;
      foreach (var measurement in measurements)
      {
        Provider.Current.WriteLog(new OperationLog() { Information = "FillAllZStack [" + measurement + "]" });
        ZCenterChImageZStackFiller2.FillAllZSlices(measurement, ExperimentSource, CancellationPending);
        count++;
        // Percent done by measurement count, e.g. 2 of 3 gives 66. Cancel is checked only after a
        // measurement is finished.
        Bw.ReportProgress(count * 100 / measurements.Count, count.ToString());
        if (CancellationPending())
          break;
      }
      // When cancel was requested, this makes the completed handler report "Cancelled", even if
      // the last measurement had already finished.
      e.Cancel = Bw.CancellationPending;
    }
  }
}
