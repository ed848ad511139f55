/*
 * Wraps an Infragistics XamColorPicker, gives it a ten-color palette of white, black and eight
 * light tints, and mirrors its selection in a nullable SelectedColor dependency property. Setting
 * SelectedColor pushes the value into the inner picker through the property callback, and a choice
 * made in the picker writes back to SelectedColor.
 */
namespace Welbetor.LS.ICM.Views.InfragisticsView.Controls
{
    using Infragistics.Controls.Editors;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;


    public partial class InfraColorPicker : UserControl
    {
        /// <summary>
        /// Registered under the name SelectedColor; the wrapper property and the callback both go
        /// through this field.
        /// </summary>
        public static readonly DependencyProperty RegionsProperty = DependencyProperty.Register("SelectedColor", typeof(Color?), typeof(InfraColorPicker), new PropertyMetadata(OnRegionsChanged));

        public InfraColorPicker()
        {
            InitializeComponent();
            // SingleOrDefault throws if the picker has more than one palette; with none, the
            // palette is left unchanged.
            var palette = ColorPicker.ColorPalettes.SingleOrDefault();
            if (palette != null)
            {
                palette.Colors.Clear();
                palette.Colors.Add(Colors.White);
                palette.Colors.Add(Colors.Black);
                palette.Colors.Add(Colors.Lavender);
                palette.Colors.Add(Colors.LightBlue);
                palette.Colors.Add(Colors.PaleGreen);
                palette.Colors.Add(Colors.GreenYellow);
                palette.Colors.Add(Colors.LightYellow);
                palette.Colors.Add(Colors.Moccasin);
                palette.Colors.Add(Colors.MistyRose);
                palette.Colors.Add(Colors.LavenderBlush);
            }
        }

        public Color? SelectedColor
        {
            get
            {
                return (Color?)GetValue(RegionsProperty);
            }
            set
            {
                SetValue(RegionsProperty, value);
            }
        }

        private static void OnRegionsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as InfraColorPicker).OnRegionsChanged(args);
        }

        /// <summary>
        /// The round trip between this method and ColorPicker_SelectedColorChanged stops because a
        /// dependency property callback fires only when the value actually changes.
        /// </summary>
        private void OnRegionsChanged(DependencyPropertyChangedEventArgs args)
        {
            ColorPicker.SelectedColor = SelectedColor;
        }

        private void ColorPicker_SelectedColorChanged(object sender, SelectedColorChangedEventArgs e)
        {
            SelectedColor = (sender as XamColorPicker).SelectedColor;
        }
    }
}
