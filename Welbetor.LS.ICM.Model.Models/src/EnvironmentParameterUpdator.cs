/*
 * Fills in default CO2 concentration and gas flow settings on CQ1-type environment parameters
 * whose settings are entirely zero, and reports whether anything changed. Update checks the cover
 * type and hands off to the helper. The helper repeats those checks and walks each temperature
 * table.
 */
using Welbetor.LS.ICM.Model.Models.ECParam;

namespace Welbetor.LS.ICM.Model.Models
{
    public static class EnvironmentParameterUpdator
    {
        public static bool Update(EnvironmentControlParameter target)
        {
            if (target == null || target.CoverType != ECoverType.CQ1)
            {
                return false;
            }

            return UpdateCO2Parameter(target);
        }

        private static bool UpdateCO2Parameter(EnvironmentControlParameter target)
        {
            if (target == null || target.CoverType != ECoverType.CQ1 || target.TemperatureTableList == null)
            {
                return false;
            }

            bool updated = false;
            foreach (EnvironmentTable temperatureTable in target.TemperatureTableList)
            {
                // A null table or setting is skipped, since the null check returns false for it.
                if (IsCheckZeroParameter(temperatureTable?.SettingCO2Concentration_percent))
                {
                    // Replaced only when Value, Min and Max are all 0, regardless of Default. A
                    // setting with Min 0, Max 0 and Value 5 is left unchanged.
                    temperatureTable.SettingCO2Concentration_percent.Max = 7m;
                    temperatureTable.SettingCO2Concentration_percent.Min = 5m;
                    temperatureTable.SettingCO2Concentration_percent.Value = 5m;
                    temperatureTable.SettingCO2Concentration_percent.Default = 5m;
                    updated = true;
                }

                if (IsCheckZeroParameter(temperatureTable?.SettingCO2Gasflow_mlPerMin))
                {
                    temperatureTable.SettingCO2Gasflow_mlPerMin.Max = 200m;
                    temperatureTable.SettingCO2Gasflow_mlPerMin.Min = 25m;
                    temperatureTable.SettingCO2Gasflow_mlPerMin.Value = 50m;
                    temperatureTable.SettingCO2Gasflow_mlPerMin.Default = 50m;
                    updated = true;
                }
            }
            // True if at least one setting in any table was replaced.
            return updated;
        }

        private static bool IsCheckZeroParameter(NumericSetting  param)
        {
            return param != null && param.Value == 0m && param.Min == 0m && param.Max == 0m;
        }

    }
}
