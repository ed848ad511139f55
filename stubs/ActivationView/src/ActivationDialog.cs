// Stand-in for the licence activation module's dialog. It offers no way to activate: it shows
// the view model's message and a Close button, and always closes with false.
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.ActivationView
{
    public class ActivationDialog : Window
    {
        public ActivationDialog()
        {
            Title = "Activation";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;

            var text = new TextBlock { Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
            text.SetBinding(TextBlock.TextProperty, "Message");
            var close = new Button { Content = "Close", Margin = new Thickness(16, 0, 16, 16), Padding = new Thickness(16, 2, 16, 2), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
            close.Click += (sender, e) => DialogResult = false;

            var panel = new StackPanel();
            panel.Children.Add(text);
            panel.Children.Add(close);
            Content = panel;
        }
    }
}
