/*
 * Checks that FileUtil.CreateFileUri builds a file URI whose local path gives back a name
 * containing '#' and '%'.
 */
using System;
using System.IO;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Util
{
    public class FileUtilTests
    {
        [Fact]
        public void FileUri_PointsAtTheFileEvenWithHashAndPercentInItsName()
        {
            string path = Path.Combine(Path.GetTempPath(), "plate #1 100%.png");

            Uri uri = FileUtil.CreateFileUri(path);

            Assert.True(uri.IsFile);
            // In a URI, '#' starts a fragment and '%' starts an escape, so either could cut or
            // change the path.
            Assert.Equal(Path.GetFullPath(path), uri.LocalPath);
        }
    }
}
