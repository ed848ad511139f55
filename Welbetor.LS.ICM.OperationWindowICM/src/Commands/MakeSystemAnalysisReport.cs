/*
 * Bundles a set of files into one Open Packaging Conventions (zip) package, with each file listed
 * as a PackContent. CreatePackage opens or overwrites the target package. For each entry it builds
 * a part URI from the relative name, creates a compressed part, streams the source file into it
 * and adds a package-level relationship to that part. Any entry that fails at any of these steps
 * is logged through the framework log and skipped, so the rest of the package is still written. A
 * failure that escapes the loop, such as Package.Open throwing, is logged once and the method
 * returns normally.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Net.Mime;
using Welbetor.LS.ICM.ActivationView.Views;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// One file to pack: SourceFileNameAbs is the path the bytes are read from,
    /// PackageFileNameRelative is the '/'-separated name the part gets inside the package, and
    /// MediaTypeName becomes the part's content type.
    /// </summary>
    public class PackContent
    {
        public string SourceFileNameAbs { get; set; }
        public string PackageFileNameRelative { get; set; }

        public string MediaTypeName { get; set; }
    }

    /// <summary>
    /// Marked obsolete. The report command below writes its archives through PackageWriter2, not
    /// through this class.
    /// </summary>
    [Obsolete(".Net4.0以前で使えるライブラリ。4.5以降はPackageWriter2を使用してください。")]
    public class PackageWriter
    {

        #region Fields
        /// <summary>
        /// Relationship type put on the package-level relationship created for every part whose
        /// content was copied in.
        /// </summary>
        private const string PackageRelationshipType = "http://schemas.welbetor.com/opc/2010/CV1000/document";
        #endregion

        #region Create(public)
        /// <summary>
        /// Walks fileInfos in order and never throws to the caller. A null array or a null entry
        /// raises inside a try block, so it is only logged. FileMode.Create replaces any existing
        /// file at packageName.
        /// </summary>
        public static void CreatePackage(string packageName, params PackContent[] fileInfos)
        {
            try
            {
                using (Package package = Package.Open(packageName, FileMode.Create))
                {
                    foreach (var info in fileInfos)
                    {
                        Uri partUri;
                        try
                        {
                            // A '#' in a relative URI would start a fragment, which CreatePartUri
                            // rejects with ArgumentException. Escaping it keeps such names usable,
                            // for example "Log/A#1.txt" becomes "Log/A%231.txt".
                            partUri = PackUriHelper.CreatePartUri(new Uri(info.PackageFileNameRelative.Replace("#", "%23"), UriKind.Relative));
                        }
                        catch(ArgumentException arge)
                        {
                            FrameWorkService.Provider.Current.WriteLog(
                                new Welbetor.LS.ICM.FrameWorkService.HandledException()
                                {
                                    Information = "PackUriHelper.CreatePartUri throw ArgumentException :"+info.PackageFileNameRelative, 
                                    InnerException = arge
                                } );
                            // A bad name skips only this entry and never aborts the package.
                            continue;
                        }
                        catch (Exception e)
                        {
                            FrameWorkService.Provider.Current.WriteLog(
                               new Welbetor.LS.ICM.FrameWorkService.HandledException()
                               {
                                   Information = "PackUriHelper.CreatePartUri throw Exception :" + info.PackageFileNameRelative,
                                   InnerException = e
                               });
                            continue;
                        }

                        PackagePart part;
                        try
                        {
                            // Maximum compression is requested for every part. A second entry with
                            // the same relative name makes CreatePart throw, so only the first
                            // entry with that name is packed and later ones are logged and
                            // skipped.
                            part = package.CreatePart(partUri, info.MediaTypeName, CompressionOption.Maximum);
                        }
                        catch (Exception e)
                        {
                            FrameWorkService.Provider.Current.WriteLog(
                                new Welbetor.LS.ICM.FrameWorkService.HandledException()
                                {
                                    Information = " Package.CreatePart throw Exception :" + info.PackageFileNameRelative,
                                    InnerException = e
                                });
                            continue;
                        }
                        try
                        {
                            // FileShare.ReadWrite lets the file be read while another handle still
                            // has it open for writing, as with a log that is in use.
                            using (var src = new FileStream(info.SourceFileNameAbs, FileMode.Open
                                , FileAccess.Read, FileShare.ReadWrite))
                            {
                                // The relationship is added only after the copy completes. If
                                // opening or reading the source fails, the part already created
                                // stays in the package with no content and no relationship.
                                CopyStream(src, part.GetStream());
                            }

                            package.CreateRelationship(part.Uri, TargetMode.Internal, PackageRelationshipType);
                        }
                        catch (UnauthorizedAccessException ua)
                        {
                            FrameWorkService.Provider.Current.WriteLog(
                                new Welbetor.LS.ICM.FrameWorkService.HandledException()
                                {
                                    Information = "UnauthorizedAccessException on "+info.PackageFileNameRelative
                                    ,
                                    InnerException = ua
                                }
                                );
                            continue;
                        }
                        catch (FileNotFoundException efile)
                        {

                            Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(
                                new Welbetor.LS.ICM.FrameWorkService.HandledException()
                                {
                                    Information = "UnauthorizedAccessException on " + info.PackageFileNameRelative
                                    ,
                                    InnerException = efile
                                }
                                );
                            continue;
                        }
                        catch (Exception e)
                        {
                            
                            Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(
                               new Welbetor.LS.ICM.FrameWorkService.HandledException()
                               {
                                   Information = "Exception on " + info.PackageFileNameRelative
                                   ,
                                   InnerException = e
                               }
                               );
                            continue;
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when Package.Open fails or when something throws outside the per-entry
                // handlers, including while the package is disposed and flushed.
                Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(
                    new Welbetor.LS.ICM.FrameWorkService.HandledException()
                    {
                        Information = "Package.Open(  throw Exception :" + packageName
                        ,
                        InnerException = e
                    }
                    );
            }
        }
        #endregion

        #region private function
        /// <summary>
        /// Copies in 4096-byte (0x1000) chunks until Read returns 0. For a 10000-byte file it
        /// writes 4096, 4096 and 1808 bytes, then stops. Neither stream is closed here.
        /// </summary>
        private static void CopyStream(Stream source, Stream target)
        {
            const int bufSize = 0x1000;

            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }

        #endregion
    }
}
