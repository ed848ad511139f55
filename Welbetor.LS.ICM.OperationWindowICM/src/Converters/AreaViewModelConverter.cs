/*
 * Three one-way WPF converters turn an area or well-button view model into caption text for
 * display. Each accepts the view model itself or an AliasObject wrapping one, and unwraps it to
 * the same target before building the text. Any other input gives null, so the bound element shows
 * nothing. The two "Special" converters use only the sub item's list number and need both the sub
 * item and its source to be present.
 */
using System;
using System.Windows.Data;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// Builds a field caption from the area's start number followed by its area label.
    /// </summary>
    [ValueConversion(typeof(AreaViewModel), typeof(string))]
    public class AreaViewModelToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Anything other than these two types, including null, shows nothing.
            if (!((value is AreaViewModel)) &&
                !(value is AliasObject<AreaViewModel>))
                return null;
            // For an alias the "as" cast gives null, so the right side reads the wrapped Target
            // instead.
            var viewModel = value as AreaViewModel ?? ((AliasObject<AreaViewModel>)value).Target;

            // Example: StartNumber 5 with label "A" gives "  Field 5  A". The leading spaces are
            // part of the display text.
            string s = "  Field " + viewModel.StartNumber + "  " + viewModel.Area.Label;

            return s;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Write-back always throws, so bindings using this converter must be one-way.
            throw new NotSupportedException("AreaToTextConverter are not supported two way convesion.");
        }
    }

    /// <summary>
    /// The caption depends only on the sub item's list number; the area's own number and label are
    /// not used.
    /// </summary>
    [ValueConversion(typeof(AreaViewModel), typeof(string))]
    public class SpecialAreaViewModelToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (!((value is AreaViewModel)) &&
                !(value is AliasObject<AreaViewModel>))
                return null;
            // The null-conditional check below also covers an alias whose Target is null.
            var viewModel = value as AreaViewModel ?? ((AliasObject<AreaViewModel>)value).Target;
            // No text is shown unless the sub item and its source both exist.
            if (viewModel?.SubItemViewModel == null)
                return null;
            if (viewModel.SubItemViewModel.Source == null)
                return null;

            // Example: ListNumber 2 gives "Special  2", with two spaces.
            string s = "Special  " + viewModel.SubItemViewModel.ListNumber.ToString();

            return s;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("AreaToTextConverter are not supported two way convesion.");
        }
    }

    /// <summary>
    /// Well-button counterpart of the special area converter, with the same unwrapping and null
    /// rules.
    /// </summary>
    [ValueConversion(typeof(WellBtnViewModel), typeof(string))]
    public class SpecialWellViewModelToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (!((value is WellBtnViewModel)) &&
                !(value is AliasObject<WellBtnViewModel>))
                return null;
            // An alias is unwrapped to its Target here, just as the area converters do.
            var viewModel = value as WellBtnViewModel ?? ((AliasObject<WellBtnViewModel>)value).Target;
            // As for areas, a well shows text only when the sub item and its source both exist.
            if (viewModel?.SubItemViewModel == null)
                return null;
            if (viewModel.SubItemViewModel.Source == null)
                return null;

            string s = "Special  " + viewModel.SubItemViewModel.ListNumber.ToString();

            return s;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // As with the area converters, any write-back throws.
            throw new NotSupportedException("AreaToTextConverter are not supported two way convesion.");
        }

    }
}
