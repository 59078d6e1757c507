/*
 * Turns a binding's validation error collection into the text of its first error, for display in
 * XAML.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace RALRITEC.Converters
{
    public class ValidationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            var validationErrors = value as ReadOnlyObservableCollection<ValidationError>;

            if (validationErrors == null)
            {
                // Anything that is not a ReadOnlyObservableCollection of ValidationError,
                // including null, passes through unchanged.
                return value;
            }

            if (validationErrors.Count > 0)
            {
                return validationErrors[0].ErrorContent;
            }

            // An empty error collection shows as empty text.
            return "";
        }


        public object ConvertBack(object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
