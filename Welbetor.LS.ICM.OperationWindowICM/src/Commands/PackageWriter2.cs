/*
 * Builds a zip file at packageName holding a copy of each listed source file, stored under its
 * relative package name. Entry names made only of characters U+0001 to U+007F are kept as given,
 * and any other name is percent-escaped first. A file that fails to read or store is logged
 * through Provider.Current.WriteLog, and the loop goes on to the next file, so the package can
 * lack entries without the caller being told.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class PackageWriter2
    {
        public static void CreatePackage(string packageName, params PackContent[] fileInfos)
        {
            // File.Create replaces any existing file at packageName, and the archive writes its
            // central directory when it is disposed at the end of the inner using.
            using (var zipToOpen = File.Create(packageName))
            {
                // オプショナルでエンコードを指定できる
                using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create, false, Encoding.UTF8))
                {
                    foreach (var fileInfo in fileInfos)
                    {
                        try
                        {
                            var entryName = fileInfo.PackageFileNameRelative;
                            // エンコードされているパスで保存したほうがいいかどうかの判定し、ファイル名を可能ならエンコードしたものへ変更する
                            var fileNameToBeStored = Regex.IsMatch(entryName, @"^[\u0001-\u007F]*$") ? entryName : Uri.EscapeUriString(entryName);

                            ZipArchiveEntry entry = archive.CreateEntry(fileNameToBeStored);

                            // FileShare.ReadWrite lets the copy open a file that another process
                            // still has open for writing.
                            using (var source = new FileStream(fileInfo.SourceFileNameAbs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (Stream destination = entry.Open())
                            {
                                source.CopyTo(destination);
                            }
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Provider.Current.WriteLog(new HandledException
                            { Information = "UnauthorizedAccessException on " + fileInfo.PackageFileNameRelative, InnerException = ex });
                            continue;
                        }
                        catch (FileNotFoundException ex)
                        {
                            Provider.Current.WriteLog(new HandledException
                            { Information = "FileNotFoundException on " + fileInfo.PackageFileNameRelative, InnerException = ex });
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Catches everything else, such as the ArgumentException that
                            // CreateEntry throws for an empty entry name, logs it, and moves on.
                            Provider.Current.WriteLog(new HandledException
                            { Information = "Exception on " + fileInfo.PackageFileNameRelative, InnerException = ex });
                            continue;
                        }
                    }
                }
            }
        }
    }

}
