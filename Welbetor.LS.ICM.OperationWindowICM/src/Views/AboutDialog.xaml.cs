/*
 * Code-behind for the About window, plus a string converter used for its text. The dialog holds no
 * command of its own: whoever opens it assigns ShowLicenseAgreementCommand, and a left-button
 * release on the license text runs that command.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        #region Constructors

        public AboutDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Stays null until a caller assigns it, and while it is null, clicking the license text
        /// does nothing.
        /// </summary>
        public ICommand ShowLicenseAgreementCommand
        {
            get { return this.showLicenseAgreementCommand; }
            set { this.showLicenseAgreementCommand = value; }
        }

        #endregion

        #region Event Handling

        void LicenseTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Right and middle button releases are ignored, and the command is run with a null
            // parameter.
            if (e.ChangedButton == MouseButton.Left && this.ShowLicenseAgreementCommand != null)
            {
                this.ShowLicenseAgreementCommand.Execute(null);
            }
        }

        #endregion

        #region Data

        private ICommand showLicenseAgreementCommand;

        #endregion
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class ProductNameToVersionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Appends a fixed suffix, so "Foo" becomes "Foo Versions". A null value becomes "
            // Versions" because concatenating null adds nothing, and a non-string value throws
            // InvalidCastException.
            return (string)value + " Versions";
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Converting back always yields an empty string, whatever the input.
            return "";
        }
    }
}
