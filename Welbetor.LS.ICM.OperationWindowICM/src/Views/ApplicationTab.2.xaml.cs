/*
 * Code-behind for ApplicationTab. The constructor loads the XAML, and a text-changed handler
 * watches the byte length of a text box's content. Once that length passes 39 UTF-8 bytes, the
 * handler moves keyboard focus to the next element downward and then asks for focus back on the
 * same box.
 */
using System.Text;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Infra.DeviceInterface.CaptureDevice;
using Welbetor.LS.ICM.Infra.DeviceInterface.PositioningDevice;
using Welbetor.LS.ICM.OperationWindowICM.Views.Dialog;
using Welbetor.LS.ICM.GV.FormCaptureTimer.Controls;
using Welbetor.LS.ICM.DBManager.DBOpe;
using Welbetor.LS.ICM.Service.ImageOperation;
using Welbetor.LS.ICM.ActionList;
using Welbetor.LS.ICM.Infra.FrameworkService;
using Welbetor.LS.ICM.GV.Pages;
using Welbetor.LS.ICM.Service.MeasRslt;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.OperationWindowICM.Messenger;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ApplicationTab.xaml の相互作用ロジック
    /// </summary>
    public partial class ApplicationTab : UserControl
    {
        public ApplicationTab()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }


        /// <summary>
        /// The handler reads sender through an as-cast, so it is meant to be attached to TextBox
        /// controls.
        /// </summary>
        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string inputText = (sender as TextBox).Text;
            // The limit counts UTF-8 bytes, not characters, so multibyte text reaches it sooner.
            // For example, 39 ASCII letters give 39 bytes and do nothing, while 14 three-byte
            // characters give 42 bytes and trigger the focus move; 13 of them give 39 and do not.
            if (Encoding.UTF8.GetByteCount(inputText) > 39)
            {
                (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                (sender as TextBox).Focus();
            }
        }
    }
}
