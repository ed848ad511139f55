/*
 * View model for the license agreement dialog. ProductName, IconName and PictName are static, so
 * every instance and the window share one value each. The PictName setter turns its input into a
 * pack URI. IsViewMode switches the OK button, the agree check box and the cancel button text
 * together.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.Dialog
{
    public class LicenseAgreementViewModel :ViewModelBase
    {
        /// <summary>
        /// These static fields start as null and keep their values for the whole process.
        /// LicenseAgreementWindow reads IconName in its constructor, so IconName must be set before
        /// the window is created.
        /// </summary>
        static private string productName = null;
        static private string iconName = null;
        static private string pictName = null;
        static public string ProductName
        {
            set { productName = value; }
            get { return productName; }
        }
        static public string IconName
        {
            set { iconName = value; }
            get { return iconName; }
        }
        static public string PictName
        {
            set {
                // The stored value carries the prefix, so the getter returns the full URI, not the
                // name that was set. Setting null still yields the bare prefix, because string
                // concatenation treats null as empty.
                pictName = "pack://application:,,,/OperationWindowICM;component/Resources/" + value;
            }
            get { return pictName; }
        }

        private bool isViewMode;
        public bool IsViewMode
        {
            set
            {
                isViewMode = value;
                RaisePropertyChanged(() => IsViewMode);
                // The three derived properties have no setters of their own, so change notices for
                // them are raised here. Without these calls, bindings would keep showing the old
                // visibility and text.
                RaisePropertyChanged(() => IsShowOKButton);
                RaisePropertyChanged(() => IsShowAgreeCkeckBox);
                RaisePropertyChanged(() => CancelButtonText);
            }
            get { return isViewMode; }

        }


        public Visibility IsShowOKButton
        {
            get
            {
                if (!isViewMode)
                { return Visibility.Visible; }
                else
                { return Visibility.Collapsed; }
            }
        }

        /// <summary>
        /// Hidden keeps the check box's layout space when it is not shown, whereas the OK button
        /// uses Collapsed and gives its space up.
        /// </summary>
        public Visibility IsShowAgreeCkeckBox
        {
            get
            {
                if (!isViewMode)
                { return Visibility.Visible; }
                else
                { return Visibility.Hidden; }
            }
        }

        public string CancelButtonText
        {
            get
            {
                // Returns fixed English strings rather than localized resources.
                if (!isViewMode)
                { return "Cancel"; }
                else
                { return "Close"; }
            }
        }
    }
}
