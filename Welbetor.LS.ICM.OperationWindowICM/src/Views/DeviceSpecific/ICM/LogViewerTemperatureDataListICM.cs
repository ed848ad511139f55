/*
 * ICM variant of the log viewer's temperature data. It names eight EICMThermoSensorChNum channels
 * and supplies a single default series, Chamber, under key -1.
 */
using System.Collections.Generic;
using System.Windows.Forms.DataVisualization.Charting;
using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.DeviceSpecific.ICM
{
    public class LogViewerTemperatureDataListICM : LogViewerTemperatureDataList
    {
        /// <summary>
        /// Any channel missing from this table is named Unknown.
        /// </summary>
        private readonly Dictionary<EICMThermoSensorChNum, string> TempSensorDic = new Dictionary<EICMThermoSensorChNum, string>()
        {
            { EICMThermoSensorChNum.CabinTemperature1, "CabinTemperature1" },
            { EICMThermoSensorChNum.CabinTemperature2, "CabinTemperature2" },
            { EICMThermoSensorChNum.LensChanger, "LensChanger" },
            { EICMThermoSensorChNum.TopStageHeater1, "TopStageHeater1" },
            { EICMThermoSensorChNum.TopStageHeater2, "TopStageHeater2" },
            { EICMThermoSensorChNum.TopStageHeater3, "TopStageHeater3" },
            { EICMThermoSensorChNum.MiddleStageHeater1, "MiddleStageHeater1" },
            { EICMThermoSensorChNum.MiddleStageHeater2, "MiddleStageHeater2" }
        };

        private readonly Dictionary<int, Series> defaultSeriesTemperatures = new Dictionary<int, Series>()
        {
            { -1, new Series("Chamber") },
        };

        public override Dictionary<int, Series> DefaultSeriesTemperatures => defaultSeriesTemperatures;

        public override string GetTemperatureSensorName(int key)
        {
            // Checking ContainsKey before using the indexer turns an unlisted channel into Unknown
            // instead of an exception. For example, any int that casts to a value outside these
            // eight entries gives Unknown.
            if (!TempSensorDic.ContainsKey((EICMThermoSensorChNum)key))
            {
                return "Unknown";
            }

            return TempSensorDic[(EICMThermoSensorChNum)key];
        }
    }
}
