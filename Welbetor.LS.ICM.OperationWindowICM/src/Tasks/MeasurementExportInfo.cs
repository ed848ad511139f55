/*
 * Plain data holder pairing a source and destination path with a StartTIndex and a
 * MeasurementFiles value.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
    public class MeasurementExportInfo
    {
        public string Source { get; set; }
        public string Destination { get; set; }
        public int StartTIndex { get; set; }
        public MeasurementFiles MeasurementFiles { get; set; }
    }
}
