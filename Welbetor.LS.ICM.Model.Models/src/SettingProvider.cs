/*
 * Holds the application's current language, system, user, compatibility, stitch and flat-field
 * settings. Assigning System pushes values into static state elsewhere: the image-merge GC count,
 * the free-disk margins and the thread-pool minimums. Assigning StitchParameter passes the new
 * value to StitchHelper's camera aperture setting. SetThreadPoolMinThreads switches the
 * thread-pool minimums between a normal and a fast mode, and it remembers the last mode applied so
 * that a repeated request is skipped.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Schema = Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public class SettingProvider
    {
        
        public UsingLanguage UsingLanguage { get { return this.usingLanguage; } set { this.usingLanguage = value; } }
        UsingLanguage usingLanguage = UsingLanguage.GenDefault();
        
        public Schema.SystemSetting System
        {
            get { return this.system; }
            set
            {
                this.system = value;
                SetSystemSettingParam();
            }
        }

        Schema.SystemSetting system;

        private void SetSystemSettingParam()
        {
            // Assigning null leaves the previously applied static values in place.
            if (system == null) return;

            
            ImageStackMerge.runningGCCorrectCount = system.OtherSystemParameters.NumberOfSuppressGCWithImageStackMerge;

            
            // Margins are given in gigabytes and stored in bytes, counting 1 GB as 1e9; for
            // example, 20 becomes 20,000,000,000.
            EstimateIndexCalculater.FreeMarginSystemDrive = system.OtherSystemParameters.SystemDriveMarginGB * 1e9;
            EstimateIndexCalculater.FreeMarginDataDrive = system.OtherSystemParameters.DataDriveMarginGB * 1e9;
            Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new FrameWorkService.TraceLog
            {
                Information = string.Format("ThreadPoolMinThreads - SystemMinThread:{0}, SystemIOMinThread:{1}", MinThreadParameter.system_work_min_thread, MinThreadParameter.system_io_min_thread)
            });
            // Clearing the remembered mode makes the next call apply the new settings' normal-mode
            // minimums, even when normal mode was the last one applied.
            isPreviousMinThreadSetting = null;
            SetThreadPoolMinThreads();
        }

        bool? isPreviousMinThreadSetting = null;
        /// <summary>
        /// Requires System to be set, because the minimums come from its MinThreadParameter.
        /// Passing false applies the normal minimums and passing true applies the fast-time ones.
        /// </summary>
        public void SetThreadPoolMinThreads(bool isFastTime = false)
        {
            if (isPreviousMinThreadSetting != null && isPreviousMinThreadSetting.Value == isFastTime)
                return;

            Action setAct;
            if (isFastTime)
                setAct = this.System.MinThreadParameter.SetThreadPoolMinThreadsForFastTime;
            else
                setAct = this.System.MinThreadParameter.SetThreadPoolMinThreads;
            setAct();

            int worker, completionPort;
            // Reads back the thread pool's actual minimums so that the log shows what took effect.
            MinThreadParameter.GetSystemThreadPoolMinThreads(out worker, out completionPort);
            Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new FrameWorkService.TraceLog
            {
                Information = string.Format("ThreadPoolMinThreads - MinThread:{0}, IOMinThread:{1}", worker, completionPort)
            });

            // The mode is recorded only after it has been applied, so if applying throws, the next
            // call tries again.
            isPreviousMinThreadSetting = isFastTime;
        }


        
        public Schema.UserSetting User { get { return this.user; } set { this.user = value; } }

        Schema.UserSetting user;
            

        public CompatibleCV1000Setting CompatibleCV1000 { get { return this.compatibleCV1000; } set { this.compatibleCV1000 = value; } }

        CompatibleCV1000Setting compatibleCV1000 = new CompatibleCV1000Setting();
            

        public Schema.StitchParameter StitchParameter 
        { 
            get { return stitchParameter; }
            set
            {
                stitchParameter = value;
                // Each assignment forwards the new value to StitchHelper, so the aperture setting
                // there follows this property.
                StitchHelper.SetCameraAperature(stitchParameter);
            }
        }

        Schema.StitchParameter stitchParameter;

        public Schema.FlatFieldCalibrationParameter FlatFieldCalibrationParameter { get { return this.flatFieldCalibrationParameter; } set { this.flatFieldCalibrationParameter = value; } }

        Schema.FlatFieldCalibrationParameter flatFieldCalibrationParameter;
    }
}
