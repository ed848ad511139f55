/*
 * Copies measurement folders to export destinations on a BackgroundWorker, reporting per-pair
 * progress and gathering failures rather than stopping. bw_DoWork first copies the experiment's
 * top-level .bat and .xml files into ExportingRoot, then for each pair pulls preview images into
 * the source through CopyMapImageFiles and copies the tree with CopyDirectory. ExperimentSource
 * and ExportingRoot must be set before ExportAsync, since the worker reads them.
 * bw_RunWorkerCompleted restores the arrow cursor and passes a status word and the (path,
 * exception) list to Completed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Util;
using Input = System.Windows.Input;
using LsRes = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
  public struct FileNamePair
  {
    public string Source { get; set; }
    public string Destination { get; set; }
  }

  public class MeasurementExporter
  {
    public bool IsProcessing { get { return Bw.IsBusy; } }
    /// <summary>
    /// Created on first use so handlers attach once; ProgressChanged and RunWorkerCompleted run on
    /// the starting thread when it has a synchronization context, such as the WPF UI thread.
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

    public string ExperimentSource { get;  set; }

    /// <summary>
    /// 指定された計測データエクスポートフォルダに全てのファイルを付随するサマリーファイルも生成する
    /// </summary>
    public string ExportingRoot { get; set; }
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

    /// <summary>
    /// Calling this while IsProcessing is true makes BackgroundWorker throw
    /// InvalidOperationException.
    /// </summary>
    public void ExportAsync(List<FileNamePair> sourceAndDestinations)
    {
      Bw.RunWorkerAsync(sourceAndDestinations);
    }

    public void CancelExport()
    {
      Bw.CancelAsync();
    }

    void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      Application.Current.MainWindow.Cursor = Input.Cursors.Arrow;
      List<Tuple<string, Exception>> exceptions = new List<Tuple<string, Exception>>();
      if (e.Cancelled)
      {
        // Failures gathered before cancelling are dropped; the callback gets an empty list.
        Completed("Cancelled", exceptions);
        return;
      }


      // An exception that escaped bw_DoWork, e.g. one of neither caught type, is reported against
      // ExportingRoot.
      if (e.Error != null)
      {
        exceptions.Add(new Tuple<string, Exception>(ExportingRoot, e.Error));
        Provider.Current.WriteLog(new HandledException() { InnerException = e.Error, Information = e.Error.ToString() });
        Completed("Completed", exceptions);
        return;
      }
      exceptions = e.Result is List<Tuple<string, Exception>> ? (List<Tuple<string, Exception>>)e.Result : null;
      Completed("Completed", exceptions);
    }

    void bw_DoWork(object sender, DoWorkEventArgs e)
    {
      var sourceAndDestinations = e.Argument as List<FileNamePair>;
      Func<bool> CancellationPending = () => Bw.CancellationPending;
      int count = 0;
      List<Tuple<string, Exception>> exceptions = new List<Tuple<string, Exception>>();

      {
        // The unanchored pattern matches any path containing .bat or .xml; only the top level of
        // ExperimentSource is searched, copies overwrite, and cancellation is not checked here.
        Regex regex = new Regex(@".*\.bat|.*\.xml");
        foreach (string file in Directory.EnumerateFiles(ExperimentSource).Where(file => regex.IsMatch(file)))
        {
          string targetFilename = Path.GetFileName(file);
          string outputFile = Path.Combine(ExportingRoot, targetFilename);
          try
          {
            File.Copy(file, outputFile, true);
          }
          catch (IOException e2)
          {
            exceptions.Add(new Tuple<string, Exception>(outputFile, e2));
            Provider.Current.WriteLog(new HandledException() { InnerException = e2, Information = e2.ToString() });
          }
          catch (UnauthorizedAccessException e2)
          {
            exceptions.Add(new Tuple<string, Exception>(outputFile, e2));
            Provider.Current.WriteLog(new HandledException() { InnerException = e2, Information = e2.ToString() });
          }
        }
      }

      // Each pair stands alone: an IO or access failure is logged and recorded with the
      // destination, and the loop goes on.
      foreach (FileNamePair sourceAndDestination in sourceAndDestinations)
      {
        if (CancellationPending())
          break;
        Provider.Current.WriteLog(new OperationLog() { Information = "Exporting [" + sourceAndDestination.Source + "] >>> [" + sourceAndDestination.Destination + "]" });
        try
        {
          // Runs first so the Preview folders and rewritten MapDir.xml it adds to the source are
          // copied too.
          CopyMapImageFiles(sourceAndDestination.Source, ExperimentSource, CancellationPending);
          CopyDirectory(sourceAndDestination.Source, sourceAndDestination.Destination, CancellationPending);
        }
        catch (IOException exp)
        {
          exceptions.Add(new Tuple<string, Exception>(sourceAndDestination.Destination, exp));
          Provider.Current.WriteLog(new HandledException() { InnerException = exp, Information = exp.ToString() });
        }
        catch (UnauthorizedAccessException exp)
        {
          exceptions.Add(new Tuple<string, Exception>(sourceAndDestination.Destination, exp));
          Provider.Current.WriteLog(new HandledException() { InnerException = exp, Information = exp.ToString() });
        }
        // Counted whether or not the pair succeeded, so with 3 pairs progress goes 33, 66, 100.
        count++;
        Bw.ReportProgress(count * 100 / sourceAndDestinations.Count, count.ToString());
      }
      e.Cancel = Bw.CancellationPending;
      e.Result = exceptions;
    }

    /// <summary>
    /// For each MapDir.xml entry, copies preview images from the experiment folder into a Preview
    /// subfolder of the source and rewrites the entry's path; a missing or unreadable MapDir.xml
    /// returns with nothing changed.
    /// </summary>
    private void CopyMapImageFiles(string sourceDirName, string sourceExperiment, Func<bool> CancellationPending)
    {
      MapDirData mapPreDir = new MapDirData();
      {
        //ディレクトリ構成ファイルの読み込み
        string mapFile = Path.Combine(sourceDirName, "MapDir.xml");
        if (!File.Exists(mapFile))
          return;
        try
        {
          mapPreDir.ReadMapDirXML(mapFile);
        }
        catch (Exception e)
        {
          Provider.Current.WriteLog(new HandledException() { InnerException = e, Information = "MeasurementExporter.cs_MapDir.XMLの読込に失敗, " + mapFile });
          return;
        }

        //３次元対応のプレビュー情報のコピー
        string sourcePreview = Path.Combine(sourceDirName, "Preview");
        if (!Directory.Exists(sourcePreview))
        {
          System.IO.Directory.CreateDirectory(sourcePreview);
        }
        foreach (MapDirIndex idx in mapPreDir.ListMapIndex)
        {
          // Every DirPath must contain "Preview", or IndexOf gives -1 and Substring throws an
          // exception bw_DoWork does not catch. E.g. Run1\Preview\Z01 maps to
          // sourceDirName\Preview\Z01.
          int startIdx = idx.DirPath.IndexOf("Preview");
          string previewFilePath = Path.Combine(sourceDirName, idx.DirPath.Substring(startIdx));

          // An entry whose target folder already exists is left alone, with no copy and no path
          // change.
          if (!Directory.Exists(previewFilePath))
          {
            Directory.CreateDirectory(previewFilePath);
            string sourcePreviewFilePath = Path.Combine(ExperimentSource, idx.DirPath);

            if (Directory.Exists(sourcePreviewFilePath))
            {
              foreach (string prPath in Directory.EnumerateFiles(sourcePreviewFilePath).AsParallel())
              {
                if (CancellationPending())
                  return;
                File.Copy(prPath, Path.Combine(previewFilePath, Path.GetFileName(prPath)), true);
              }
            }
            // Drops the ExperimentSource prefix and separator, giving a path relative to the
            // experiment folder when sourceDirName lies under it, e.g. M1\Preview\Z01.
            idx.DirPath = previewFilePath.Substring(ExperimentSource.Length + 1);

          }

        }
        // Reached only without cancellation; returning early leaves MapDir.xml as it was, while
        // already copied files stay.
        File.Delete(mapFile);
        mapPreDir.Save(mapFile);
      }
    }

    /// <summary>
    /// Copies files, then subfolders recursively, overwriting; returns false on cancellation or a
    /// No answer after a failed copy, and a false from any subfolder stops the whole copy.
    /// bw_DoWork ignores the result.
    /// </summary>
    public static bool CopyDirectory(string sourceDirName, string destDirName, Func<bool> CancellationPending)
    {
      if (!Directory.Exists(destDirName))
      {
        Directory.CreateDirectory(destDirName);
        File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
      }
      // The trailing separator lets names be appended by plain concatenation.
      if (destDirName[destDirName.Length - 1] != Path.DirectorySeparatorChar)
        destDirName = destDirName + Path.DirectorySeparatorChar;
      DirectoryInfo dir = new DirectoryInfo(sourceDirName);

      foreach (string file in Directory.EnumerateFiles(sourceDirName).AsParallel())
      {
        if (CancellationPending())
          return false;
        try
        {
          File.Copy(file, destDirName + Path.GetFileName(file), true);
        }
        catch (IOException e)
        {
          Provider.Current.WriteLog(new HandledException() { InnerException = e, Information = file });
          // Yes skips the broken file and goes on; No stops this tree. Other exception types leave
          // the method.
          if (MessageBox.Show("["+ file + "]" + LsRes.MSG_MeasurementExp_ImageFileBrokenMSG1
            + System.Environment.NewLine + System.Environment.NewLine + e.Message + System.Environment.NewLine + System.Environment.NewLine
            + LsRes.MSG_MeasurementExp_ImageFileBrokenMSG2
            , LsRes.MSG_MeasurementExp_ImageFileBroken, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
          {
            // pass through   
          }
          else
          {
            return false;
          }
        }
      }
      foreach (string sub in Directory.GetDirectories(sourceDirName))
      {
        if (!CopyDirectory(sub, destDirName + Path.GetFileName(sub), CancellationPending))
          return false;
      }
      return true;
    }
  }
}
