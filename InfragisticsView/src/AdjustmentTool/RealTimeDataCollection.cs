using System.Collections.ObjectModel;

namespace Welbetor.LS.ICM.Views.InfragisticsView.AdjustmentTool
{
	/// <summary>
	/// ObservableCollection class for adding and removing DataPoints
	/// </summary>
	public class RealTimeDataCollection : ObservableCollection<RealTimeDataPoint>
	{
		#region Constructor
		/// <summary>
		/// Initializes a new instance of the RealTimeDataCollection class.
		/// </summary>
		public RealTimeDataCollection() : base()
		{

		}
		#endregion // Constructor
	}
}
