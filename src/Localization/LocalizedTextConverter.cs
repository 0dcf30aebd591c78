/* Binding converter that shows an English source string in the current interface language through UiLocalization.T. */
using System.Globalization;
using System.Windows.Data;

namespace MelriDor.Localization;

public sealed class LocalizedTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => UiLocalization.T(value?.ToString() ?? string.Empty);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
