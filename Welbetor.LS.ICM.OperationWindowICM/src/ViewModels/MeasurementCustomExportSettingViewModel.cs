/*
 * Backs the custom export settings dialog. The Exist* setters also check the matching Slices, MIP
 * or SUM box, and any change to those three boxes re-notifies IsEnabledOK, which needs at least
 * one to be checked. The tiling section clears dependent flags when it is disabled, and a new
 * stitch maximum replaces the current stitch value and disables stitching when it falls below the
 * fixed minimum. The timelapse section clears its conversion flag when it is disabled. Two lazily
 * built commands show the stored tiling or timelapse error text in a message box.
 */
using System;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// カスタムエクスポートの設定コントール
    /// </summary>
    public class MeasurementCustomExportSettingViewModel : ViewModelBase
    {
        private bool exist3D;
        private bool existMIP;
        private bool existSUM;
        private bool isSlices;
        private bool isMIP;
        private bool isSUM;
        private bool isEnabledOK;
        private ImageCompressParameter imageCompressParameter;
        private int maxChannelNumber = 1;
        private bool isEnabledTile;
        private bool isTile;
        private bool isEnabledStich = true;
        /// <summary>
        /// The fixed lower bound for stitching. It has no setter, so the tooltip range and the
        /// check in MaxStichPixelParameter always use 20.
        /// </summary>
        private int minStichPixelParameter = 20;
        private int maxStichPixelParameter = 20;
        /// <summary>
        /// The starting value 50 lies outside the initial 20–20 range; assigning
        /// MaxStichPixelParameter overwrites it.
        /// </summary>
        private int stichPixelParameter = 50;
        private int selectedChannelNumber;
        private List<int> channelNumbers = new List<int>();
        private bool isStich = true;
        private bool isZDirectionStich;
        private TargetImageOfXYTille targetImageOfXYTille = TargetImageOfXYTille.MIP;
        private string errorMessageForTile;
        private bool isEnabledTimelapsConvert;
        private bool isTimelapsConvert;
        private string errorMessageForTimelapsConvert;
        private DelegateCommand tileErrorMessageCommand;
        private DelegateCommand timelapsErrorMessageCommand;

        #region Export対象
        /// <summary>
        /// 3Dが存在しているかどうか。
        /// </summary>
        public bool Exist3D
        {
            get { return exist3D; }
            set
            {
                exist3D = value;
                // Availability decides the initial check state: an existing slice stack starts
                // checked, and a missing one is unchecked, which also updates IsEnabledOK.
                IsSlices = value;
                RaisePropertyChanged("Exist3D");
            }
        }
        /// <summary>
        /// MIPが存在しているかどうか。
        /// </summary>
        public bool ExistMIP
        {
            get { return existMIP; }
            set
            {
                existMIP = value;
                IsMIP = value;
                RaisePropertyChanged("ExistMIP");
            }
        }
        /// <summary>
        /// SUMが存在しえいるかどうか。
        /// </summary>
        public bool ExistSUM
        {
            get { return existSUM; }
            set
            {
                existSUM = value;
                IsSUM = value;
                RaisePropertyChanged("ExistSUM");
            }
        }
        /// <summary>
        /// Slicesチェックがあるかどうかをチェック
        /// </summary>
        public bool IsSlices
        {
            get { return isSlices; }
            // IsEnabledOK has no backing field, so each of the three check setters raises its
            // notification for bindings to re-read it.
            set { isSlices = value; RaisePropertyChanged("IsSlices"); RaisePropertyChanged("IsEnabledOK"); }
        }
        /// <summary>
        /// MIPにチェックがあるかどうかをチェック
        /// </summary>
        public bool IsMIP
        {
            get { return isMIP; }
            set { isMIP = value; RaisePropertyChanged("IsMIP"); RaisePropertyChanged("IsEnabledOK"); }
        }
        /// <summary>
        /// SUMにチェックがあるかどうかをチェック
        /// </summary>
        public bool IsSUM
        {
            get { return isSUM; }
            set { isSUM = value; RaisePropertyChanged("IsSUM"); RaisePropertyChanged("IsEnabledOK"); }
        }
        /// <summary>
        /// OKできるかのチェック
        /// </summary>
        public bool IsEnabledOK
        {
            // For example, with Slices, MIP and SUM all unchecked this is false; checking any one
            // of them makes it true.
            get { return IsSlices || IsMIP || IsSUM; }
        }
        #endregion
        /// <summary>
        /// ImageCompress
        /// </summary>
        public ImageCompressParameter ImageCompressParameter
        {
            get { return imageCompressParameter; }
            set { imageCompressParameter = value; }
        }
        #region タイル化（スティッチング）

        public bool IsEnabledTile
        {
            get { return isEnabledTile; }
            set
            {
                isEnabledTile = value;
                RaisePropertyChanged("IsEnabledTile");
                // Only disabling cascades. Tiling and stitching are both switched off, while
                // enabling leaves IsTile and IsStich as they were.
                if (value == false)
                {
                    IsTile = false;
                    IsStich = false;
                }
            }
        }

        public bool IsTile
        {
            get { return isTile; }
            set
            {
                isTile = value;
                RaisePropertyChanged("IsTile");
            }
        }

        public int MaxChannelNumber
        {
            get { return maxChannelNumber; }
            set
            {
                // The channel list is rebuilt in place as 1..value (for example 4 gives [1, 2, 3,
                // 4]) and the selection is reset to channel 1. A value below 1 leaves the list
                // empty.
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
                // Availability is copied into the stitch choice, so enabling stitching also turns
                // it on and disabling turns it off.
                IsStich = value;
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
                maxStichPixelParameter = value;
                // The current stitch value is moved to the new maximum. For example, 10 sets
                // StichPixelParameter to 10, and because 10 < 20 the IsEnabledStich setter clears
                // stitching.
                StichPixelParameter = value;

                // minよりも小さいかどうか確認。
                if (value < minStichPixelParameter)
                {
                    // 小さかったらスティッチしない
                    IsEnabledStich = false;
                    IsStich = false;
                }
                RaisePropertyChanged("MaxStichPixelParameter");
            }
        }

        public int StichPixelParameter
        {
            get { return stichPixelParameter; }
            set
            {
                stichPixelParameter = value;
                RaisePropertyChanged("StichPixelParameter");
            }
        }

        public string ToolTipStichPixelParameter
        {
            get
            {
                // Built from the two fields on each read, for example "Range 20 - 20" before any
                // maximum is assigned.
                return "Range " + minStichPixelParameter.ToString() + " - " + maxStichPixelParameter.ToString();
            }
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
        /// Tileのエラーメッセージ
        /// </summary>
        public string ErrorMessageForTile
        {
            get { return errorMessageForTile; }
            set { errorMessageForTile = value; }
        }
        #endregion

        #region タイムラプス画像の出力

        public bool IsEnabledTimelapsConvert
        {
            get { return isEnabledTimelapsConvert; }
            set
            {
                isEnabledTimelapsConvert = value;
                RaisePropertyChanged("IsEnabledTimelapsConvert");
                // Only the false case cascades; enabling conversion does not check the conversion
                // box.
                if (value == false)
                {
                    // タイムラプス画像化できなかったら
                    IsTimelapsConvert = false;
                }
            }
        }

        public bool IsTimelapsConvert
        {
            get { return isTimelapsConvert; }
            set
            {
                isTimelapsConvert = value;
                RaisePropertyChanged("IsTimelapsConvert");
            }
        }
        /// <summary>
        /// タイムラプス画像の変換不可メッセージ
        /// </summary>
        public string ErrorMessageForTimelapsConvert
        {
            get { return errorMessageForTimelapsConvert; }
            set { errorMessageForTimelapsConvert = value; }
        }
        #endregion

        #region タイル化不可メッセージを表示するコマンド
        /// <summary>
        /// タイル化不可メッセージを表示するコマンド
        /// </summary>
        public ICommand TileErrorMessageCommand
        {
            get
            {
                // Created on the first read and cached in the field, so later reads return the
                // same command instance.
                if (tileErrorMessageCommand == null)
                {
                    tileErrorMessageCommand = new DelegateCommand(
                        this.ErrorMessageForTileShow,
                        () => { return ErrorMessageForTile != ""; }
                        );
                }
                return tileErrorMessageCommand;
            }
        }
        private void ErrorMessageForTileShow()
        {
            // Shows the stored text in a modal System.Windows message box.
            MessageBox.Show(ErrorMessageForTile);
        }
        /// <summary>
        /// タイムラプス変換不可メッセージを表示するコマンド
        /// </summary>
        public ICommand TimelapsErrorMessageCommand
        {
            get
            {
                if (timelapsErrorMessageCommand == null)
                {
                    timelapsErrorMessageCommand = new DelegateCommand(
                        this.ErrorMessageForTimelapsShow,
                        () => { return ErrorMessageForTimelapsConvert != ""; }
                        );
                }
                return timelapsErrorMessageCommand;
            }
        }
        private void ErrorMessageForTimelapsShow()
        {
            MessageBox.Show(ErrorMessageForTimelapsConvert);
        }
        #endregion
    }
}
