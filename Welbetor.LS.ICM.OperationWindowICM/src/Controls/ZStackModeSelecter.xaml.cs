/*
 * Code-behind for a control that lets the user choose a channel's Z-stack mode from a popup. A
 * ChannelViewModel dependency property becomes the control's DataContext. When the popup opens, it
 * asks that view model to refresh its maximum slice count. ZStackIconTemplateSelecter picks the
 * icon template for each mode from this control's resources, so the constructor gives it a
 * reference to the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Utility;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class ZStackModeSelecter
    {
        // Using a DependencyProperty as the backing store for ChannelViewModel.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ChannelViewModelProperty =
            DependencyProperty.Register("ChannelViewModel", typeof(ChannelViewModel), typeof(ZStackModeSelecter), new PropertyMetadata(OnChannelViewModelChanged));

        static void OnChannelViewModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as ZStackModeSelecter).OnChannelViewModelChanged(args);
        }

        /// <summary>
        /// A null new value leaves the previous DataContext in place.
        /// </summary>
        void OnChannelViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
            ChannelViewModel channelViewModel = args.NewValue as ChannelViewModel;
            if (channelViewModel != null)
            {
                DataContext = channelViewModel;
            }
        }

        public ChannelViewModel ChannelViewModel
        {
            get { return (ChannelViewModel)GetValue(ChannelViewModelProperty); }
            set { SetValue(ChannelViewModelProperty, value); }
        }

        public ZStackModeSelecter()
        {
            InitializeComponent();

            // This must follow InitializeComponent, which loads the control's resources. Without
            // ThisControl, SelectTemplate has no control to look the icon templates up in.
            var templateSelecter = FindResource("zStackIconTemplateSelecter") as ZStackIconTemplateSelecter;
            templateSelecter.ThisControl = this;
        }
        
       

  
        void MenuItem_Click(object sender, RoutedEventArgs e)
        {
                modeSelecterPopup.IsOpen = false;
                // Invalidating the Content property makes WPF re-evaluate it once a mode has been
                // picked from the menu.
                contentControl1.InvalidateProperty(ContentControl.ContentProperty);
        }

        private void modeSelecterPopup_Opened(object sender, EventArgs e)
        {
            // This assumes the DataContext is a ChannelViewModel, as set through the
            // ChannelViewModel property.
            ChannelViewModel channelViewModel = DataContext as ChannelViewModel;
            channelViewModel.RefreshZSliceNumberMax();
        }
    }


    public class ZStackIconTemplateSelecter : System.Windows.Controls.DataTemplateSelector
    {
        public System.Windows.Controls.UserControl ThisControl { get; set; }

       


        /// <summary>
        /// Maps a Z-stack mode to its icon: All, Center1, NSlices and CenterNSlices each have their
        /// own template. A null item or any other mode returns null. The unboxing cast requires the
        /// item to be an EChannelZStackMode.
        /// </summary>
        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }
            switch ((EChannelZStackMode)item)
            {
                case EChannelZStackMode.All:
                    return ThisControl.FindResource("IconAllSlicesTemplate") as System.Windows.DataTemplate;
                case EChannelZStackMode.Center1:
                    return ThisControl.FindResource("IconCenter1Template") as System.Windows.DataTemplate;
                case EChannelZStackMode.NSlices:
                    return ThisControl.FindResource("IconSeveralSlicesTemplate") as System.Windows.DataTemplate;
                case EChannelZStackMode.CenterNSlices:
                    return ThisControl.FindResource("IconCenterNSlicesTemplate") as System.Windows.DataTemplate;
                default:
                    return null;
            }
        }
    }
}
