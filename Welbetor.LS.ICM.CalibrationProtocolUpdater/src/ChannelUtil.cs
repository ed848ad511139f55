/*
 * Fits a protocol's channel list to the light sources and emission filters of an equipment
 * configuration. ChannelUtil reads both lists from the configuration it is built with and cannot
 * be built when either list is missing or empty. Its RemoveCh, UpdateChNumber,
 * UpdateEmissionFilter and UpdateChName methods each change a ChannelList in place.
 * GetEmissionInfo sorts the filters once into the EmissionInfo lookup tables that filter matching
 * uses.
 */
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.CalibrationProtocolUpdater
{
    public class ChannelUtil
    {
        public ChannelUtil(EquipmentConfiguration config)
        {
            Config = config;

            // Thrown as InnerException so that Exec reports a missing light source or filter list
            // as a plain message.
            if (LightSourceList == null || LightSourceList.Count == 0)
            {
                throw new CalibrationProtocolUpdater.InnerException("There is no light source");
            }
            if (FilterList == null || FilterList.Count == 0)
            {
                throw new CalibrationProtocolUpdater.InnerException("There is no emission filter");
            }
        }

        private EquipmentConfiguration config;

        public EquipmentConfiguration Config
        {
            get { return config; }
            set { config = value; }
        }

        /// <summary>
        /// Null when no configuration is set; RemoveCh and UpdateEmissionFilter then return without
        /// changes.
        /// </summary>
        public LightSourceList LightSourceList
        {
            get
            {
                if (config == null)
                {
                    return null;
                }
                return config.LightSourceList;
            }
        }

        public EmissionFilterList FilterList
        {
            get
            {
                if (config == null)
                {
                    return null;
                }
                return config.EmissionFilters;
            }
        }

 
        /// <summary>
        /// Drops every channel whose light source index is not in the configuration; for example,
        /// indices {1, 2} with channels on 1, 3 and 5 leave only the channel on 1.
        /// </summary>
        public void RemoveCh(ChannelList chList)
        {
            if (LightSourceList == null || LightSourceList.Count == 0 || chList == null || chList.Count == 0)
            {
                return;
            }
            
            // Taken before removal because the list may end up empty.
            var firstCh = chList.First();


            var indexList = new HashSet<int>(LightSourceList.Select(source => source.LightSourceIndex));


            foreach (var ch in chList.ToArray())
            {
                if (indexList.Contains(ch.LightSource.LightSourceIndex) == false)
                {
                    chList.Remove(ch);
                }
            }

            // When no channel survives, the first original channel is kept but switched to the
            // configuration's first light source with its old power and exposure; its emission is
            // cleared so that UpdateEmissionFilter picks one by wavelength.
            if (chList.Count == 0)
            {
                // LightSoource見つからん
                var source = LightSourceList.First().ToLightSourceParameter();
                source.Power = firstCh.LightSource.Power;
                source.Exposure = firstCh.LightSource.Exposure;
                
                firstCh.LightSource = source;
                firstCh.Emission = null;

                chList.Add(firstCh);
            }
        }

        /// <summary>
        /// Numbers channels 1, 2, 3 in list order, so after a removal, channels numbered 1 and 3
        /// become 1 and 2.
        /// </summary>
        public void UpdateChNumber(ChannelList chList)
        {
            for (var i = 0; i < chList.Count; i++)
            {
                chList[i].Number = i + 1;
            }
        }

        public void UpdateEmissionFilter(ChannelList chList)
        {
            if (FilterList == null || FilterList.Count == 0 || chList == null || chList.Count == 0)
            {
                return;
            }

            var emissionInfo = GetEmissionInfo();

            foreach (var ch in chList.ToArray())
            {
                UpdateEmissionFilter(ch, emissionInfo);
            }
        }

        /// <summary>
        /// Filters are sorted by wavelength, then by wheel position: WaveList gets each wavelength
        /// once in ascending order, and each WaveToEmissionDic list is in wheel position order, so
        /// its first entry has the lowest position. Two filters with the same name make the Add
        /// below throw.
        /// </summary>
        public EmissionInfo GetEmissionInfo()
        {
            var info = new EmissionInfo();
            foreach (var emission
                in FilterList.OrderBy(filter => filter.WaveLength)
                             .ThenBy(filter => filter.FilterWheelPosition))
            {
                info.NameToEmissionDic.Add(emission.Name, emission);

                if (info.WaveToEmissionDic.ContainsKey(emission.WaveLength)==false)
                {
                    info.WaveToEmissionDic.Add(emission.WaveLength, new List<EmissionFilter>());
                }
                info.WaveToEmissionDic[emission.WaveLength].Add(emission);

                if (info.WaveList.Contains(emission.WaveLength) == false)
                {
                    info.WaveList.Add(emission.WaveLength);
                }
            }
            return info;
        }

        /// <summary>
        /// A channel whose emission names a configured filter is refreshed from that filter.
        /// Otherwise it gets the smallest filter wavelength at or above its light source
        /// wavelength, or the largest one if none is that high. With WaveList 450, 520, 600, a
        /// source at 500 passes 450 and stops at 520, a source at 400 stops at 450, and a source at
        /// 700 ends on 600.
        /// </summary>
        private void UpdateEmissionFilter(Channel ch, EmissionInfo emissionInfo)
        {
            if (ch.Emission != null && emissionInfo.NameToEmissionDic.ContainsKey(ch.Emission.Name))
            {
                ch.Emission = emissionInfo.NameToEmissionDic[ch.Emission.Name].ToEmissionFilterSetting(); ;
                return;
            }

            int match;
            var target = ch.LightSource.WaveLength;
            var smallest = emissionInfo.WaveList[0];

            for (var i = 1; i < emissionInfo.WaveList.Count; i++)
            {
                if (target <= smallest)
                {
                    break;
                }

                smallest = emissionInfo.WaveList[i];
            }
            match = smallest;

            ch.Emission = emissionInfo.WaveToEmissionDic[match].First().ToEmissionFilterSetting(); ;
        }

        /// <summary>
        /// The emission filter UpdateEmissionFilter would give ch, without changing ch.
        /// </summary>
        public EmissionFilterSetting GetEmissionFilterSetting(Channel ch, EmissionInfo emissionInfo)
        {
            var copy = (Channel)ch.Clone();
            UpdateEmissionFilter(copy, emissionInfo);
            return copy.Emission;
        }

        public void UpdateChName(ChannelList chList)
        {
            foreach (var ch in chList)
            {
                ch.Name = ch.ToString();
            }
        }
    }

    /// <summary>
    /// Lookup tables filled by GetEmissionInfo: distinct ascending wavelengths, filters by name,
    /// and filters grouped by wavelength.
    /// </summary>
    public class EmissionInfo
    {
        public List<int> WaveList
        {
            get { return waveList; }
            set { waveList = value; }
        }

        public Dictionary<string, EmissionFilter> NameToEmissionDic
        {
            get { return nameToEmissionDic; }
            set { nameToEmissionDic = value; }
        }

        public Dictionary<int, List<EmissionFilter>> WaveToEmissionDic
        {
            get { return waveToEmissionDic; }
            set { waveToEmissionDic = value; }
        }

        private List<int> waveList = new List<int>();

        private Dictionary<string, EmissionFilter> nameToEmissionDic = new Dictionary<string, EmissionFilter>();

        private Dictionary<int, List<EmissionFilter>> waveToEmissionDic = new Dictionary<int, List<EmissionFilter>>();
    }

}
