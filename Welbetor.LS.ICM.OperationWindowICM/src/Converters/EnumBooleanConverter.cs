/*
 * Links an enum property to bool targets. Convert reports whether the bound value equals the enum
 * member named by the parameter string, and ConvertBack turns true back into that member. The
 * three classes share that Convert logic and differ in how ConvertBack treats false and null. The
 * first writes nothing back on false. The second writes null. The third also accepts a null source
 * and parses into the underlying type of a nullable enum target.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumBooleanConverter : IValueConverter
    {
        /// <summary>converter value</summary>
        /// <param name="value">binded value</param>
        /// <param name="targetType">target type</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns>EnumBoolean</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string parameterString = parameter as string;

            if (parameterString == null)
            {
                // Without a string parameter there is no member to compare against, so the binding
                // gets no value and uses its FallbackValue or default.
                return DependencyProperty.UnsetValue;
            }

            // Values that are not defined members, such as an integer cast to the enum, give
            // UnsetValue instead of false. The value must not be null, because GetType is called
            // on it; NullAbleEnumBooleanConverter checks for null first.
            if (Enum.IsDefined(value.GetType(), value) == false)
            {
                return DependencyProperty.UnsetValue;
            }

            // Enum.Parse is case-sensitive and also accepts a numeric string, so the parameter "2"
            // matches the member whose value is 2. A name that is not a member throws
            // ArgumentException.
            return Enum.Parse(value.GetType(), parameterString).Equals(value);
        }

        /// <summary>convert back value</summary>
        /// <param name="value">binded value</param>
        /// <param name="targetType">target type</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns>Enum value or unset value</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string parameterString = parameter as string;

            if (parameterString == null)
            {
                return DependencyProperty.UnsetValue;
            }

            bool b;
            // The value's text is parsed. A parsed true, or anything that is not a bool string at
            // all, takes the first branch; only a parsed false reaches UnsetValue, so the source
            // stays as it is.
            var b2 = bool.TryParse(value.ToString(), out b);
            if (b2 && b || !b2)
            {
                // targetType is the source property's type, so here it must be the enum type
                // itself; Enum.Parse throws for a nullable enum target.
                return Enum.Parse(targetType, parameterString);
            }
            else
            {
                return DependencyProperty.UnsetValue;
            }
        }
    }

    /// <summary>
    /// Same Convert as EnumBooleanConverter, but ConvertBack unboxes the value as bool and writes
    /// null to the source on false.
    /// </summary>
    public class ImprovedEnumBooleanConverter : IValueConverter
    {
        /// <summary>converter value</summary>
        /// <param name="value">binded value</param>
        /// <param name="targetType">target type</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns>EnumBoolean</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string parameterString = parameter as string;

            if (parameterString == null)
            {
                return DependencyProperty.UnsetValue;
            }

            if (Enum.IsDefined(value.GetType(), value) == false)
            {
                return DependencyProperty.UnsetValue;
            }

            return Enum.Parse(value.GetType(), parameterString).Equals(value);
        }

        /// <summary>convert back value</summary>
        /// <param name="value">binded value</param>
        /// <param name="targetType">target type</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns>Enum value or unset value</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string parameterString = parameter as string;

            if (parameterString == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // A null or non-bool value throws on this unboxing. Because false writes null, the
            // source property has to accept null.
            if ((bool)value)
            {
                return Enum.Parse(targetType, parameterString);
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// For an enum source that may be null. A null value gives UnsetValue in both directions, and
    /// ConvertBack parses into the underlying enum of a Nullable target.
    /// </summary>
    public class NullAbleEnumBooleanConverter : IValueConverter
    {
        /// <summary>converter value</summary>
        /// <param name="value">binded value</param>
        /// <param name="targetType">target type</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns>EnumBoolean</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string parameterString = parameter as string;

            // A null source, such as an unset nullable enum, leaves each linked bool without a
            // value instead of reaching GetType.
            if (parameterString == null || value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            if (Enum.IsDefined(value.GetType(), value) == false)
            {
                return DependencyProperty.UnsetValue;
            }

            return Enum.Parse(value.GetType(), parameterString).Equals(value);
        }

        /// <summary>convert back value</summary>
        /// <param name="value">binded value</param>
        /// <param name="targetType">target type</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns>Enum value or unset value</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string parameterString = parameter as string;

            if (parameterString == null || value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            bool b;
            var b2 = bool.TryParse(value.ToString(), out b);
            if (b2 && b || !b2)
            {
                // Nullable.GetUnderlyingType turns a target of type E? into E. It gives null when
                // targetType is not nullable, and Enum.Parse then throws, so this class needs a
                // nullable enum target.
                return Enum.Parse(Nullable.GetUnderlyingType(targetType), parameterString);
            }
            else
            {
                return DependencyProperty.UnsetValue;
            }
        }
    }

}
