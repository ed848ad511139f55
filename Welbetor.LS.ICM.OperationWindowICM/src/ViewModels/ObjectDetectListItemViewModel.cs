/*
 * Wraps one ObjectDetectSetting as a row of the object detect list. Name, Caption and
 * ReferenceChannel pass straight through to that setting, and a separately assigned Channel
 * supplies display data: its number and the name and wavelength of its light source and emission.
 * Setting Source or Channel raises change notifications for every property read from it, since
 * none of those has a field of its own. IsLinkData is a plain flag that the owning list sets.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ObjectDetectListItemViewModel : ViewModelBase
    {
        #region Source プロパティ
        private ObjectDetectSetting source;
        /// <summary>
        /// Source プロパティ
        /// </summary>
        public ObjectDetectSetting Source
        {
            get { return source; }
            set
            {
                source = value;
                RaisePropertyChanged(() => this.Source);
                RaisePropertyChanged(() => this.Name);
                RaisePropertyChanged(() => this.Caption);
                RaisePropertyChanged(() => this.RefCh);
            }
        }

        #endregion

        #region Name プロパティ
        /// <summary>
        /// Name プロパティ
        /// </summary>
        public string Name => this.source?.Name;

        #endregion

        #region Caption プロパティ
        /// <summary>
        /// Caption プロパティ
        /// </summary>
        public string Caption
        {
            get
            {
                if (source == null) { return null; }
                return this.source.Caption;
            }
            set
            {
                // With no source the value is dropped, but the notification is still raised, so
                // the view re-reads null.
                if (this.source != null)
                {
                    this.source.Caption = value;
                }
                RaisePropertyChanged(() => this.Caption);
            }
        }

        #endregion

        #region RefCh プロパティ
        /// <summary>
        /// RefCh プロパティ
        /// </summary>
        public int? RefCh
        {
            get
            {
                if (source == null) { return null; }
                return this.source.ReferenceChannel;
            }
            set
            {
                // A null RefCh is ignored and the stored ReferenceChannel stays as it was. The
                // notification is raised either way, so a bound editor shows the kept value again.
                if (this.source != null && value != null)
                {
                    this.source.ReferenceChannel = value.Value;
                }
                RaisePropertyChanged(() => this.RefCh);
            }
        }

        #endregion

        #region Channel プロパティ
        private Channel channel;
        /// <summary>
        /// Channel プロパティ
        /// </summary>
        public Channel Channel
        {
            get { return channel; }
            set
            {
                channel = value;
                RaisePropertyChanged(() => this.Channel);
                // Each derived property reads through channel, so all of them are raised whenever
                // the channel is replaced, for example by ObjectDetectListViewModel.UpdateChannel.
                RaisePropertyChanged(() => ChannelNumber);
                RaisePropertyChanged(() => LightSourceName);
                RaisePropertyChanged(() => LightSourceWaveLength);
                RaisePropertyChanged(() => EmissionName);
                RaisePropertyChanged(() => EmissionWaveLength);
            }
        }


        #endregion

        #region ChannelNumber プロパティ
        /// <summary>
        /// ChannelNumber プロパティ
        /// </summary>
        public int? ChannelNumber
        {
            get
            {
                if (channel == null)
                {
                    return null;
                }
                return this.channel.Number;
            }
        }

        #endregion

        #region LightSourceName プロパティ
        /// <summary>
        /// LightSourceName プロパティ
        /// </summary>
        public string LightSourceName
        {
            get
            {
                // Null when there is no channel or the channel has no light source, so a row whose
                // channel was not resolved shows blanks instead of throwing.
                if (this.channel == null || this.channel.LightSource == null)
                {
                    return null;
                }
                return this.channel.LightSource.Name;

            }
        }

        #endregion

        #region LightSourceWaveLength プロパティ
        /// <summary>
        /// LightSourceWaveLength プロパティ
        /// </summary>
        public int? LightSourceWaveLength
        {
            get
            {
                if (this.channel == null || this.channel.LightSource == null)
                {
                    return null;
                }
                return this.channel.LightSource.WaveLength;

            }
        }

        #endregion

        #region EmissionName プロパティ
        /// <summary>
        /// EmissionName プロパティ
        /// </summary>
        public string EmissionName
        {
            get
            {
                // Same guard for the emission side: either a missing channel or a missing emission
                // gives null.
                if (this.channel == null || this.channel.Emission == null)
                {
                    return null;
                }
                return this.channel.Emission.Name;

            }
        }

        #endregion

        #region EmissionWaveLength プロパティ
        /// <summary>
        /// EmissionWaveLength プロパティ
        /// </summary>
        public int? EmissionWaveLength
        {
            get
            {
                if (this.channel == null || this.channel.Emission == null)
                {
                    return null;
                }
                return this.channel.Emission.WaveLength;

            }
        }

        #endregion

        #region IsLinkData プロパティ
        private bool isLinkData;
        /// <summary>
        /// IsLinkData プロパティ
        /// </summary>
        public bool IsLinkData
        {
            get { return isLinkData; }
            set
            {
                isLinkData = value;
                RaisePropertyChanged(() => this.IsLinkData);
            }
        }

        #endregion
    }
}
