using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvsaRex.EMRSBulkUpload.Converters
{
    /// <summary>
    /// BooleanConverter serves the purpose of directly mapping a boolean value to any property he XAML property specified by T (Using IValueConverter)
    /// </summary>
    /// <typeparam name="T">specifies the XAML property to be mapped to a vm causing it</typeparam>
    public class BooleanConverter<T> : IValueConverter
    {
        // Basic constructor capturing the XAML property value for True/False viewstates
        public BooleanConverter(T trueValue, T falseValue)
        {
            // Each subclass fixes the two values here. The public setters on True and False still
            // allow changing them afterwards.
            True = trueValue;
            False = falseValue;
        }

        // XAML property value for boolean "true" on the vm member
        public T True { get; set; }

        // XAML property value for boolean value "false" on the vm member
        public T False { get; set; }

        // mapper to translate a vm value to a XAML property
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a boxed true maps to False, including null and non-bool values.
            return (value is bool && (bool)value) ? True : False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a value equal to True converts back to true. For Visibility, both Hidden and
            // Collapsed give false.
            return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
        }
    }

    // Specialization on Windows Types: (True, False)=>(Visible/Collapesed)
    public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        /// <summary>
        /// Collapsed is used rather than Hidden, so a false binding also frees the element's layout
        /// space.
        /// </summary>
        public BooleanToVisibilityConverter()
            : base(Visibility.Visible, Visibility.Collapsed)
        { }
    }
}
