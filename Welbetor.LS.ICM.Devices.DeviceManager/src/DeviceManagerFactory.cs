/*
 * Picks the device manager implementation for a machine type and fills it with the current
 * configuration and settings.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    // Inside this namespace, so that it is found before the namespace Welbetor.LS.ICM.Model.
    using Model = Welbetor.LS.ICM.Model.Models;

    public class DeviceManagerFactory
    {
        public static IDeviceManageable Create(Model.EquipmentProvider equipmentProvider, Model.SettingProvider settingProvider = null)
        {
            IDeviceManageable target = null;
            // Only CV1000 gets DeviceManager; any other machine type, including one added later,
            // gets the ICM manager.
            if (equipmentProvider.MachineType == EMachineType.CV1000)
            {
                target = CreateCV1000();
            }
            else
            {
                // When either provider is null, the matching property stays null, and HasGasMixer
                // then reports false.
                target = CreateICM(equipmentProvider, settingProvider);
            }

            return target;
        }
        //モデル分けもれ排除の為に新設
        public static IDeviceManageable CreateICM(
            Model.EquipmentProvider equipmentProvider = null, Model.SettingProvider settingProvider = null)
        {
            //未設定状態もあるので?ついてますが、通常必須
            return new DeviceICMManager()
            {
                Equipment = equipmentProvider?.Config,
                SystemSetting = settingProvider?.System,
            };

        }
        //モデル分けもれ排除の為に新設
        public static IDeviceManageable CreateCV1000()
        {
            return new DeviceManager();
        }
    }
}
