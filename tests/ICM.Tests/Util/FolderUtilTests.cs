/*
 * Swaps the static VersionInfoCollecter.MainAssembly to check that GetSystemSettingFolder gives
 * the main program's folder for each tool assembly. It then checks CheckAccessFolder on a new
 * folder and a missing one.
 */
using System;
using System.IO;
using System.Reflection;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Util
{
    public class FolderUtilTests
    {
        /// <summary>
        /// The adjustment and PD calibration tools name the settings folders from their own
        /// assembly; they read those of the main program, which the administration tool writes.
        /// </summary>
        [Fact]
        public void Tools_ReadTheMainProgramsSettingFolder()
        {
            // MainAssembly is static and seen by other tests, so it is put back in finally.
            Assembly saved = VersionInfoCollecter.MainAssembly;
            try
            {
                // The main program's own assembly gives the folder the tools must match.
                VersionInfoCollecter.MainAssembly = typeof(Welbetor.LS.ICM.StartUpView.CQ1ArgumentModel).Assembly;
                string main = FolderUtil.GetSystemSettingFolder(false);
                foreach (Assembly tool in new[] { typeof(Welbetor.LS.ICM.AdjustmentTool.Model.SerialComToolSetting).Assembly, typeof(Welbetor.LS.ICM.PDCalibrationTool.SerialComToolSetting).Assembly })
                {
                    VersionInfoCollecter.MainAssembly = tool;
                    Assert.Equal(main, FolderUtil.GetSystemSettingFolder(false));
                }
            }
            finally
            {
                VersionInfoCollecter.MainAssembly = saved;
            }
        }

        [Fact]
        public void CheckAccessFolder_ReportsAWritableFolderAndAMissingOne()
        {
            string dir = Path.Combine(Path.GetTempPath(), "icm-tests-" + Guid.NewGuid().ToString("N"));
            // Creates the new folder so the access check has somewhere to write.
            FolderUtil.CheakDirectory(dir);

            // A writable folder gives true, a null message and no leftover files, so the write
            // probe removes its file.
            Assert.True(FolderUtil.CheckAccessFolder(dir, out string ok));
            Assert.Null(ok);
            Assert.Empty(Directory.GetFiles(dir));
            Assert.False(FolderUtil.CheckAccessFolder(Path.Combine(dir, "none"), out string message));
            // The failure message must not name the probe file.
            Assert.DoesNotContain("file_writing_test", message);
        }
    }
}
