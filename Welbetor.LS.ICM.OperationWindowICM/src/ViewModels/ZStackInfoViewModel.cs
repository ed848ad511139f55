/*
 * Presents the Z-stack setting of a measurement protocol for display. Initialize stores the
 * protocol's ZSetting, and the setter re-announces every derived property. Each of those reads
 * Source on demand: the slice count decides between 2D and 3D, and the positions and step become
 * strings with one decimal place. Without a setting both flags are false, Slices shows a dash and
 * the numeric strings are empty. Notifications from background threads are posted to the UI
 * dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Converters;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ZStackInfoViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Fields
        private ZSetting source = null;

        private bool hasError = false;
        private string message = string.Empty;
        #endregion

        #region Propeties
        /// <summary>
        /// 情報の取得先となるZ範囲設定値ビューモデルを取得または設定します。
        /// </summary>
        public ZSetting Source
        {
            get { return source; }
            set
            {
                // Every display property reads source on demand, so all of them are re-announced
                // when it is replaced.
                source = value;
                RaisePropertyChanged("Source");
                RaisePropertyChanged("HasSource");
                RaisePropertyChanged("Is2D");
                RaisePropertyChanged("Is3D");
                RaisePropertyChanged("Slices");
                RaisePropertyChanged("Top");
                RaisePropertyChanged("Center");
                RaisePropertyChanged("Bottom");
                RaisePropertyChanged("Step");
            }
        }

        /// <summary>
        /// 情報の取得先となるZ範囲設定値ビューモデルが設定してあるかどうかを示す値を取得します。
        /// </summary>
        public bool HasSource { get { return source != null; } }

        /// <summary>
        /// 2次元Z範囲設定かどうかを示す値を取得します。
        /// </summary>
        public bool Is2D
        {
            get
            {
                if (Source == null) return false;

                // Exactly one slice counts as 2D and more than one as 3D. A slice count of zero or
                // less makes both Is2D and Is3D false.
                return Source.Slices == 1;
            }
        }

        /// <summary>
        /// 3次元Z範囲設定かどうかを示す値を取得します。
        /// </summary>
        public bool Is3D
        {
            get
            {
                if (Source == null) return false;

                return Source.Slices > 1;
            }
        }

        /// <summary>
        /// Z範囲設定スライス数を取得します。
        /// </summary>
        public string Slices
        {
            get
            {
                if (Source == null) return @"-";

                // A dash stands for an unknown slice count, while the position and step strings
                // fall back to empty text.
                return Source.Slices.ToString();
            }
        }

        /// <summary>
        /// Z範囲設定のZ軸方向にTopの絶対値 [um]を取得します。
        /// </summary>
        public string Top
        {
            get
            {
                if (Source == null) return string.Empty;

                // F1 keeps one decimal place and uses the current culture's decimal separator. For
                // example, 12.34 becomes 12.3.
                return Source.TopAbs_um.ToString("F1");
            }
        }

        /// <summary>
        /// Z範囲設定のZ軸方向にCenterの絶対値 [um]を取得します。
        /// </summary>
        public string Center
        {
            get
            {
                if (Source == null) return string.Empty;

                return Source.CenterAbs_um.ToString("F1");
            }
        }

        /// <summary>
        /// Z範囲設定のZ軸方向にBottomの絶対値 [um]を取得します。
        /// </summary>
        public string Bottom
        {
            get
            {
                if (Source == null) return string.Empty;

                return Source.BottomAbs_um.ToString("F1");
            }
        }

        /// <summary>
        /// Z範囲設定のZステップ [um]を取得します。
        /// </summary>
        public string Step
        {
            get
            {
                if (Source == null) return string.Empty;

                // The step uses the same one-decimal format as the positions.
                return Source.StepHeight_um.ToString("F1");
            }
        }

        /// <summary>
        /// エラーの有無（true:あり、false:なし）を取得および設定します。
        /// </summary>
        public bool HasError
        {
            get
            { return hasError; }
            set
            {
                hasError = value;
                RaisePropertyChanged("HasError");
            }
        }

        /// <summary>
        /// 表示メッセージを取得および設定します。
        /// </summary>
        public string Message
        {
            get { return message; }
            set
            {
                // MessageVisibility derives from this text, so it is announced with it.
                message = value;
                RaisePropertyChanged("Message");
                RaisePropertyChanged("MessageVisibility");
            }
        }

        /// <summary>
        /// メッセージの表示(表示可:true、非表示:false)を取得します。
        /// <para>表示可 - メッセージが非NULLまたは非空文字(True)</para>
        /// <para>非表示 - 上記以外</para>
        /// </summary>
        public bool MessageVisibility
        {
            get { return !string.IsNullOrEmpty(Message); }
        }

        #endregion

        #region Method
        /// <summary>
        /// 情報の初期化を行います。
        /// </summary>
        /// <param name="protocol">撮像プロトコル情報を取得または設定します</param>
        public void Initialize(MeasurementProtocol protocol)
        {
            // A null protocol clears the source, and every display property falls back to its
            // empty value.
            Source = protocol?.ImagingProtocol.ZSetting;
        }
        #endregion

        /// <summary>
        /// A background thread queues the notification on the UI dispatcher without waiting for it.
        /// Other threads raise it immediately through the base class.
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
