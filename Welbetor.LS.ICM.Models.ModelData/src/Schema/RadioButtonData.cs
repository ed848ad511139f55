/*
 * One choice in a radio-button group, bindable in WPF through MvvmLight's ViewModelBase. Only
 * IsSelected raises PropertyChanged. Changes to the other properties after binding are not pushed
 * to the view.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	/// <summary>
	/// ラジオボタンの選択肢1つ(管理ツールのランプの構成、調整ツールの対物レンズとフィルタ)
	/// </summary>
	public class RadioButtonData : ViewModelBase
	{
		
		public string Name { get; set; }

		public ELampUnit Enum { get; set; }

		public ICommand Command { get; set; }

		public bool IsBrightFieldEnabled { get; set; }

		public bool IsPhaseLampEnabled { get; set; }

		/// <summary>位置(対物レンズの位置、フィルタの位置)</summary>
		public int Index { get; set; }

		/// <summary>対物レンズ(対物レンズの選択肢のとき)</summary>
		public ObjectiveLens ObjectiveLens { get; set; }

		private bool isSelected;
		public bool IsSelected
		{
			get { return isSelected; }
			set
			{
				isSelected = value;
				// The notification is raised even when the value has not changed.
				RaisePropertyChanged("IsSelected");
			}
		}
	}


	/// <summary>
	/// 透過照明ランプの構成
	/// </summary>
	public enum ELampUnit
	{
		Nothing,
		Phase,
		Bright,
		PhaseAndBright,
	}
}
