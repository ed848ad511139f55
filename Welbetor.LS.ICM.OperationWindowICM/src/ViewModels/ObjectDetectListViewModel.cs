/*
 * Keeps the observable list of row view models for every object detect setting in the current
 * analysis protocol. Initialize stores the provider and imaging protocol and rebuilds the rows,
 * resolving each reference channel through AnalysisProtocolProvider.GetRefChannel. It then marks
 * the rows that take part in an object link. UpdateChannel and UpdateIsLinkData refresh those two
 * derived values on the existing rows, using the provider and imaging protocol saved by the last
 * Initialize.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ObjectDetectListViewModel : ViewModelBase
    {
        #region Provider プロパティ
        private AnalysisProtocolProvider provider;
        /// <summary>
        /// Provider プロパティ
        /// </summary>
        public AnalysisProtocolProvider Provider
        {
            get { return provider; }
            private set { provider = value; }
        }


        #endregion

        #region ImagingProtocol プロパティ
        private ImagingProtocol imagingProtocol;
        /// <summary>
        /// ImagingProtocol プロパティ
        /// </summary>
        public ImagingProtocol ImagingProtocol {
            get { return imagingProtocol; }
            private set { imagingProtocol = value;
            }
        }


        #endregion

        #region DetectList プロパティ
        private ObservableCollection<ObjectDetectListItemViewModel> detectList = new ObservableCollection<ObjectDetectListItemViewModel>();
        /// <summary>
        /// DetectList プロパティ
        /// </summary>
        public ObservableCollection<ObjectDetectListItemViewModel> DetectList
        {
            get { return detectList; }
            set
            {
                detectList = value;
                RaisePropertyChanged(() => this.DetectList);
            }
        }


        #endregion

        public void Initialize(AnalysisProtocolProvider provider, ImagingProtocol imagingProtocol)
        {
            this.Provider = provider;
            this.ImagingProtocol = imagingProtocol;
            // The list is cleared before the null check, so a missing provider or protocol leaves
            // the list empty rather than showing old rows.
            detectList.Clear();
            if (provider == null || provider.AnalysisProtocol == null)
            {
                return;
            }
            foreach (var item in provider.AnalysisProtocol.ObjectDetectSettingList)
            {
                var listItem = new ObjectDetectListItemViewModel()
                {
                    Source = item,
                    IsLinkData = false,
                    Channel = AnalysisProtocolProvider.GetRefChannel(item, imagingProtocol)
                };
                this.detectList.Add(listItem);
            }
            this.UpdateIsLinkData();
        }

        public void UpdateChannel()
        {
            if (detectList == null)
            {
                return;
            }
            foreach (var item in this.detectList)
            {
                // Reuses the imaging protocol saved by Initialize. Each row keeps its Source, and
                // only Channel is replaced, which re-raises the channel-derived properties.
                item.Channel = AnalysisProtocolProvider.GetRefChannel(item.Source, imagingProtocol);
            }
            
        }

        public void UpdateIsLinkData()
        {
            if(provider == null || provider.AnalysisProtocol == null)
            {
                return;
            }
            if (detectList == null)
            {
                return;
            }
            // Recomputed for every row: a row is marked only when its Name is among the returned
            // names, so a row that was marked before but is no longer listed is cleared.
            var lnkDtList = provider.GetLinkedObjectDetectList();
            foreach (var item in this.detectList)
            {
                item.IsLinkData = lnkDtList.Contains( item.Name);
            }
        }
    }
        
}
