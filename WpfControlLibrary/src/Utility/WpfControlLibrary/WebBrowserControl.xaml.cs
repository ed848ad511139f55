/*
 * Wraps a WebBrowser in a user control and exposes FileNameFullPath as a bindable property. Each
 * change to the property navigates the browser to that path, or to a blank page when the path is
 * null or empty.
 */
using System;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    /// <summary>
    /// WebBrowserControl.xaml の相互作用ロジック
    /// </summary>
    public partial class WebBrowserControl : UserControl
    {

        public static readonly DependencyProperty FileNameFullPathProperty =
            DependencyProperty.Register("FileNameFullPath",
                typeof(string), typeof(WebBrowserControl), new PropertyMetadata(OnFileNameFullPathChanged));

        /// <summary>
        /// Static callback registered in the property metadata; it forwards to the instance handler
        /// of the control whose value changed.
        /// </summary>
        private static void OnFileNameFullPathChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as WebBrowserControl).OnFileNameFullPathChanged(args);

        }

        private void OnFileNameFullPathChanged(DependencyPropertyChangedEventArgs args)
        {
            var val = args.NewValue as string;

            if (String.IsNullOrEmpty(val))
            {
                this.webBrowser1.Source = new Uri("about:blank");
            }
            else
            {
                // The string must form an absolute URI, such as a full file path; a relative path
                // makes the Uri constructor throw.
                var uri = new Uri(val);
                this.webBrowser1.Source = uri;
            }

        }



        public string FileNameFullPath
        {
            get => (string)GetValue(FileNameFullPathProperty);
            set => SetValue(FileNameFullPathProperty, value);
        }

        private void WebBrowser_OnLoadCompleted(object sender, NavigationEventArgs e)
        {
        }

        public WebBrowserControl()
        {
            InitializeComponent();
        }
    }
}
