/*
 * Turns command invocations into protocol and viewer change events. LayoutPannelViewModel builds
 * each command on first read. Executing a command stores its ProtocolType or ViewerType argument
 * and then raises ProtocolChanged or LayoutChanged with that stored value. LayoutManager holds the
 * same two settings and defaults but raises nothing.
 */
using System.Windows;
using System.Windows.Controls;
namespace Welbetor.LS.ICM.Views.OperationView.Views.Layout
{
    /// <summary>
    /// LayoutPannel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LayoutPannel : UserControl
    {
        public LayoutPannel()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

    }
    public class LayoutPannelViewModel
    {
        /// <summary>
        /// Null until the matching command property is first read, then reused on later reads.
        /// </summary>
        Commands.DelegateCommand<ProtocolType> changeProtocolCommand;
        Commands.DelegateCommand<ViewerType> showViewerCommand;

        public ViewerType ViewerType { get; set; }
        public ProtocolType ProtocolType { get; set; }

        /// <summary>
        /// Starting with an empty delegate lets ProtocolChange and LayoutChange raise without a
        /// null check when nobody has subscribed.
        /// </summary>
        public event System.EventHandler<ProtocolChangeEventArg> ProtocolChanged = delegate { };
        public event System.EventHandler<LayoutShowEventArg> LayoutChanged = delegate { };

        public LayoutPannelViewModel()
        {
            // default(ViewerType) is 0, which no named member has; Simple is 1.
            ViewerType = default(ViewerType);
            ProtocolType = ProtocolType.CV;
        }

        public System.Windows.Input.ICommand ChangeProtocolCommand
        {
            get
            {
                // The canExecute below always returns true, so the command is never disabled.
                if (changeProtocolCommand == null)
                {
                    changeProtocolCommand = new Commands.DelegateCommand<ProtocolType>(
                        parameter =>
                        {
                            // Stored before raising, so the event args and the property agree for
                            // any handler that reads either.
                            ProtocolType = parameter;
                            ProtocolChange();
                        },
                        parameter => true);
                }
                return changeProtocolCommand;
            }
        }

        public System.Windows.Input.ICommand ShowViewerCommand
        {
            get
            {
                if (showViewerCommand == null)
                {
                    showViewerCommand = new Commands.DelegateCommand<ViewerType>(
                        parameter =>
                        {
                            ViewerType = parameter;
                            LayoutChange();
                        },
                        parameter => true);
                }
                return showViewerCommand;
            }
        }
        /// <summary>
        /// Public, so callers can re-raise the current ProtocolType without changing it.
        /// </summary>
        public void ProtocolChange()
        {
            ProtocolChanged(this, new ProtocolChangeEventArg(ProtocolType));
        }
        public void LayoutChange()
        {
            LayoutChanged(this, new LayoutShowEventArg(ViewerType));
        }
    }

    public class ProtocolChangeEventArg : System.EventArgs
    {
        public ProtocolChangeEventArg(ProtocolType protocolType)
        {
            ProtocolType = protocolType;
        }
        /// <summary>
        /// Private setter: the value is fixed once the event args are built.
        /// </summary>
        public ProtocolType ProtocolType { get; private set; }
    }
    public class LayoutShowEventArg : System.EventArgs
    {
        public LayoutShowEventArg(ViewerType type)
        {
            ViewerType = type;
        }
        public ViewerType ViewerType { get; private set; }
    }

    public class LayoutManager 
    {
        public ViewerType ViewerType { get; set; }
        public ProtocolType ProtocolType { get; set; }

        public LayoutManager()
        {
            // Same starting values as LayoutPannelViewModel: ViewerType 0 and ProtocolType CV.
            ViewerType = default(ViewerType);
            ProtocolType = ProtocolType.CV;
        }
    }
}
