/*
 * SS2K variant. It names twelve sensors of the SS2K interface's ThermoSensorID, which is a
 * different enum from the CQV type of the same name because of its namespace. It supplies three
 * default series, under keys -3, -2 and -1.
 */
using System.Collections.Generic;
using System.Windows.Forms.DataVisualization.Charting;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.DeviceSpecific.SS2K
{
    public class LogViewerTemperatureDataListSS2K : LogViewerTemperatureDataList
    {
        private readonly Dictionary<ThermoSensorID, string> TempSensorDic = new Dictionary<ThermoSensorID, string>()
        {
            { ThermoSensorID.CQMiddleStageHeater, "CQMiddleStageHeater" },
            { ThermoSensorID.CQLensChangerHeater, "CQLensChangerHeater" },
            { ThermoSensorID.CQAir, "CQAir" },
            { ThermoSensorID.CQTopStageHeater1, "CQTopStageHeater1" },
            { ThermoSensorID.CQTopStageHeater2, "CQTopStageHeater2" },
            { ThermoSensorID.CQGlassShutter, "CQGlassShutter" },
            { ThermoSensorID.CollectionMiddleHeater1, "CollectionMiddleHeater1" },
            { ThermoSensorID.CollectionMiddleHeater2, "CollectionMiddleHeater2" },
            { ThermoSensorID.CollectionTopHeater1, "CollectionTopHeater1" },
            { ThermoSensorID.CollectionTopHeater2, "CollectionTopHeater2" },
            { ThermoSensorID.CollectionPeltierMonitor1, "CollectionPeltierMonitor1" },
            { ThermoSensorID.CollectionPeltierMonitor2, "CollectionPeltierMonitor2" }
        };

        /// <summary>
        /// Chamber, Incubator and Collection under -3, -2 and -1, created once per instance. The
        /// property returns this same dictionary each time.
        /// </summary>
        private readonly Dictionary<int, Series> defaultSeriesTemperatures = new Dictionary<int, Series>()
        {
            { -3, new Series("Chamber") },
            { -2, new Series("Incubator") },
            { -1, new Series("Collection") }
        };

        public override Dictionary<int, Series> DefaultSeriesTemperatures => defaultSeriesTemperatures;

        public override string GetTemperatureSensorName(int key)
        {
            // Same lookup as the other variants. An int that casts to a ThermoSensorID missing
            // from TempSensorDic returns Unknown.
            if (!TempSensorDic.ContainsKey((ThermoSensorID)key))
            {
                return "Unknown";
            }

            return TempSensorDic[(ThermoSensorID)key];
        }
    }
}
