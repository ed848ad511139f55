using System;
using System.IO;
using System.Reflection;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Util
{
    public class FolderUtilTests
    {
        [Fact]
        public void SettingFolders_AreNamedByTheMainAssemblysCompanyAndProduct()
        {
            Assembly saved = VersionInfoCollecter.MainAssembly;
            VersionInfoCollecter.MainAssembly = typeof(FolderUtilTests).Assembly;
            try
            {
                string company = typeof(FolderUtilTests).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;
                string product = typeof(FolderUtilTests).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                Assert.Equal(Path.Combine(common, company, product), FolderUtil.GetSystemSettingFolder(false));
                Assert.Equal(Path.Combine(common, company, FolderUtil.CVPostProcessor_Setting_Folder, FolderUtil.CVPostProcessor_Log_Folder),
                    FolderUtil.GetCVPostProcessSystemLogFolder(false));
                Assert.Equal(Path.GetDirectoryName(typeof(FolderUtilTests).Assembly.Location), FolderUtil.GetExcutionRootFolder());
            }
            finally
            {
                VersionInfoCollecter.MainAssembly = saved;
            }
        }

        /// <summary>
        /// The adjustment and PD calibration tools name the settings folders from their own
        /// assembly; they read those of the main program, which the administration tool writes.
        /// </summary>
        [Fact]
        public void Tools_ReadTheMainProgramsSettingFolder()
        {
            Assembly saved = VersionInfoCollecter.MainAssembly;
            try
            {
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
            FolderUtil.CheakDirectory(dir);

            Assert.True(FolderUtil.CheckAccessFolder(dir, out string ok));
            Assert.Null(ok);
            Assert.Empty(Directory.GetFiles(dir));
            Assert.False(FolderUtil.CheckAccessFolder(Path.Combine(dir, "none"), out string message));
            Assert.DoesNotContain("file_writing_test", message);
        }
    }
}
