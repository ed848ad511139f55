using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
	/// <summary>
	/// Display the light source.
	/// </summary>
	public class LightSourceListViewModel : ViewModelBase
	{
		/// <summary>
		/// Light Source Count
		/// </summary>
		private int maxCount;

		/// <summary>
		/// default light source 
		/// </summary>
		private IEnumerable<ILightSource> defaultLightSources;

		/// <summary>
		/// Check the selectable light source types.
		/// </summary>
		private List<Type> selectionLightSource;
		

		/// <summary>
		/// Light source selectable item
		/// </summary>
		private ObservableCollection<LightSourceViewModel> lightSources = new ObservableCollection<LightSourceViewModel>();

		/// <summary>
		/// Selectable light source list.
		/// </summary>
		private SelectableLightSourceList selectableLightSourceList;


		/// <summary>
		/// A value indicating whether the input is correct.
		/// If there is no error, it will be true.
		/// </summary>
		private bool isValid;


		/// <summary>
		/// Gets or sets light Sources.
		/// </summary>
		/// <value>
		/// Light sources.
		/// </value>
		public ObservableCollection<LightSourceViewModel> LightSources
		{
			get => this.lightSources;
			set
			{
				// Handlers are moved from the old items to the new ones so that a discarded list
				// no longer triggers validation.
				if (this.lightSources != null)
				{
					foreach (var obj in this.lightSources)
					{
						obj.ChangeItem -= this.Validation;
					}
				}
				this.lightSources = value;
				if (this.lightSources != null)
				{
					foreach (var obj in this.lightSources)
					{
						obj.ChangeItem += this.Validation;
					}
				}
				this.Validation();
				this.RaisePropertyChanged("LightSources");
			}
		}


		/// <summary>
		/// Gets or sets Selectable light source.
		/// </summary>
		/// <value>
		/// Selectable light source.
		/// </value>
		public SelectableLightSourceList SelectableLightSourceList
		{
			get => this.selectableLightSourceList;
			set => this.selectableLightSourceList = value;
		}


		/// <summary>
		/// Gets or sets a value indicating whether the input is correct.
		/// If there is no error, it will be true.
		/// </summary>
		/// <value>
		/// True if no error else false
		/// </value>
		public bool IsValid
		{
			get => this.isValid;
			set
			{
				this.isValid = value;
				this.RaisePropertyChanged("IsValid");
			}
		}


		/// <summary>
		/// Initialize the light source.
		/// </summary>
		/// <param name="econfig">Equipment configuration.</param>
		/// <param name="maxCount">Maximum light source count.</param>
		/// <param name="selectionList">Check the selectable light source types.</param>
		/// <param name="defaultList">Default light source types.</param>
		/// <param name="selectableLightSourceList">Selectable light source list.</param>
		public void InitializeLightSource(EquipmentConfiguration econfig, int maxCount, List<Type> selectionList, IEnumerable<ILightSource> defaultList, SelectableLightSourceList selectableLightSourceList)
		{
			this.maxCount = maxCount;
			this.defaultLightSources = defaultList;
			this.selectableLightSourceList = selectableLightSourceList;
			this.selectionLightSource = selectionList;

			this.SetLightSource(econfig.LightSourceList);				
		}


		/// <summary>
		/// Set the light source.
		/// </summary>
		/// <param name="source">Target light source.</param>
		private void SetLightSource(IEnumerable<ILightSource> source)
		{
			// The synchronisation must run first, so that every configured light source is present
			// in the selectable list before the slots filter it.
			this.SyncSelectablLightSourceList(source);

			ObservableCollection<LightSourceViewModel> sources = new ObservableCollection<LightSourceViewModel>();
			for (int i = 0; i < this.maxCount; ++i)
			{
				int lightSourceIndex = i + 1;

				// A slot offers only items of its own type, as given by the selection list at the
				// same position, that are either unassigned (index below 1) or already assigned to
				// this slot. The selection list must hold at least maxCount entries.
				LightSourceViewModel obj = new LightSourceViewModel(this.selectableLightSourceList.LightSource.Where(item => 
					item.GetType() == this.selectionLightSource[i] &&
					(item.LightSourceIndex < 1 || item.LightSourceIndex == lightSourceIndex)),lightSourceIndex);
				sources.Add(obj);

			}

			foreach(ILightSource source_obj in source)
			{
				// The light source index is 1-based, and any index beyond the number of slots is
				// ignored.
				if(source_obj.LightSourceIndex > 0)
				{					
					int sourceLightIndex = source_obj.LightSourceIndex - 1;
					if(sources.Count > sourceLightIndex)
					{
						// The slot is given the instance held in the selectable list, looked up
						// with IndexOf. If no equal item is found, IndexOf returns -1 and the
						// indexer throws.
						int lightSourceIndex = this.selectableLightSourceList.LightSource.IndexOf(source_obj);
						sources[sourceLightIndex].SelectedItem = this.selectableLightSourceList.LightSource[lightSourceIndex];
					}	
				}
			}

			this.LightSources = sources;
		}


		/// <summary>
		/// Set the light source to default.
		/// </summary>
		private void SetDefaultLightSource()
		{
			this.SetLightSource(this.defaultLightSources);
		}


		/// <summary>
		/// Confirm the presence of the item of deployment, if not exist it add from configuration in list. 
		/// </summary>
		/// <param name="itemList">Item list.</param>
		private void SyncSelectablLightSourceList(IEnumerable<ILightSource> itemList)
		{
			foreach (ILightSource lsource in itemList)
			{
				if (!this.selectableLightSourceList.LightSource.Contains(lsource))
				{
					var obj = lsource.Clone() as ILightSource;
					// The added copy has its index reset to 0, so that it stays selectable in
					// every slot of its type.
					obj.LightSourceIndex = 0;
					this.selectableLightSourceList.LightSource.Add(obj);
				}
			}
			this.selectableLightSourceList.SortList();
		}


		/// <summary>
		/// Gets the light source list.
		/// </summary>
		/// <returns>Light source list.</returns>
		public LightSourceList GetLightSourceList()
		{
			LightSourceList lightSourceList = new LightSourceList();

			foreach (var lightSource in this.LightSources)
			{
				// Slots that are not enabled are left out, so the returned list can be shorter
				// than maxCount.
				if (lightSource.IsEnable)
				{
					lightSourceList.Add(lightSource.LightSource);
				}
			}

			return lightSourceList;
		}


		/// <summary>
		/// Validation for light source name.
		/// </summary>
		private void Validation()
		{
			if (this.LightSources == null) return;
			bool isValid = true;
			foreach (var group in this.LightSources.GroupBy(item => item.Name))
			{
				int count = group.Count();
				bool groupValid = true;
				// Two slots with the same name are both marked invalid, except for the "nothing"
				// entry, which may repeat. For example, names A, A and Nothing give A false, A
				// false and Nothing true.
				if (group.Key != SelectableLightSourceList.NothingLightSource.Name && count > 1)
				{
					groupValid = false;
				}
				foreach (var item in group)
				{
					item.IsValid = groupValid;
				}
				isValid &= groupValid;
			}
			this.IsValid = isValid;
		}


		private ICommand setDefaultCommand;

		/// <summary>
		/// Gets the SetDefaultCommand.
		/// </summary>
		public ICommand SetDefaultCommand
		{
			get
			{
				if (this.setDefaultCommand == null)
				{
					this.setDefaultCommand = new RelayCommand(() =>
					{
						this.SetDefaultLightSource();
					});
				}
				return this.setDefaultCommand;
			}
		}

	}
}
