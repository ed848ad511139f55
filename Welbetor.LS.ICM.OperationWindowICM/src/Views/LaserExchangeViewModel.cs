/*
 * Backs the laser exchange window: it lists the configured laser light sources and shows the
 * accumulated emission time and last update time of the selected one from a saved laser log.
 * SetLaserList rebuilds the list from the equipment configuration and reloads the log from its
 * file, or generates a default log when the file is missing, marking lasers whose name has no log
 * entry with "(+)". The reset command stores the old totals in the entry's history, zeroes the
 * entry, saves the file and rebuilds the list, keeping the current selection. Property change
 * notifications are raised on the UI dispatcher thread.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class LaserExchangeViewModel : ViewModelBase
    {

        private LaserLogList LaserLogList;

        private Dictionary<int, string> lightSourceList = new Dictionary<int, string>();
        /// <summary>
        /// Keys are light source indexes and values are display names, possibly ending in "(+)".
        /// </summary>
        public Dictionary<int, string> LightSourceList
        {
            get { return lightSourceList; }
            set
            {
                lightSourceList = value;
                RaisePropertyChanged("LightSourceList");
            }
        }

        private int selectedLaserIndex;
        /// <summary>
        /// A position in the dictionary's enumeration order, not a light source key; both text
        /// properties depend on it, so their notifications are raised too.
        /// </summary>
        public int SelectedLaserIndex
        {
            get { return selectedLaserIndex; }
            set
            {
                selectedLaserIndex = value;
                RaisePropertyChanged("SelectedLaserIndex");
                RaisePropertyChanged("EmissionTimeText");
                RaisePropertyChanged("LastUpdateTimeText");
            }
        }

        public string EmissionTimeText
        {
            get
            {
                // An out-of-range position yields a default pair with key 0, and SingleOrDefault
                // throws if several log entries share the index.
                var lastLog = LightSourceList.ElementAtOrDefault(SelectedLaserIndex);
                int index = lastLog.Key;
                long? totalEmissionTime = LaserLogList.SingleOrDefault(item => item.LightSourceIndex == index)?.TotalEmissionTime;
                return milliSec2TimeText(totalEmissionTime);


                // A missing log entry makes et.Value throw, which is caught and shown as "-"; e.g.
                // 90,061,000 ms is 1 day 1 h 1 min 1 s and shows as "25:01:01".
                string milliSec2TimeText(long? et)
                {
                    try
                    {
                        TimeSpan time = TimeSpan.FromMilliseconds(et.Value);
                        var h = time.Days * 24 + time.Hours;
                        string elapseTimeText = string.Format("{0}:{1:mm\\:ss}", h, time);

                        return elapseTimeText;
                    }
                    catch
                    {
                        return "-";
                    }
                }
            }
        }


        public string LastUpdateTimeText
        {
            get
            {
                var lastLog = LightSourceList.ElementAtOrDefault(SelectedLaserIndex);
                int index = lastLog.Key;
                // Same lookup as EmissionTimeText; with no entry the text is "-".
                DateTime? dt = LaserLogList.SingleOrDefault(item => item.LightSourceIndex == index)?.Time;
                string time = dt.HasValue ? dt.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss") : null;
                return time ?? "-";
            }
        }


        protected void RaisePropertyChanged(string propertyName)
        {
            // Off the UI thread, the notification runs synchronously on the dispatcher, so the
            // caller waits for it.
            if (System.Threading.Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            {
                Action act = () => base.RaisePropertyChanged(propertyName);
                Application.Current.Dispatcher.Invoke(act);
            }
            else
            {
                base.RaisePropertyChanged(propertyName);
            }
        }
        public LaserExchangeViewModel()
        {
            SetLaserList();
        }

        private RelayCommand<object> laserEmissionTimeResetCommand;
        /// <summary>
        /// Created on first access; the parameter must be a KeyValuePair&lt;int, string&gt;, such
        /// as an entry of LightSourceList, or the cast throws.
        /// </summary>
        public ICommand LaserEmissionTimeResetCommand
        {
            get
            {
                if (laserEmissionTimeResetCommand == null)
                {
                    laserEmissionTimeResetCommand = new RelayCommand<object>((obj) =>
                    {
                        var lightsourceinfo = (KeyValuePair<int, string>)obj;
                        int lightsourceindex = lightsourceinfo.Key;
                        string lightsourcename = lightsourceinfo.Value;
                        this.LaserEmissionTimeReset(lightsourceindex, lightsourcename);
                    });
                }
                return laserEmissionTimeResetCommand;
            }
        }

        private void LaserEmissionTimeReset(int lightsourceindex, string lightsourcename)
        {
            // 初期化する光源の経過時間を記録しておく
            foreach (LaserLog log in LaserLogList)
            {
                // Only the first entry with the index is reset.
                if (log.LightSourceIndex == lightsourceindex)
                {
                    LaserLog oldLog = new LaserLog()
                    {
                        TotalEmissionTime = log.TotalEmissionTime,
                        Time = DateTime.Now,
                        LightSourceIndex = log.LightSourceIndex,
                        Name = log.Name,
                        IsMounted = false,
                    };
                    log.ResetHistory.Add(oldLog);

                    log.Time = DateTime.Now;
                    log.TotalEmissionTime = 0;
                    // Removing the "(+)" marker makes the stored name match the configured name,
                    // so the marker is gone after the list is rebuilt.
                    log.Name = lightsourcename.Replace("(+)", string.Empty);
                    log.IsMounted = true;
                    Provider.Current.LaserTotalEmissionTimeDic[log.LightSourceIndex] = 0;
                    break;
                }
            }
            // The file is saved even if no entry matched, and SetLaserList reloads it, so the
            // screen shows the saved state.
            LaserLogList.Save(LaserLogList.FilePath);
            SetLaserList(this.SelectedLaserIndex);
            RaisePropertyChanged("EmissionTimeText");
            RaisePropertyChanged("LastUpdateTimeText");
        }




        private void SetLaserList(int selectIndex = 0)
        {
            var lightsourcelist = new Dictionary<int, string>();
            // Dictionary.Add throws if two lasers share a LightSourceIndex.
            foreach (ILightSource lightsource in MainViewModel.Current.EquipmentProvider.Config.LightSourceList)
            {
                // Only laser light sources are listed.
                if (lightsource.ToLightSourceParameter().Type == LightSourceType.Laser)
                {
                    lightsourcelist.Add(lightsource.LightSourceIndex, lightsource.Name);
                }
            }

            var fileName = LaserLogList.FilePath;

            if (!File.Exists(fileName))
            {
                LaserLogList = LaserLogList.GenDefault(MainViewModel.Current.EquipmentProvider.Config);
            }
            else
            {
                LaserLogList = LaserLogList.Load(fileName);
            }

            List<int> mountedLasers = new List<int>();

            foreach (var laser in lightsourcelist)
            {
                // A laser whose name matches no log entry is marked with "(+)".
                if (!LaserLogList.Any(item => item.Name == laser.Value))
                {
                    mountedLasers.Add(laser.Key);
                }
            }

            mountedLasers.ForEach(i => lightsourcelist[i] += "(+)");
            LightSourceList = lightsourcelist;

            // Setting the index raises the notifications for both text properties.
            SelectedLaserIndex = selectIndex;
        }
    }
}
