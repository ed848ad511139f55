/*
 * Abstract contract for device temperature data: default chart series by int key, and a sensor
 * name for an int key.
 */
using System.Collections.Generic;
using System.Windows.Forms.DataVisualization.Charting;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.DeviceSpecific
{
    public abstract class LogViewerTemperatureDataList
    {
        public abstract Dictionary<int, Series> DefaultSeriesTemperatures { get; }
        public abstract string GetTemperatureSensorName(int key);
    }
}
