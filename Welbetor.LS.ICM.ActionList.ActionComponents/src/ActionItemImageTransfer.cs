/*
 * Starts an image transfer for the channel currently chosen in ChannelModel through the
 * ImageAcquisition object. The indexed Exec forwards to the parameterless one, so both behave the
 * same, and both properties must be set before either runs.
 */
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models.R104;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// 画像転送アクションアイテム
    /// </summary>
    public class ActionItemImageTransfer : ActionItem
    {
        /// <summary>
        /// Both fields are plain backing stores for the properties and are read only in Exec.
        /// </summary>
        private SelectedChannelModel channelModel;
        private ImageAcquisition imageAquisition;

        /// <summary>
        /// 選択チャンネルモデル
        /// </summary>
        public SelectedChannelModel ChannelModel
        {
            get
            {
                return this.channelModel;
            }
            set { this.channelModel = value; }
        }

        /// <summary>
        /// 取得クラス
        /// </summary>
        public ImageAcquisition ImageAquisition
        {
            get
            {
                return this.imageAquisition;
            }
            set { this.imageAquisition = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemImageTransfer()
        {
        }

        /// <summary>
        /// 画像転送アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec()
        {
            // The current channel is passed together with a fixed second argument of 0.
            this.ImageAquisition.TransferStart(this.ChannelModel.CurrentChannel, 0);
            return base.Exec();
        }

        /// <summary>
        /// 画像転送アクションリトライ用
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            // The index is ignored, so a retry starts the same transfer again.
            return this.Exec();
        }
    }
}
