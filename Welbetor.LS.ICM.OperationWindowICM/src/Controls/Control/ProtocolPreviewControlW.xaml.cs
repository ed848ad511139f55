/*
 * A control that shows a file in a WebBrowser and resizes itself to the loaded page. Setting
 * FileNameFullPath fires the change callback, which navigates webBrowser1 to the path as a URI.
 * After the page loads, WebBrowser_OnLoadCompleted reads the document's scroll size and sets the
 * control's height and width, each capped.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls.Control
{
    /// <summary>
    /// ProtocolPreviewControlW
    /// </summary>
    public partial class ProtocolPreviewControlW : UserControl
    {
        public ProtocolPreviewControlW()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered with only a change callback and no default value, so the property starts as
        /// null.
        /// </summary>
        public static readonly DependencyProperty FileNameFullPathProperty =
            DependencyProperty.Register(
                // プロパティ名
                "FileNameFullPath",
                // プロパティの型
                typeof(string),
                // 自分自身の型
                typeof(ProtocolPreviewControlW),
                // プロパティのメタデータ
                new PropertyMetadata(OnFileNameFullPathChanged)
            );

        private static void OnFileNameFullPathChanged(
            DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            (obj as ProtocolPreviewControlW).OnFileNameFullPathChanged(args);
        }

        private void OnFileNameFullPathChanged(
            DependencyPropertyChangedEventArgs args)
        {
            string fileNameFullPath = args.NewValue as string;

            // A null or empty path leaves the current page displayed; clearing the property does
            // not blank the browser.
            if (string.IsNullOrEmpty(fileNameFullPath))
            {
                return;
            }
            // Needs an absolute path or URI; a relative string makes the Uri constructor throw.
            Uri websiteUri = new Uri(fileNameFullPath);
            webBrowser1.Source = websiteUri; //dynamic binding for webbrowser1
        }

        public string FileNameFullPath
        {
            get
            {
                return (string)GetValue(FileNameFullPathProperty);
            }
            set
            {
                SetValue(FileNameFullPathProperty, value);
            }
        }

        private void WebBrowser_OnLoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Late-bound through dynamic, so the body properties are resolved at runtime against
            // the HTML document.
            dynamic document = webBrowser1.Document;

            var height = document.body.scrollHeight;
            // Example: scrollHeight 1200 gives 900 + 10 = 910, and 500 gives 510.
            this.Height = Math.Min(height, 900) + 10;

            var width = document.body.scrollWidth;
            // Example: scrollWidth 1500 gives 1100 + 20 = 1120, and 800 gives 820.
            this.Width = Math.Min(width, 1100) + 20;
        }
    }
}
