/*
 * Maps a protocol choice to a view model and a data template. ProtocolControlViewModel keeps one
 * CV and one HDD view model and, on a ProtocolChangeEventArg, points ProtocolObject at the
 * matching one. ProtocolTemplateSelector then picks CVTemplate or HDDTemplate by the item's
 * runtime type, looking it up in the ProtcolControl that the control's constructor links to the
 * selector resource.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Welbetor.LS.ICM.Views.OperationView.Views.Layout;

namespace Welbetor.LS.ICM.Views.OperationView.Views.Control
{
    /// <summary>
    /// ProtcolControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ProtcolControl : UserControl
    {
        public ProtcolControl()
        {
            // Must run first so the XAML resources exist; the next line throws if the selector key
            // is missing.
            InitializeComponent();
            (this.FindResource("protocolTemplateSelector") as ProtocolTemplateSelector).ThisControl = this;
        }

    }
    public class ProtocolTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Must be set before SelectTemplate runs, because SelectTemplate calls FindResource on it.
        /// </summary>
        public UserControl ThisControl { get; set; }

        public override DataTemplate SelectTemplate(
                               object item, DependencyObject container)
        {


            // A CVProtocolViewModel yields CVTemplate and an HDDProtocolViewModel yields
            // HDDTemplate; null or any other item gets null.
            if (item is CVProtocolViewModel) { return ThisControl.FindResource("CVTemplate") as DataTemplate; }
            else if (item is HDDProtocolViewModel) { return ThisControl.FindResource("HDDTemplate") as DataTemplate; }

            return null;
        }
    }
    public class ProtocolControlViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public CVProtocolViewModel CVProtocolViewModel { get; set; }
        public HDDProtocolViewModel HDDProtocolViewModel { get; set; }
        /// <summary>
        /// Built once, so switching protocols reuses the same instances and their state.
        /// </summary>
        public ProtocolControlViewModel()
        {
            CVProtocolViewModel = new CVProtocolViewModel();
            HDDProtocolViewModel = new HDDProtocolViewModel();
        }

        object protocolObject;
        public object ProtocolObject
        {
            get { return protocolObject; }
            set
            {
                protocolObject = value;
                // Raised on every set, even if the same instance is assigned again.
                RaisePropertyChanged("ProtocolObject");
            }
        }

        public void LayoutPannelControl_ProtocolChnaged(object sender, ProtocolChangeEventArg e)
        {
            if (e.ProtocolType == ProtocolType.CV) ProtocolObject = CVProtocolViewModel;
            else if (e.ProtocolType == ProtocolType.HDD) ProtocolObject = HDDProtocolViewModel;
        }
    }
    public class CVProtocolViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public CVProtocolViewModel()
        {
            IntegratedProtocols = new List<IntegratedProtocol>()
            {
                new IntegratedProtocol(){Date = "2013.3.5", Name = $"NFkB Welbetor Template"},
                new IntegratedProtocol(){Date = "2013.3.5", Name = $"ABCD Welbetor Template"},
                new IntegratedProtocol(){Date = "2013.3.5", Name = $"Collony Welbetor Template"}
            };
        }
        List<IntegratedProtocol> integratedProtocol;
        /// <summary>
        /// Replacing the whole list raises a change; adding to the existing List notifies nothing.
        /// </summary>
        public List<IntegratedProtocol> IntegratedProtocols
        {
            get
            {
                return integratedProtocol;
            }
            set
            {
                integratedProtocol = value;
                RaisePropertyChanged("IntegratedProtocols");
            }
        }
    }

    public class IntegratedProtocol
    {
        public string Name { get; set; }
        public string Date { get; set; }
    }
    /// <summary>
    /// Holds no data; only its type matters to the selector.
    /// </summary>
    public class HDDProtocolViewModel
    {
        public HDDProtocolViewModel()
        {
        }
    }
}
