/*
 * Extension method that sums the byte sizes of all files under a folder, recursing into
 * subfolders; a missing folder counts as 0.
 */
using System.IO;
using System.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
  public static class DirectoryInfoEnhanceer
  {
    public static long GetDirectorySize(this DirectoryInfo dirInfo)
    {
      long result = 0;
      if (!dirInfo.Exists)
        return result;
      // AsParallel does not make the loop body concurrent: foreach takes results one at a time on
      // this thread, so the running total has no race.
      foreach (FileInfo fi in dirInfo.EnumerateFiles().AsParallel())
      {
        result += fi.Length;
      }
      foreach (DirectoryInfo subFolder in dirInfo.EnumerateDirectories().AsParallel())
      {
        result += subFolder.GetDirectorySize();
      }
      return result;
    }
  }
}
