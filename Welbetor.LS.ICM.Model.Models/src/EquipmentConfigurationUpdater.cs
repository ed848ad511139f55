/*
 * Brings an equipment configuration up to format version "1.0" by repeatedly applying conversion
 * functions looked up by the configuration's current version string.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public class EquipmentConfigurationUpdater
    {
        Dictionary<string, Func<EquipmentConfiguration, EquipmentConfiguration>> UpdateFuncDic = new Dictionary<string, Func<EquipmentConfiguration, EquipmentConfiguration>>();

        public EquipmentConfigurationUpdater ()
        {
        }
        public EquipmentConfiguration Update(EquipmentConfiguration equipmentConfiguration)
        {
            // Stops once the version is "1.0" or no function is registered for it; each function
            // must change the version, or this loop never ends.
            while (equipmentConfiguration.FileInformation.Version != "1.0" && UpdateFuncDic.ContainsKey(equipmentConfiguration.FileInformation.Version))
            {
                equipmentConfiguration = UpdateFuncDic[equipmentConfiguration.FileInformation.Version].Invoke(equipmentConfiguration);
            }
            return equipmentConfiguration;
        }
    }
}
