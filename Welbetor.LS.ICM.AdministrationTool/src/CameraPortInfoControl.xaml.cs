/*
 * Code-behind for a user control whose layout and content come entirely from its XAML.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdministrationTool
{
	public partial class CameraPortInfoControl : UserControl
	{
		public CameraPortInfoControl()
		{
			this.InitializeComponent();
		}
	}
}
