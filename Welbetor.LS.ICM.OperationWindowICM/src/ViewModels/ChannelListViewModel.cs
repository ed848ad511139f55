/*
 * Builds the channel list shown for a measurement protocol. Initialize sets the protocol and
 * clears the cached channel list. It then rebuilds ChannelViews from the channels that pass
 * filtering against the equipment and the first objective lens, and finally announces the binning
 * values taken from the first entry. If filtering leaves nothing, ChannelsDisabled is set and the
 * unfiltered list is shown instead. AllChannels fills its cache lazily from the current imaging
 * sub-item or from the protocol's channel list. Notifications from background threads are posted
 * to the UI dispatcher.
 */
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// チャンネル設定グループ内の表示エリアに表示する情報を表すビューモデルの機能を提供します。
    /// </summary>
    public class ChannelListViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Fields

        private MeasurementProtocol source = null;
        /// <summary>
        /// Created once and cleared on every rebuild rather than replaced, so views bound to this
        /// collection see the new entries.
        /// </summary>
        private ObservableCollection<ChannelViewModel> channelViews = new ObservableCollection<ChannelViewModel>();
        private ChannelViewModel selectedChannelView = null;
        /// <summary>
        /// Cache behind AllChannels. Null or empty means it is filled again on the next read.
        /// </summary>
        private List<Channel> allChannels = null;
        private bool channelsDisabled = false;

        #endregion


        #region Properties

        /// <summary>
        /// 情報の取得先となる装置制御パラメータを取得または設定します。
        /// </summary>
        public MeasurementProtocol Source
        {
            get => this.source;
            set
            {
                // ImagingProtocol, AcquisitionModeString and DoLaserEnhancement all derive from
                // source and are re-announced with it.
                this.source = value;
                this.RaisePropertyChanged("Source");
                this.RaisePropertyChanged("ImagingProtocol");
                this.RaisePropertyChanged("AcquisitionModeString");
                this.RaisePropertyChanged("DoLaserEnhancement");
            }
        }

        /// <summary>
        /// 情報の取得先となる撮像プロトコル情報を取得します。
        /// </summary>
        public ImagingProtocol ImagingProtocol { get { return this.source?.ImagingProtocol; } }

        /// <summary>
        /// チャンネル設定値ビューモデルリストを取得および設定します。
        /// </summary>
        public ObservableCollection<ChannelViewModel> ChannelViews { get => this.channelViews; set => this.channelViews = value; }

        /// <summary>
        /// チャンネルリスト表示領域で選択かされたチャンネル設定値ビューモデルを取得または設定します。
        /// </summary>
        public ChannelViewModel SelectedChannelView
        {
            get => this.selectedChannelView;
            set
            {
                this.selectedChannelView = value;
                this.RaisePropertyChanged("SelectedChannelView");
            }
        }

        /// <summary>
        /// 全チャンネル情報を取得または設定します。
        /// </summary>
        public List<Channel> AllChannels
        {
            get
            {
                // The cache is refilled only while an imaging protocol exists and the cache is
                // null or empty. A non-empty list assigned through the setter is therefore kept
                // until Initialize clears it.
                if (this.ImagingProtocol != null && (this.allChannels == null || this.allChannels.Count == 0))
                {
                    var subItem = this.ImagingProtocol.GetCurrentSubItem();
                    //全チャンネル情報を取得する
                    this.allChannels = subItem?.Channels ?? this.ImagingProtocol?.ChannelList;
                }
                return allChannels;
            }
            set { this.allChannels = value; }
        }

        /// <summary>
        /// チャンネル設定が使用できない状態であるかどうかを取得します。
        /// </summary>
        public bool ChannelsDisabled
        {
            get => this.channelsDisabled;
            private set
            {
                this.channelsDisabled = value;
                this.RaisePropertyChanged("ChannelsDisabled");
            }
        }

        /// <summary>
        /// チャンネル設定の撮像条件モードを文字列で取得します。
        /// </summary>
        public string AcquisitionModeString
        {
            get
            {
                if (this.ImagingProtocol?.AcquisitionSetting != null)
                {
                    return this.ImagingProtocol.AcquisitionSetting.AcquisitionMode.ToString();
                }

                // Shown when there is no protocol or it has no acquisition setting.
                return "None";
            }
        }

        /// <summary>
        /// ビニングを表す値を取得します。
        /// </summary>
        public int Binning
        {
            get
            {
                // Only the first channel view is consulted. With no views, or a null
                // BinningNumber, the result is 1.
                var value = this.channelViews?.FirstOrDefault()?.BinningNumber;
                return value ?? 1;
            }
        }

        /// <summary>
        /// ビニングを表す文字列を取得します。
        /// </summary>
        public string BinningStr
        {
            get
            {
                // An empty list shows a dash here rather than the default 1 that Binning would
                // give.
                if (channelViews != null && channelViews.Count > 0)
                {
                    return this.Binning.ToString();
                }
                return "-";
            }
        }

        /// <summary>
        /// LaserEnhanced LightSource 有効かどうかを取得します。
        /// </summary>
        public bool DoLaserEnhancement
        {
            get
            {
                // False when no protocol or channel list is available.
                return this.ImagingProtocol?.ChannelList != null && this.ImagingProtocol.ChannelList.DoLaserEnhancement;
            }
        }

        #endregion

        #region Event

        #endregion

        #region Method

        /// <summary>
        /// 情報の初期化を行います。
        /// </summary>
        /// <param name="protocol">全体の撮像条件と解析条件のプロトコルを取得または設定します。</param>
        /// <param name="equipment">装置の設定を取得または設定します。</param>
        /// <param name="cancelChannelRestrictionOfObjectiveLens">対物レンズ制限無しが選択されているかどうかを示す値を取得または設定します。無し時に全チャンネルを利用可能とします。</param>
        /// <param name="isUsingCEBrightFieldEnabled">Noneライトを使うかどうかを- true：使う。 - false：使わない</param>    
        public void Initialize(MeasurementProtocol protocol, EquipmentProvider equipment, bool cancelChannelRestrictionOfObjectiveLens, bool isUsingCEBrightFieldEnabled)
        {
            this.Source = protocol;
            
            //表示切替で再生成した際に全チャネル情報が更新されないように初期化する
            this.allChannels = null;

            // The cache was reset just above, so AllChannels reloads from the new protocol during
            // this rebuild.
            this.InitializeChannelViewList(equipment, cancelChannelRestrictionOfObjectiveLens, isUsingCEBrightFieldEnabled);

            // These values are read from the newly built ChannelViews, so they must be announced
            // after the rebuild.
            this.RaisePropertyChanged("Binning");
            this.RaisePropertyChanged("BinningStr");
        }

        private void InitializeChannelViewList(EquipmentProvider equipment, bool cancelChannelRestrictionOfObjectiveLens, bool isUsingCEBrightFieldEnabled)
        {

            // Clearing happens before the null check, so a null protocol leaves an empty list with
            // no selection. ChannelsDisabled keeps its previous value in that case.
            this.ChannelViews.Clear();
            this.SelectedChannelView = null;

            if (this.source == null) return;
            var all = this.AllChannels;
            // Only the first objective lens takes part in filtering. An empty objective list
            // passes null.
            var OL = this.ImagingProtocol.ObjectiveList.FirstOrDefault();
            // The equipment and both flags are passed through unchanged to the shared filter used
            // by the acquisition-setting view model.
            var availables = ChannelAcquisitionSettingViewModel.GetFilteredChannels(all, equipment, this.ImagingProtocol, OL, cancelChannelRestrictionOfObjectiveLens, isUsingCEBrightFieldEnabled);

            // 表示不可かどうか
            this.ChannelsDisabled = availables.Count == 0;

            // 対象不可がなければ、表示
            if (!this.ChannelsDisabled)
            {
                // If any channel passes, only those are shown. If none pass, every channel is
                // shown and ChannelsDisabled marks them as unusable. For example, 4 channels with
                // 0 passing give 4 views and ChannelsDisabled true, while 2 passing give 2 views.
                all = availables;
            }

            foreach (var channel in all)
            {
                // Every view starts with the pass-through status. It is given the parent
                // protocol's Z range and acquisition setting, not the channel's own values.
                var view = new ChannelViewModel(channel);
                //PCS0145 Start
                view.MeasurementStatus = EMeasurementStatus.PassThrowRange;
                // PCS0145 End
                //PCS0104 表示撮像条件プロトコル内のZ範囲設定ではなく、親側のZ範囲設定を表示するように対応
                view.CommonZRange = this.ImagingProtocol.ZSetting;
                //PCS0104 表示撮像条件プロトコル内の画像取得条件設定だけを表示するように対応
                view.AcqSetting = this.ImagingProtocol.AcquisitionSetting;
                view.ResetGainSelecter();
                this.ChannelViews.Add(view);
            }
        }

        #endregion

        /// <summary>
        /// A background thread queues the notification with BeginInvoke and does not wait for it.
        /// Other threads raise it immediately.
        /// </summary>
        public override void RaisePropertyChanged(string name)
        {
            // Background スレッドの場合はUIスレッドで処理する
            if (Application.Current != null &&
                Thread.CurrentThread.IsBackground)
            {
                Action action = delegate
                {
                    base.RaisePropertyChanged(name);
                };
                Application.Current.Dispatcher.BeginInvoke(action);
                return;
            }

            // これまで通りの処理
            base.RaisePropertyChanged(name);
        }
    }
}
