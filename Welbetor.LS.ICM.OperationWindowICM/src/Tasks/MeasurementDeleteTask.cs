/*
 * Deletes measurement folders one after another on a BackgroundWorker, reporting progress per
 * folder and collecting access and IO failures instead of stopping. DeleteAsync hands the list to
 * bw_DoWork; when it ends, bw_RunWorkerCompleted restores the arrow cursor on the main window and
 * calls Completed with "Cancelled" or "Completed" plus the failures as (folder, exception) pairs.
 * Completed and ReportProgress start as no-ops, so they must be assigned before DeleteAsync for
 * the caller to receive anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
  public class MeasurementDeleteTask
  {
    public bool IsProcessing { get { return Bw.IsBusy; } }
    /// <summary>
    /// Created once on first use, so handlers are attached a single time and IsProcessing can be
    /// read before any run.
    /// </summary>
    private BackgroundWorker Bw
    {
      get
      {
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

    public string ExperimentSource {   get;  set; }
    public Action<string, List<Tuple<string, Exception>>> Completed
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
    private Action<string, List<Tuple<string, Exception>>> completed = (s, ex) => { };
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

    public void DeleteAsync(List<string> measurementFolders)
    {
      Bw.RunWorkerAsync(measurementFolders);
    }

    /// <summary>
    /// Only sets a flag; bw_DoWork reads it after each successful delete, so the folder in progress
    /// is still removed.
    /// </summary>
    public void CancelExport()
    {
      Bw.CancelAsync();
    }

    void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      Application.Current.MainWindow.Cursor = Cursors.Arrow;
      List<Tuple<string, Exception>> exceptions = new List<Tuple<string, Exception>>();
      if (e.Cancelled)
      {
        // A cancelled run passes an empty list, even when some folders had already failed.
        Completed("Cancelled", exceptions);
        return;
      }

      exceptions = e.Result is List<Tuple<string, Exception>> ? (List<Tuple<string, Exception>>)e.Result : null;
      Completed("Completed", exceptions);
    }

    void bw_DoWork(object sender, DoWorkEventArgs e)
    {
      var measurementFolders = e.Argument as List<string>;
      Func<bool> CancellationPending = () => Bw.CancellationPending;
      int count = 0;
      List<Tuple<string, Exception>> exceptions = new List<Tuple<string, Exception>>();
      foreach (var measurementFolder in measurementFolders)
      {
        Provider.Current.WriteLog(new OperationLog() { Information = "Deleting [" + measurementFolder + "]" });
        try
        {
          // Counted before the delete, so failed folders advance progress too: with 4 folders it
          // reports 25, 50, 75, 100.
          count++;

          DeleteMeasurementFolder(measurementFolder, CancellationPending);
          Bw.ReportProgress(count * 100 / measurementFolders.Count, count.ToString());
          // Cancellation is checked only after a successful delete; a failing folder always moves
          // on to the next one.
          if (CancellationPending())
            break;
        }
        catch (UnauthorizedAccessException exp)
        {
          Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = "TreatmentMapImageFiles()", Information = exp.ToString() });
          exceptions.Add(new Tuple<string, Exception>(measurementFolder, exp));
          // On failure the exception, not the count, goes out as UserState, which lets a
          // ReportProgress handler tell the two apart.
          Bw.ReportProgress(count * 100 / measurementFolders.Count, exp);
        }
        catch (IOException exp)
        {
          Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = "TreatmentMapImageFiles()", Information = exp.ToString() });
          exceptions.Add(new Tuple<string, Exception>(measurementFolder, exp));
          Bw.ReportProgress(count * 100 / measurementFolders.Count, exp);
        }
      }
      // True whenever cancellation was requested, even after the last folder, which makes the run
      // count as cancelled.
      e.Cancel = Bw.CancellationPending;
      e.Result = exceptions;
    }


    /// <summary>
    /// A folder that does not exist counts as deleted. An IOException from the delete is logged
    /// here and then goes up to the caller, as does UnauthorizedAccessException.
    /// </summary>
    private void DeleteMeasurementFolder(string measurementFolder, Func<bool> CancellationPending)
    {


      if (Directory.Exists(measurementFolder) == true)
      {
        try
        {
          Directory.Delete(measurementFolder, true);
        }
        catch (IOException exp)
        {
          Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = "TreatmentMapImageFiles()", Information = exp.ToString() });
          throw;
        }
      }
    }
  }
}
