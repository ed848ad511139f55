extern alias cv4;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

// Mono 6.8 crashes now and then (SIGSEGV in metadata decoding) when test classes load the
// program's assemblies on several threads at once, so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ICM.Tests
{
    internal static class TestAssembly
    {
        /// <summary>
        /// OpenCvSharp4's libOpenCvSharpExtern.so holds its own libtiff (4.7), libjpeg, libpng, ... and
        /// exports their symbols, and Mono loads native libraries into one global scope. Loaded after
        /// System.Drawing's libgdiplus had brought in the system's libtiff 4.5, OpenCV bound part of
        /// its TIFF calls there: TIFFOpenOptionsAlloc came from 4.5 (a 40-byte block) and
        /// TIFFOpenOptionsSetWarnAboutUnknownTags from its own 4.7, which writes at offset 48, into
        /// the next heap chunk; a later malloc then aborted and the test host hung. Loaded first,
        /// before any test, its copies serve every library of the process.
        /// </summary>
        [ModuleInitializer]
        internal static void LoadOpenCvBeforeSystemDrawing()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix && RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                cv4::OpenCvSharp.Cv2.GetVersionString();
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks a module initializer; .NET Framework 4.8 does not have this attribute.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
