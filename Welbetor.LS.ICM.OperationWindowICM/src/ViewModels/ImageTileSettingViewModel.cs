/*
 * Holds the tiling (stitching) options for an image set. A caller first sets Exist3D, ExistMIP and
 * ExistSUM, then calls InitOption, which derives ImageTileSettingOption and, in the single-image
 * cases, the XY tile source image. Setting MaxChannelNumber rebuilds the selectable channel list
 * and resets the selection. The minimum stitch pixel value is fixed, and a maximum below it turns
 * stitching off. Most setters raise change notifications through the MVVM Light ViewModelBase so
 * bound controls refresh.
 */
using GalaSoft.MvvmLight;
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Commands;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// タイル化の設定
    /// </summary>
    public class ImageTileSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// 3Dが存在しているかどうか。
        /// </summary>
        private bool exist3D;
        /// <summary>
        /// MIPが存在しているかどうか。
        /// </summary>
        private bool existMIP;
        /// <summary>
        /// SUMが存在しているかどうか。
        /// </summary>
        private bool existSUM;
        /// <summary>
        /// 現在表示されているチャンネル。
        /// </summary>
        private int selectedChannelNumber;
        /// <summary>
        /// The channel list starts empty even though this is 1; ChannelNumbers is only filled once
        /// MaxChannelNumber is assigned.
        /// </summary>
        private int maxChannelNumber = 1;
        private bool isEnabledStich = true;
        /// <summary>
        /// Fixed lower bound for the stitch pixel value; it has no setter, so
        /// MaxStichPixelParameter is always compared against 50.
        /// </summary>
        private int minStichPixelParameter = 50;
        private int maxStichPixelParameter = 50;
        private int stichPixelParameter = 50;
        private List<int> channelNumbers = new List<int>();
        private bool isStich = true;
        private bool isZDirectionStich;
        /// <summary>
        /// Starting XY tile source; InitOption only overwrites it in the MIP-only and SUM-only
        /// cases.
        /// </summary>
        private TargetImageOfXYTille targetImageOfXYTille = TargetImageOfXYTille.MIP;
        private ImageTileSettingOption imageTileSettingOption;

        #region PublicMethod
        /// <summary>
        /// オプションの状態を決める
        /// </summary>
        public void InitOption()
        {
            // The checks run in order and the first match returns. For example, Exist3D=false,
            // ExistMIP=true and ExistSUM=false gives the MIP option with MIP as the XY source.
            if (!Exist3D && ExistMIP && !ExistSUM)
            {
                // MIPのみ存在しているだけだったら
                ImageTileSettingOption = ImageTileSettingOption.MIP;
                TargetImageOfXYTille = TargetImageOfXYTille.MIP;
                return;
            }
            
            if (!Exist3D && !ExistMIP && ExistSUM)
            {
                // SUMのみ存在しているだけだったら
                ImageTileSettingOption = ImageTileSettingOption.SUM;
                TargetImageOfXYTille = TargetImageOfXYTille.SUM;
                return;
            }

            // Here only the option changes, so the XY tile source keeps whatever value it already
            // had (MIP at construction).
            if (!Exist3D && ExistMIP && ExistSUM)
            {
                // もしMIPとSUMのみ存在していたら
                ImageTileSettingOption = ImageTileSettingOption.SUMAndMIP;
                // Any case with 3D present, and also the case where none of the three exist, falls
                // through to All.
                return;
            }
            
            // もし他にも存在しているならば
            ImageTileSettingOption = ImageTileSettingOption.All;
        }
        #endregion

        #region public property
        /// <summary>
        /// 3Dが存在しているかどうか。
        /// </summary>
        public bool Exist3D
        {
            get { return exist3D; }
            set { exist3D = value; RaisePropertyChanged("Exist3D"); }
        }
        /// <summary>
        /// MIPが存在しているかどうか。
        /// </summary>
        public bool ExistMIP
        {
            get { return existMIP; }
            set { existMIP = value; RaisePropertyChanged("ExistMIP"); }
        }
        /// <summary>
        /// SUMが存在しえいるかどうか。
        /// </summary>
        public bool ExistSUM
        {
            get { return existSUM; }
            set { existSUM = value; RaisePropertyChanged("ExistSUM"); }
        }
        /// <summary>
        /// MIPとSUMが存在しているかどうか
        /// </summary>
        public bool ExistMIPAndSUM
        {
            // Computed from the two flags on every read rather than stored.
            get { return ExistMIP && ExistSUM; }
        }
        #endregion

        public int MaxChannelNumber
        {
            get { return maxChannelNumber; }
            set
            {
                // The existing list is cleared and refilled in place instead of being replaced
                // through the ChannelNumbers setter. For example, 3 gives [1, 2, 3]; 0 or a
                // negative value leaves the list empty while the selection is still set to 1.
                maxChannelNumber = value;
                ChannelNumbers.Clear();
                for (int i = 1; i <= maxChannelNumber; i++)
                {
                    ChannelNumbers.Add(i);
                }
                SelectedChannelNumber = 1;
            }
        }

        public bool IsEnabledStich
        {
            get { return isEnabledStich; }
            set
            {
                isEnabledStich = value;
            }
        }

        public int MinStichPixelParameter
        {
            get { return minStichPixelParameter; }
        }

        public int MaxStichPixelParameter
        {
            get { return maxStichPixelParameter; }
            set
            {
                // The value is stored even when it is below the minimum. For example, 30 is kept,
                // and because 30 < 50 stitching is disabled. Nothing here turns stitching back on
                // for a larger value.
                maxStichPixelParameter = value;

                // minよりも小さいかどうか確認。
                if (value < minStichPixelParameter)
                {
                    // 小さかったらスティッチしない
                    IsEnabledStich = false;
                }
            }
        }

        public int StichPixelParameter
        {
            get { return stichPixelParameter; }
            set { stichPixelParameter = value; }
        }

        public int SelectedChannelNumber
        {
            get { return selectedChannelNumber; }
            set { selectedChannelNumber = value; }
        }
        /// <summary>
        /// 現在の画像のチャンネル
        /// </summary>
        public List<int> ChannelNumbers
        {
            get { return channelNumbers; }
            set { channelNumbers = value; RaisePropertyChanged("ChannelNumbers"); }
        }

        public bool IsStich
        {
            get { return isStich; }
            set { isStich = value; RaisePropertyChanged("IsStich"); }
        }

        /// <summary>
        /// z方向にスティッチするかどうか
        /// </summary>
        public bool IsZDirectionStich
        {
            get { return isZDirectionStich; }
            set { isZDirectionStich = value; RaisePropertyChanged("IsZDirectionStich"); }
        }
        /// <summary>
        /// XYタイル画像の大本のイメージ
        /// </summary>
        public TargetImageOfXYTille TargetImageOfXYTille
        {
            get { return targetImageOfXYTille; }
            set { targetImageOfXYTille = value; RaisePropertyChanged("TargetImageOfXYTille"); }
        }
        /// <summary>
        /// タイル化のオプション
        /// </summary>
        public ImageTileSettingOption ImageTileSettingOption
        {
            get { return imageTileSettingOption; }
            set { imageTileSettingOption = value; RaisePropertyChanged("ImageTileSettingOption");
              }
        }
    }
}
