using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
	/// <summary>
	/// Pinhole disk control view model.
	/// </summary>
	public class PinholeDiskControlViewModel : ViewModelBase
	{
		/// <summary>
		/// Gets or sets the pinhole disk set selection.
		/// </summary>
		/// <value>
		/// The pinhole disk set selection.
		/// </value>
		private List<PinholeDiskCombiViewModel> pinholeDiskSetSelection;
		public List<PinholeDiskCombiViewModel> PinholeDiskSetSelection
		{
			get => pinholeDiskSetSelection;
			set
			{
				pinholeDiskSetSelection = value;
				RaisePropertyChanged("PinholeDiskSetSelection");
			}
		}


		/// <summary>
		/// Gets or sets the selected pinhole disk set.
		/// </summary>
		/// <value>
		/// The selected pinhole disk set.
		/// </value>
		private PinholeDiskCombiViewModel selectedPinholeDiskSet;
		public PinholeDiskCombiViewModel SelectedPinholeDiskSet
		{
			get => selectedPinholeDiskSet;
			set
			{
				selectedPinholeDiskSet = value;
				RaisePropertyChanged("SelectedPinholeDiskSet");
				// IsPinholeDiskSelecterMounted is derived from the selected set, so it is notified
				// together with it.
				RaisePropertyChanged("IsPinholeDiskSelecterMounted");
			}
		}


		/// <summary>
		/// Gets a value indicating whether PinholeDiskSelecter is mounted.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is pinhole disk selecter mounted; otherwise, <c>false</c>.
		/// </value>
		public bool IsPinholeDiskSelecterMounted
		{
			get
			{
				// A set of two or more disks needs the selector; a set of one disk, or no
				// selection, does not.
				if(this.selectedPinholeDiskSet != null && this.selectedPinholeDiskSet.Count > 1)
				{
					return true;
				}

				return false;
			}
		}


		/// <summary>
		/// Sets the pinhole disk.
		/// </summary>
		/// <param name="econfig">EquipmentConfiguration.</param>
		public void SetPinholeDisk(EquipmentConfiguration econfig, EquipmentConfiguration econfingDef)
		{
			PinholeDiskCombiViewModel.PinholeDiskComparer comp = new PinholeDiskCombiViewModel.PinholeDiskComparer();
			// A combination matches when it has no disk that is missing from the configured disks.
			// For example, the set {A} matches a configuration of {A, B}.
			var source = from combivm in PinholeDiskSetSelection
						 where combivm.Except(econfig.PinholeDisks, comp).Count() == 0
						 select combivm;

			// First returns the first matching combination in list order and throws if none
			// matches; the default configuration argument is not used.
			this.SelectedPinholeDiskSet = source.First() as PinholeDiskCombiViewModel;
		}

		
		public List<PinholeDisk> GetPiholeDisk()
		{
			// Throws when no set is selected.
			return SelectedPinholeDiskSet.ToList();
		}
	}
}
