/*
 * Shows the first objective lens of a measurement protocol and whether that lens is mounted on the
 * equipment. Initialize picks the lens, which re-announces the text properties derived from it. It
 * then looks for the lens by product name among the equipment's configured lenses to set
 * IsMounted. HasError and Message are display state set from outside this class. Notifications
 * from background threads are posted to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Converters;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 対物レンズ情報グループ内の表示エリアに表示する情報を表すビューモデルの機能を提供します。
    /// </summary>
    public class ObjectiveLensInfoViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Null means no lens. The getters then fall back to a dash for magnification and to empty
        /// strings for the lens info and product name.
        /// </summary>
        private ObjectiveLens source = null;
        private bool isMounted = false;

        private bool hasError = false;
        private string message = string.Empty;

        #endregion

        #region Propeties

        /// <summary>
        /// 情報の取得先となる対物レンズ設定値ビューモデルを取得または設定します。
        /// </summary>
        public ObjectiveLens Source
        {
            get { return source; }
            set
            {
                // All text properties read source on demand, so each is re-announced when the lens
                // changes.
                source = value;
                RaisePropertyChanged("Source");
                RaisePropertyChanged("HasSource");
                RaisePropertyChanged("MagnificationStr");
                RaisePropertyChanged("LensInfo");
                RaisePropertyChanged("ProductName");
            }
        }

        /// <summary>
        /// 情報の取得先となる対物レンズ設定値ビューモデルが設定してあるかどうかを示す値を取得します。
        /// </summary>
        public bool HasSource { get { return source != null; } }

        /// <summary>
        /// 対物レンズ情報を文字列で取得します。
        /// </summary>
        public string LensInfo { get { if (Source == null) return @""; return Source.GetLensInfoString(); } }

        /// <summary>
        /// 対物レンズの倍率を取得します。
        /// </summary>
        public string MagnificationStr
        {
            get
            {
                // A dash stands for an unknown magnification, whereas LensInfo and ProductName
                // fall back to empty text.
                if (source == null) return @"-";

                return source.Magnification.ToString();
            }
        }

        /// <summary>
        /// 対物レンズの製品名.製品名称を取得します。
        /// </summary>
        public string ProductName
        {
            get
            {
                if (source == null) return string.Empty;

                // The name comes from the lens's product information. UpdateIsMounted matches
                // lenses by the same field.
                return source.ProductInformation.Name.ToString();
            }
        }

        /// <summary>
        /// プロトコルの対物レンズが装置に搭載されているかを取得または設定します。
        /// </summary>
        public bool IsMounted
        {
            get { return isMounted; }
            set
            {
                isMounted = value;
                RaisePropertyChanged("IsMounted");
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
        /// 表示メッセージを取得および設定および設定します。
        /// </summary>
        public string Message
        {
            get { return message; }
            set
            {
                // MessageVisibility depends on this text, so it is announced too.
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
        /// <param name="equipment">装置情報を取得または設定します</param>
        public void Initialize(MeasurementProtocol protocol, EquipmentProvider equipment)
        {
            // A null protocol gives a null lens, and the check below then reports not mounted. The
            // check must come after Source is set because it compares against the new lens.
            Source = protocol?.ImagingProtocol.ObjectiveList?.FirstOrDefault();
            UpdateIsMounted(equipment.Config.ObjectiveLenses);
        }

        /// <summary>
        /// 対物レンズリストを参照して搭載有無を更新します。
        /// </summary>
        /// <param name="list">対物レンズのリスト</param>
        public void UpdateIsMounted(List<ObjectiveLens> list)
        {
            // A lens counts as mounted when any configured lens with the same product name has a
            // revolver position. The loop stops at the first such match. For example, with two
            // same-name entries, the first without a position and the second with one, the result
            // is true. With no source, or no name match, the result stays false.
            bool res = false;
            if (source != null)
            {
                foreach (var lens in list.Where(lens => lens.ProductInformation.Name == source.ProductInformation.Name))
                {
                    res = lens.RevolverPosition.HasValue;
                    if (res) break;
                }
            }

            // Assigned through the property so the change is announced even when the value is
            // unchanged.
            IsMounted = res;
        }
        #endregion
    
        /// <summary>
        /// A background thread queues the notification on the UI dispatcher and returns without
        /// waiting. Otherwise the base class raises it at once.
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
