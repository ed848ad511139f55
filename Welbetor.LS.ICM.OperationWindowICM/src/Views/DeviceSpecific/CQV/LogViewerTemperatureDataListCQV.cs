/*
 * Gives the log viewer its CQV temperature data: display names for ThermoSensorID values, and one
 * default chart series named Incubator under key -1. Callers pass a plain int sensor key, which is
 * cast to the enum before the lookup. It is one of the concrete LogViewerTemperatureDataList
 * subclasses.
 */
using System.Collections.Generic;
using System.Windows.Forms.DataVisualization.Charting;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.DeviceSpecific.CQV
{
    public class LogViewerTemperatureDataListCQV : LogViewerTemperatureDataList
    {
        /// <summary>
        /// Seventeen sensors. Any ThermoSensorID value not listed here is reported as Unknown by
        /// GetTemperatureSensorName.
        /// </summary>
        private readonly Dictionary<ThermoSensorID, string> TempSensorDic = new Dictionary<ThermoSensorID, string>()
        {
            { ThermoSensorID.ObjectiveLensHeater1, "ObjectiveLensHeater1" },
            { ThermoSensorID.ObjectiveLensHeater2, "ObjectiveLensHeater2" },
            { ThermoSensorID.ObjectiveLensHeater3, "ObjectiveLensHeater3" },
            { ThermoSensorID.ObjectiveLensHeater4, "ObjectiveLensHeater4" },
            { ThermoSensorID.ObjectiveLensHeater5, "ObjectiveLensHeater5" },
            { ThermoSensorID.ObjectiveLensHeater6, "ObjectiveLensHeater6" },
            { ThermoSensorID.TopStageHeater1, "TopStageHeater1" },
            { ThermoSensorID.TopStageHeater2, "TopStageHeater2" },
            { ThermoSensorID.TopStageHeater3, "TopStageHeater3" },
            { ThermoSensorID.InsideTemperature, "InsideTemperature" },
            { ThermoSensorID.MiddleStageHeater1, "MiddleStageHeater1" },
            { ThermoSensorID.MiddleStageHeater2, "MiddleStageHeater2" },
            { ThermoSensorID.BottomStageHeater1, "BottomStageHeater1" },
            { ThermoSensorID.BottomStageHeater2, "BottomStageHeater2" },
            { ThermoSensorID.BottomStageHeater3, "BottomStageHeater3" },
            { ThermoSensorID.OutsideTemperature, "OutsideTemperature" },
            { ThermoSensorID.HumidificationBlock, "HumidificationBlock" }
        };

        /// <summary>
        /// The Series is built once per instance. The property returns this same dictionary object
        /// each time, so changes a caller makes to it stay in place.
        /// </summary>
        private readonly Dictionary<int, Series> defaultSeriesTemperatures = new Dictionary<int, Series>()
        {
            { -1, new Series("Incubator") }
        };

        public override Dictionary<int, Series> DefaultSeriesTemperatures => defaultSeriesTemperatures;

        public override string GetTemperatureSensorName(int key)
        {
            // The int is cast without a range check, so any int is accepted. A value with no entry
            // returns Unknown instead of throwing KeyNotFoundException from the indexer.
            if (!TempSensorDic.ContainsKey((ThermoSensorID)key))
            {
                return "Unknown";
            }

            return TempSensorDic[(ThermoSensorID)key];
        }
    }
}
