// Stand-in for the Infragistics colour picker: a plain control holding the selected colour and
// its palettes, raising SelectedColorChanged when the colour changes. It draws nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Infragistics.Controls.Editors
{
    public class XamColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor",
            typeof(Color?),
            typeof(XamColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((XamColorPicker)d).SelectedColorChanged?.Invoke(d, new SelectedColorChangedEventArgs())));

        public event EventHandler<SelectedColorChangedEventArgs> SelectedColorChanged;

        public Color? SelectedColor
        {
            get => (Color?)this.GetValue(SelectedColorProperty);
            set => this.SetValue(SelectedColorProperty, value);
        }

        /// <summary>The swatch sets offered; one, empty, to begin with.</summary>
        public ObservableCollection<ColorPalette> ColorPalettes { get; } = new ObservableCollection<ColorPalette> { new ColorPalette() };
    }

    public class ColorPalette
    {
        public ObservableCollection<Color> Colors { get; } = new ObservableCollection<Color>();
    }

    public class SelectedColorChangedEventArgs : EventArgs
    {
    }
}
